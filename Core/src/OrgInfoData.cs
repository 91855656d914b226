using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// The organisation this device belongs to: OrgInfo.json written at install, or the policy's
    /// orgInfo when the device moves to another organisation.
    /// </summary>
    [DataContract]
    public class OrgInfoData
    {
        [DataMember(Name = "organizationId")]
        public string OrganizationId { get; set; }

        [DataMember(Name = "userId")]
        public string UserId { get; set; }

        [DataMember(Name = "fingerprint")]
        public string Fingerprint { get; set; }

        [DataMember(Name = "tags")]
        public string[] Tags { get; set; }

        [DataMember(Name = "hideUI")]
        public string HideUI { get; set; }

        [DataMember(Name = "hideARP")]
        public string HideARP { get; set; }

        [DataMember(Name = "noNXDOMAIN")]
        public string NoNXDOMAIN { get; set; }

        [DataMember(Name = "noAutoSuffix")]
        public string NoAutoSuffix { get; set; }

        [DataMember(Name = "suppressWarnings")]
        public bool SuppressWarningsUntilUmbrellaIsAvailable { get; set; }
    }
}
