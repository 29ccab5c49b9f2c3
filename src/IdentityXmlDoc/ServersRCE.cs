using System;
using System.Xml;

using Dorrevio.Net.Utility;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
  /// <summary>
  /// Servers RCE Instance model.
  /// </summary>
  public class ServersRCE : ResourceChangeEvent
  {
    public string NextGenId { get; set; }

    public string PublicIp { get; set; }

    public string TenantId { get; set; }

    /// <summary>
    /// Initialize an instance of RCE class. passed param is the xmlnode containg the product
    /// event tag
    /// </summary>
    public ServersRCE(string eventTag)
    {
      XmlDocument xmlDoc = new XmlDocument();
      try
      {
        xmlDoc.LoadXml(eventTag);
      }
      catch (Exception exception)
      {
        DorrevioException.LogException("An invalid XML document was passed to Event constructor.", ERROR_CODE.GENERIC, ERROR_SEVERITY.CRITICAL, exception);
      }
      // A LoadXml failure is only logged, and construction carries on with this document.
      XmlNode eventNode = xmlDoc.FirstChild;

      // parse the event attribute 
      DorrevioXmlAttributes eventAttributes = new DorrevioXmlAttributes(eventNode);
      try
      { 
        this.EventId = eventAttributes["id"];
        this.ResourceName = eventAttributes["resourceName"];
        this.ResourceId = eventAttributes["resourceId"];

        //parse the atom:content
        DorrevioXmlAttributes atomContentAttributes = new DorrevioXmlAttributes(eventNode.FirstChild);
        this.EventType = atomContentAttributes["action"];
        this.EventStatus = atomContentAttributes["status"];
        this.ResourceType = atomContentAttributes["resourceType"];
        this.NextGenId = atomContentAttributes["nextGenId"];
        this.PublicIp = atomContentAttributes["publicIp"];
        this.TenantId = atomContentAttributes["customerId"];
        // The Resource* copies take the raw attribute values, so they are unaffected by the
        // rewrites below.
        this.ResourceNextGenId = this.NextGenId;
        this.ResourcePublicIp = this.PublicIp;
        this.ResourceTenantId = this.TenantId;
        //Check to see if its a Slice
        if ("SLICE" == this.ResourceType)
        {
          // A SLICE is handled as a SERVER from here on.
          this.ResourceType = "SERVER";
        }

        //Check to see if its a Delete or a migration
        if ("DESTROY" == this.EventType && string.IsNullOrEmpty(this.NextGenId))
        {
          // A DESTROY without a nextGenId is a plain delete. With one, the server moved to that id
          // and the event becomes MIGRATE. The two conditions exclude each other, so these checks
          // can run in either order.
          this.EventType = "DELETE";
        }
        if ("DESTROY" == this.EventType && !string.IsNullOrEmpty(this.NextGenId))
        {
          this.EventType = "MIGRATE";
        }
          
      }
      catch(Exception exception)
      {
        // A missing attribute ends parsing here with the message logged, not thrown. FeedRuleTests
        // expects this exact text when customerId is absent.
        DorrevioException.LogException("Servers RCE : An event occurred without an expected attribute or product.", "EventTag : " + eventTag, ERROR_CODE.GENERIC, ERROR_SEVERITY.CRITICAL, exception);
      }

      
    }

  }
}
