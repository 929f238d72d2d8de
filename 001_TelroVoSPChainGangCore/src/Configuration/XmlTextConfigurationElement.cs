/*
 * A configuration element that keeps its whole XML node verbatim instead of mapping attributes to
 * properties, so a section can hold free-form markup such as template text. Deserializing captures
 * the node, serializing writes it back unchanged, and Unmerge carries the node over when a config
 * is saved.
 */
using System.Configuration;
using System.Xml;

namespace TelroVo.SPChainGang.Core.Configuration
{
    public class XmlTextConfigurationElement : ConfigurationElement
    {
        private XmlNode valueXml;
        /// <summary>
        /// This document is only the factory for the node read from the reader; it never holds the
        /// node as a child.
        /// </summary>
        private readonly XmlDocument doc = new XmlDocument();

        protected XmlNode ValueXml
        {
            get { return valueXml; }
            set { valueXml = value; }
        }
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
        {
            // ReadNode consumes the entire element, including its child nodes, from the reader.
            ValueXml = doc.ReadNode(reader);
        }

        protected override bool SerializeToXmlElement(XmlWriter writer, string elementName)
        {
            // Returning false tells the configuration system that nothing was written for this
            // element.
            if (ValueXml == null)
                return false;

            if (writer != null)
                ValueXml.WriteTo(writer);
            return true;
        }

        public override int GetHashCode()
        {
            return ValueXml.GetHashCode();
        }

        protected override void Unmerge(ConfigurationElement sourceElement, ConfigurationElement parentElement, ConfigurationSaveMode saveMode)
        {
            base.Unmerge(sourceElement, parentElement, saveMode);
            // The base Unmerge knows nothing about the captured node, so it is copied from the
            // source element explicitly.
            ValueXml = ((XmlTextConfigurationElement)sourceElement).ValueXml;
        }
    }
}
