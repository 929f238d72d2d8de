/*
 * Exposes the configuration section whose unnamed default collection holds template elements, read
 * through the property indexer with a separate descriptor.
 */
using System.Configuration;

namespace TelroVo.SPChainGang.Core.Configuration
{
    public class TemplatesConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// The empty name with IsDefaultCollection lets the elements sit directly inside the
        /// section element, and each is added with a "template" tag.
        /// </summary>
        [ConfigurationCollection(typeof(TemplateElementCollection), CollectionType = ConfigurationElementCollectionType.BasicMap, AddItemName = "template")]
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public TemplateElementCollection Templates
        {
            get
            {
                return (TemplateElementCollection)base[TemplatesProperty];
            }
        }

        ConfigurationProperty TemplatesProperty = new ConfigurationProperty("", typeof(TemplateElementCollection), null, ConfigurationPropertyOptions.IsDefaultCollection);
    }
}
