/*
 * The data contract for status values read by the tray program. Only members marked DataMember or
 * EnumMember are serialized, so a field or enum value without the attribute would not cross the
 * boundary.
 */
using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// The service's state as the tray program reads it through IErcStatusDataMonitor.
    /// </summary>
    [DataContract]
    public class ErcStatusData
    {
        /// <summary>
        /// Enum values travel by their member names, so renaming one breaks readers on the other
        /// side.
        /// </summary>
        [DataContract]
        public enum IPProtectionStatus
        {
            [EnumMember] Disabled,
            [EnumMember] Enabled,
            [EnumMember] Warning,
            [EnumMember] Error,
            [EnumMember] FullListDownloaded,
            [EnumMember] UsingPersistantLayerBlackList,
            [EnumMember] WaitingForBFEToStart,
            [EnumMember] CleaningUpOldFilters
        }

        [DataContract]
        public enum RASDIalVPNStatus
        {
            [EnumMember] Disabled,
            [EnumMember] Connected,
            [EnumMember] DisConnected
        }

        [DataMember]
        public string deviceID;

        [DataMember]
        public string orgID;

        [DataMember]
        public bool stopKeyValidated;

        [DataMember]
        public string stopKeyMessage;

        /// <summary>
        /// One run state per address family: dns4State for IPv4, dns6State for IPv6.
        /// </summary>
        [DataMember]
        public DnsRunState dns4State;

        [DataMember]
        public DnsRunState dns6State;

        [DataMember]
        public IPProtectionStatus ipProtectionStatus;

        [DataMember]
        public string version;
    }
}
