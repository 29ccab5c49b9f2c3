/*
 * Data contract for one CMS content record, with audit fields (correlation id, actor, account,
 * event time), a preference and its value, and transaction and notification references. Every
 * member is marked optional, so a data contract serializer leaves absent members at their
 * defaults: null for strings, 0 for the int ids and false for riskOverrideToggle.
 */
using System;
using System.Runtime.Serialization;

namespace Dorrevio.Service.AtomHopper.CMSXmlDoc
{
    [Serializable]
    [DataContract]
    public class CMSContent
    {
        [DataMember(IsRequired = false)]
        public string auditCorrelationId { get; set; }
        [DataMember(IsRequired = false)]
        public bool riskOverrideToggle { get; set; }
        [DataMember(IsRequired = false)]
        public string updatedBy { get; set; }
        [DataMember(IsRequired = false)]
        public string changeReason { get; set; }
        [DataMember(IsRequired = false)]
        public string referrer { get; set; }
        [DataMember(IsRequired = false)]
        public string actorId { get; set; }
        [DataMember(IsRequired = false)]
        public string accountId { get; set; }
        [DataMember(IsRequired = false)]
        public string eventTime { get; set; }
        [DataMember(IsRequired = false)]
        public string preferenceDomainName { get; set; }
        /// <summary>
        /// The id members are int rather than string, so they default to 0 rather than null when
        /// missing.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int preferenceId { get; set; }
        [DataMember(IsRequired = false)]
        public string preferenceName { get; set; }
        [DataMember(IsRequired = false)]
        public string preferenceCode { get; set; }
        [DataMember(IsRequired = false)]
        public string preferenceDescription { get; set; }
        [DataMember(IsRequired = false)]
        public string preferenceType { get; set; }
        [DataMember(IsRequired = false)]
        public string preferenceConstraintType { get; set; }
        [DataMember(IsRequired = false)]
        public string preferenceValueCode { get; set; }
        [DataMember(IsRequired = false)]
        public int preferenceValueId { get; set; }
        [DataMember(IsRequired = false)]
        public string preferenceStartTime { get; set; }
        [DataMember(IsRequired = false)]
        public string preferenceEndTime { get; set; }
        [DataMember(IsRequired = false)]
        public int preferenceSourceId { get; set; }
        [DataMember(IsRequired = false)]
        public string transactionType { get; set; }
        [DataMember(IsRequired = false)]
        public string transactionId { get; set; }
        [DataMember(IsRequired = false)]
        public int notificationId { get; set; }
        /// <summary>
        /// Kept as one plain string; this contract does not parse any structure inside it.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string data { get; set; }
    }
}
