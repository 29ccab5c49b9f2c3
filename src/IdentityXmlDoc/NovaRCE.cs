/*
 * Builds a server resource change event from a Nova JSON notification, taking id, type, instance
 * id and hostname from NovaContent and marking the resource as SERVER.
 */
using System;
using Newtonsoft.Json;

using Dorrevio.Net.Utility;
using Dorrevio.Service.AtomHopper.NovaXmlDoc;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
  /// <summary>
  /// Nova RCE Instance model.
  /// </summary>
  public class NovaRCE : ResourceChangeEvent
  {
    public NovaRCE(string eventDoc)
    {
      // Deserialization sits outside the try, so malformed JSON is not caught here and reaches the
      // caller.
      var component = JsonConvert.DeserializeObject<NovaContent>(eventDoc);

      try
      {
        // Parse event attributes
        this.EventId = component.message_id;
        this.EventType = component.event_type;
        this.ResourceId = component.payload.instance_id;
        this.ResourceName = component.payload.hostname;
        this.ResourceType = "SERVER";

        if ("compute.instance.delete.start" == this.EventType)
        {
          this.EventType = "DELETE";
        }
      }
      catch (Exception exception)
      {
        DorrevioException.LogException("Nova RCE : An event occurred with no id:product attribute.", "Event Doc : " + eventDoc, ERROR_CODE.GENERIC, ERROR_SEVERITY.CRITICAL, exception);
      }
    }

  }
}
