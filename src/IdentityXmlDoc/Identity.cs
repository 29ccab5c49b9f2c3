/*
 * Data contracts for the content of an Identity feed event: the event key and type, the affected
 * resource id, an implied effect, and an optional user record with name, email and default locale.
 * Every member is optional, so missing members stay null, false or 0.
 */
using System;
using System.Runtime.Serialization;

namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
    [Serializable]
    [DataContract]
    public class Name
    {
        [DataMember(IsRequired = false)]
        public string first { get; set; }
        [DataMember(IsRequired = false)]
        public string last { get; set; }
    }

    [Serializable]
    [DataContract]
    public class Email
    {
        [DataMember(IsRequired = false)]
        public string address { get; set; }
    }

    [Serializable]
    [DataContract]
    public class DefaultLocale
    {
        [DataMember(IsRequired = false)]
        public string language { get; set; }
        [DataMember(IsRequired = false)]
        public string country { get; set; }
    }

    [Serializable]
    [DataContract]
    public class User : ICloneable
    {
        [DataMember(IsRequired = false)]
        public string id { get; set; }
        [DataMember(IsRequired = false)]
        public string username { get; set; }
        [DataMember(IsRequired = false)]
        public bool enabled { get; set; }
        [DataMember(IsRequired = false)]
        public Name name { get; set; }
        [DataMember(IsRequired = false)]
        public Email email { get; set; }
        [DataMember(IsRequired = false)]
        public string state { get; set; }
        [DataMember(IsRequired = false)]
        public object lockExpiration { get; set; }
        /// <summary>
        /// An int, so an absent cloud id reads as 0 rather than null.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int cloudId { get; set; }
        [DataMember(IsRequired = false)]
        public DefaultLocale defaultLocale { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: the clone shares the same Name, Email and
        /// DefaultLocale objects, so a change inside one of them shows through both copies.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }

    [Serializable]
    [DataContract]
    public class IdentityContent
    {
        [DataMember(IsRequired = false)]
        public string eventKey { get; set; }
        [DataMember(IsRequired = false)]
        public string eventType { get; set; }
        [DataMember(IsRequired = false)]
        public User user { get; set; }
        [DataMember(IsRequired = false)]
        public string resourceId { get; set; }
        [DataMember(IsRequired = false)]
        public string impliedEffect { get; set; }
    }
}
