/*
 * Builds one pipe-separated telemetry record per probe result. The constructor fixes the probe's
 * type, resolver and group. ProbeFailed and ProbeSucceeded each return a formatted line through
 * the shared Format method. Format stamps the current process id and hands all fields to the base
 * FormatRecord, passing comments through CleanComments.
 */
using System.Diagnostics;

namespace Core
{
    /// <summary>
    /// One DNS probe of a state machine pass: "dp | processId | probeType | resolver | probeGroupId |
    /// succeeded | egressIp | cloudAnswered | serverId | comments". For a VA probe cloudAnswered
    /// holds whether an appliance answered.
    /// </summary>
    public class DnsProbeTelemetry : Telemetry
    {
        public enum ProbeType
        {
            VA,
            Encrypted,
            Protected
        }

        public readonly ProbeType probeType;
        public readonly string resolver;
        public readonly int probeGroupId;

        public DnsProbeTelemetry(ProbeType probeType, string resolver, int probeGroupId)
        {
            this.probeType = probeType;
            // A null resolver becomes empty, so no record carries null in that column.
            this.resolver = resolver ?? string.Empty;
            this.probeGroupId = probeGroupId;
        }

        public string ProbeFailed()
        {
            return ProbeFailed(null);
        }

        public string ProbeFailed(string comments)
        {
            // A failure always reports an empty egress IP and server id, with cloudAnswered false.
            return Format(false, string.Empty, false, string.Empty, comments);
        }

        public string ProbeSucceeded(string egressIp, bool cloudAnswered, string serverId)
        {
            return ProbeSucceeded(egressIp, cloudAnswered, serverId, null);
        }

        public string ProbeSucceeded(string egressIp, bool cloudAnswered, string serverId, string comments)
        {
            return Format(true, egressIp, cloudAnswered, serverId, comments);
        }

        private string Format(bool succeeded, string egressIp, bool cloudAnswered, string serverId, string comments)
        {
            // Null egress IP and server id become empty strings. The process id is read anew for
            // every record.
            return FormatRecord("dp", Process.GetCurrentProcess().Id, probeType, resolver, probeGroupId, succeeded,
                                egressIp ?? string.Empty, cloudAnswered, serverId ?? string.Empty, CleanComments(comments));
        }
    }
}
