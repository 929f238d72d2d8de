/*
 * Reads the program's settings from a separate config file under the SharePoint LAYOUTS template
 * folder, not from the host process's own config, and exposes them as typed read-only properties.
 * The constructor opens the mapped file once and keeps both the whole configuration and the custom
 * "templates" section. Every property then reads from those kept objects on each access, so values
 * reflect the file as loaded when the instance was built.
 */
namespace TelroVo.SPChainGang.Core.Configuration
{
    using System.Configuration;
    using Microsoft.SharePoint.Utilities;

    public class ConfigurationSettings
    {
        private readonly global::System.Configuration.Configuration config;
        private readonly TemplatesConfigurationSection templates;

        public ConfigurationSettings()
        {
            // The config file sits in a ELDETEC folder under the SharePoint LAYOUTS template
            // folder.
            ExeConfigurationFileMap map = new ExeConfigurationFileMap
            {
                ExeConfigFilename = string.Format("{0}\\ELDETEC\\SPChainGang.config", SPUtility.GetGenericSetupPath("Template\\LAYOUTS"))
            };

            // ConfigurationUserLevel.None loads the machine config plus the mapped file, with no
            // per-user layers on top.
            config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            if (config == null)
            {
                throw new ConfigurationErrorsException(string.Format("Failed to initialize properly. Check the file exists/accessable at {0}", map.ExeConfigFilename));
            }

            // The cast requires the file to register the "templates" section with
            // TemplatesConfigurationSection as its handler. If the section is absent, GetSection
            // returns null and the constructor throws.
            templates = (TemplatesConfigurationSection)config.GetSection("templates");
            if (templates == null)
            {
                throw new ConfigurationErrorsException("Failed to load the templates section");
            }
        }

        public string MailBodyTemplate
        {
            get
            {
                // A missing "Mail.Body" template yields null rather than an exception.
                TemplateElement template = templates.Templates.GetByName("Mail.Body");
                return template != null ? template.Value : null;
            }
        }

        #region Crawler Settings

        public string BrokenLinksCheckUsername
        {
            // Each key read by the properties below must exist in appSettings. The settings
            // collection returns null for an absent key, and reading Value from that null throws
            // NullReferenceException.
            get { return config.AppSettings.Settings["BrokenLinksCheck.Username"].Value; }
        }

        public string BrokenLinksCheckPassword
        {
            get { return config.AppSettings.Settings["BrokenLinksCheck.Password"].Value; }
        }
        
        public string BrokenLinksCheckDomain
        {
            get { return config.AppSettings.Settings["BrokenLinksCheck.Domain"].Value; }
        }

        #endregion

        #region Mail service settings

        public string MailSubject
        {
            get { return config.AppSettings.Settings["Mail.Subject"].Value; }
        }
        
        public string FTPHost
        {
            get { return config.AppSettings.Settings["FTP.Host"].Value; }
        }

        public string FTPUserName
        {
            get { return config.AppSettings.Settings["FTP.Username"].Value; }
        }

        public string FTPPassword
        {
            get { return config.AppSettings.Settings["FTP.Password"].Value; }
        }
        
        #endregion

        public bool UpdateExternalLinksOnly
        {
            get
            {
                bool updateExternalLinksOnly;
                // The TryParse result is ignored, so any text other than "true" or "false"
                // (case-insensitive) leaves the out value false. For example, "yes" or "1" both
                // mean false.
                bool.TryParse(config.AppSettings.Settings["UpdateExternalLinksOnly"].Value, out updateExternalLinksOnly);
                return updateExternalLinksOnly;
            }
        }
    }
}
