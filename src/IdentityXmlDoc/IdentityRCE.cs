/*
 * Builds an identity resource change event from the XML of one event element. Id, type and
 * resourceId come from the element's attributes, and resourceType comes from its first child. A
 * resourceName is kept only for USER resources that carry one and is cleared for any other type.
 * Load and lookup failures are logged without rethrowing, so the caller gets whatever fields were
 * set before the failure.
 */
using System;
using System.Xml;

using Dorrevio.Net.Utility;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
  /// <summary>
  /// Identity RCE Instance model.
  /// </summary>
  public class IdentityRCE : ResourceChangeEvent
  {
    /// <summary>
    /// Initialize an instance of RCE class. passed param is the xmlnode containg the product
    /// event tag
    /// </summary>
    public IdentityRCE(string eventTag)
    {
      XmlDocument xmlDoc = new XmlDocument();
      try
      {
        xmlDoc.LoadXml(eventTag);
      }
      catch (Exception exception)
      {
        DorrevioException.LogException("An invalid XML document was passed to Event constructor.",ERROR_CODE.GENERIC,ERROR_SEVERITY.CRITICAL,exception);
      }
      XmlNode eventNode = xmlDoc.FirstChild;

      // parse the event attribute 
      DorrevioXmlAttributes eventAttributes = new DorrevioXmlAttributes(eventNode);
      try
      {
        // Unlike CmsACE, these attributes are read without ContainsKey checks; if a lookup throws,
        // the try ends here and the later fields stay unset.
        this.EventId = eventAttributes["id"];
        this.EventType = eventAttributes["type"];
        this.ResourceId = eventAttributes["resourceId"];
        
        //parse the atom:content
        DorrevioXmlAttributes atomContentAttributes = new DorrevioXmlAttributes(eventNode.FirstChild);
        this.ResourceType = atomContentAttributes["resourceType"];

        if ("USER" == this.ResourceType)
        {
          if (eventAttributes.ContainsKey("resourceName"))
          {
            this.ResourceName = eventAttributes["resourceName"];
          }
        }
        else
        {
          this.ResourceName = null;
        }
      }
      catch(Exception exception)
      {
        DorrevioException.LogException(" Identity RCE : An event occurred with no id:product attribute.", "EventTag : " + eventTag, ERROR_CODE.GENERIC, ERROR_SEVERITY.CRITICAL, exception);
      }

      
    }

  }
}
