/*
 * Two helpers for reading feed events: a dictionary of one XML element's attributes keyed by name,
 * and ResourceChangeEvent, the flat record that the Process methods in AtomHopper read.
 */
using System.Collections.Generic;
using System.Xml;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
    /// <summary>
    /// Built from a node or from XML text; for text, the parsed document's first child node
    /// supplies the attributes, each added under its qualified name.
    /// </summary>
    public class DorrevioXmlAttributes : Dictionary<string, string>
    {
        public DorrevioXmlAttributes(string xmlTextDoc)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlTextDoc);
            XmlNode node = doc.FirstChild;
            Create(node);
        }
        public DorrevioXmlAttributes(XmlNode xmlNode)
        {
            Create(xmlNode);
        }

        private void Create(XmlNode xmlNode)
        {
            foreach (XmlAttribute attr in xmlNode.Attributes)
            {
                Add(attr.Name, attr.Value);
            }
        }
    }
    /// <summary>
    /// AtomHopper chooses the action by ResourceType, reads CloudAccountId and LegacyAccountStatus
    /// for CMS events, and uses the last three fields only for Servers events.
    /// </summary>
    public class ResourceChangeEvent
    {
        public string EventId { get; set; }
        public string EventType { get; set; }
        public string EventStatus { get; set; }
        public string ResourceId { get; set; }
        public string ResourceType { get; set; }
        public string ResourceName { get; set; }
        public string EndPoint { get; set; }
        public string CloudAccountId { get; set; }
        public string LegacyAccountStatus { get; set; }
        public string AccountName { get; set; }
        public string AccountType { get; set; }


        public string ResourceNextGenId { get; set; }
        public string ResourcePublicIp { get; set; }
        public string ResourceTenantId { get; set; }
    }
}
