namespace TelroVo.SPChainGang.Core.Configuration
{
    /// <summary>
    /// A "template" element: its name comes from the name attribute, its value is the element's
    /// text.
    /// </summary>
    public class TemplateElement : XmlTextConfigurationElement, ISimpleTextConfigurationElement
    {
        public string Name
        {
            get { return ValueXml == null || ValueXml.Attributes["name"] == null ? null : ValueXml.Attributes["name"].Value; }
        }

        public string Value
        {
            get { return ValueXml == null ? null : ValueXml.InnerText; }
        }
    }
}
