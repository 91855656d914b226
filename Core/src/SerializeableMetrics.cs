/*
 * Carries the metric counters as a data contract. Only the DataMember properties are serialized,
 * under the camel-case names given rather than the property names. Byte totals are ulong and
 * counts are int. The two timestamps are kept as strings, so their format is whatever the code
 * that fills them writes.
 */
using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// A snapshot of Metrics, the "metrics" object of the sync request.
    /// </summary>
    [DataContract]
    public class SerializeableMetrics
    {
        [DataMember(Name = "logBytesUsed")]
        public ulong LogBytesUsed { get; set; }

        [DataMember(Name = "logBytesUploaded")]
        public ulong LogBytesUploaded { get; set; }

        [DataMember(Name = "successfulLogUploads")]
        public int SuccessfulLogUploads { get; set; }

        [DataMember(Name = "failedLogUploads")]
        public int FailedLogUploads { get; set; }

        [DataMember(Name = "connectionAttempts")]
        public int ConnectionAttempts { get; set; }

        [DataMember(Name = "connectionErrors")]
        public int ConnectionErrors { get; set; }

        [DataMember(Name = "tunnelConnectedAt")]
        public string TunnelConnectedAt { get; set; }

        [DataMember(Name = "ipBlockingEnabledAt")]
        public string IpBlockingEnabledAt { get; set; }
    }
}
