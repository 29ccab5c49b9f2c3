/*
 * Plain serializable classes for a Nova notification: event type, message id, and a payload with
 * host name and instance id.
 */
using System;

namespace Dorrevio.Service.AtomHopper.NovaXmlDoc
{
    [Serializable]
    public class Payload
    {
        public string hostname { get; set; }
        public string instance_id { get; set; }
    }

    [Serializable]
    public class NovaContent
    {
        public string event_type { get; set; }
        public Payload payload { get; set; }
        public string message_id { get; set; }
    }
}
