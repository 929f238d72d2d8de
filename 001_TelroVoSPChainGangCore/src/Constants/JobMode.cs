namespace TelroVo.SPChainGang.Core.Constants
{
    /// <summary>
    /// The job mode
    /// </summary>
    public enum JobMode
    {
        /// <summary>
        /// Checking for path specific links and report it
        /// </summary>
        CheckPathLinks ,

        /// <summary>
        /// Checking specific links and report it
        /// </summary>
        CheckBrokenLinks,

        /// <summary>
        /// Checking specific links and replacing it with default path 
        /// </summary>
        UpdateLinks,
    }

    /// <summary>
    /// Extension for <see cref="JobMode">JobMode</see> enum
    /// </summary>
    public static class JobModeExtension
    {
        /// <summary>
        /// Gets friendly string
        /// </summary>
        /// <param name="jobMode"></param>
        /// <returns></returns>
        public static string ToFriendlyString(this JobMode jobMode)
        {
            // Values with no case here fall back to the enum name.
            switch (jobMode)
            {
                case JobMode.CheckBrokenLinks:
                    return "Broken Links Check";
                case JobMode.CheckPathLinks:
                    return "Path Links Check";
                case JobMode.UpdateLinks:
                    return "Links Update";
                default:
                    return jobMode.ToString();
            }
        }
    }
}
