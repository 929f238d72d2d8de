using System.Configuration;

namespace TelroVo.SPChainGang.Core.Configuration
{
    /// <summary>
    /// The "template" elements of the templates section, keyed by name.
    /// </summary>
    public class TemplateElementCollection : ConfigurationElementCollection
    {
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override string ElementName
        {
            get { return "template"; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new TemplateElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((TemplateElement)element).Name;
        }

        /// <summary>
        /// Null when no template has that name.
        /// </summary>
        public TemplateElement GetByName(string name)
        {
            return (TemplateElement)BaseGet(name);
        }
    }
}
