namespace TelroVo.SPChainGang.Core.Configuration
{
    /// <summary>
    /// Interface for simple text configuration element
    /// </summary>
    public interface ISimpleTextConfigurationElement
    {
        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>The value.</value>
        string Value { get; }

    }
}
