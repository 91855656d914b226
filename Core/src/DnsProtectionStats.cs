/*
 * An immutable snapshot: every field is readonly and set only by the full constructor, so a
 * snapshot handed to a stats-changed callback cannot be altered afterwards. The parameterless
 * constructor chains to the full one with fixed defaults.
 */
namespace Core
{
    /// <summary>
    /// A snapshot of one address family's DNS protection. The parameterless form is the state
    /// before protection has started: Reserved, nothing available or enabled.
    /// </summary>
    public class DnsProtectionStats
    {
        public readonly DnsRunState runState;
        /// <summary>
        /// Stored from the constructor's originId parameter.
        /// </summary>
        public readonly string reportedOriginId;
        /// <summary>
        /// Stored from the constructor's bundleId parameter.
        /// </summary>
        public readonly string reportedBundleId;
        public readonly string deviceId;
        public readonly string samName;
        public readonly string orgId;
        public readonly string lanIp;
        public readonly bool available;
        public readonly bool enabled;
        public readonly bool dns64Detected;
        public readonly bool blockedARecords;
        public readonly bool blockedAAAARecords;
        public readonly bool hasNetworkStack;
        public readonly bool suppressWarnings;

        /// <summary>
        /// Passes empty strings rather than nulls, so this form never holds a null string.
        /// </summary>
        public DnsProtectionStats()
            : this(DnsRunState.Reserved, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                false, false, false, false, false, false, false)
        {
        }

        /// <summary>
        /// Arguments are stored exactly as given; null strings are kept, not replaced.
        /// </summary>
        public DnsProtectionStats(DnsRunState runState, string originId, string bundleId, string deviceId, string samName,
            string orgId, string lanIp, bool available, bool enabled, bool dns64Detected, bool blockedARecords,
            bool blockedAAAARecords, bool hasNetworkStack, bool suppressWarnings)
        {
            this.runState = runState;
            this.reportedOriginId = originId;
            this.reportedBundleId = bundleId;
            this.deviceId = deviceId;
            this.samName = samName;
            this.orgId = orgId;
            this.lanIp = lanIp;
            this.available = available;
            this.enabled = enabled;
            this.dns64Detected = dns64Detected;
            this.blockedARecords = blockedARecords;
            this.blockedAAAARecords = blockedAAAARecords;
            this.hasNetworkStack = hasNetworkStack;
            this.suppressWarnings = suppressWarnings;
        }
    }
}
