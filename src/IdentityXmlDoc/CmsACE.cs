/*
 * Builds a CMS resource change event from the XML of one feed content node. It reads id, type and
 * resourceId from the outer element and resource and account details from its first child. Account
 * name, id and legacy status are filled in only for ACCOUNT resources of CLOUD type, and every
 * other event gets a null LegacyAccountStatus. Parse failures are logged and not rethrown, so
 * callers can receive a partly filled event.
 */
using System;
using System.Xml;

using Dorrevio.Net.Utility;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
  /// <summary>
  /// CMS ACE Instance model.
  /// </summary>
  public class CmsACE : ResourceChangeEvent
  {
    public CmsACE(string eventTag)
    {
      using (new ScopeLog())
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
        XmlNode eventNode = xmlDoc.FirstChild;

        // parse the event attribute
        DorrevioXmlAttributes eventAttributes = new DorrevioXmlAttributes(eventNode.InnerXml);
        try
        {
          if (eventAttributes.ContainsKey("id"))
            this.EventId = eventAttributes["id"];
          if (eventAttributes.ContainsKey("type"))
            this.EventType = eventAttributes["type"];
          if (eventAttributes.ContainsKey("resourceId"))
            this.ResourceId = eventAttributes["resourceId"];

          //parse the cms:ACE node
          DorrevioXmlAttributes cmsAttributes = new DorrevioXmlAttributes(eventNode.FirstChild.InnerXml);
          if (cmsAttributes.ContainsKey("resourceType"))
            this.ResourceType = cmsAttributes["resourceType"];          

          if (cmsAttributes.ContainsKey("accountType"))
            this.AccountType = cmsAttributes["accountType"];
          
          if (ResourceType == "ACCOUNT" && AccountType == "CLOUD") 
          {
            
            // These keys are read without a ContainsKey check; if a lookup throws, the catch below
            // logs it and the fields after it stay unset.
            this.AccountName = cmsAttributes["accountName"];
            this.CloudAccountId = cmsAttributes["accountId"];
            this.LegacyAccountStatus = cmsAttributes["legacyAccountStatus"];
            this.AccountType = cmsAttributes["accountType"];
          }
          else
          {
            // A null status keeps the event out of ContentNode.GetAllCMSEvents, which accepts only
            // Closed, Terminated or Approval Denied accounts.
            this.LegacyAccountStatus = null;
          }           
        }
        catch (Exception exception)
        {
          DorrevioException.LogException("CMS ACE : An event occurred with no id:product attribute.", "EventTag : " + eventTag, ERROR_CODE.GENERIC, ERROR_SEVERITY.CRITICAL, exception);
        }
      }
    }   

  }
}
