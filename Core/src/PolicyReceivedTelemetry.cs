using System;
using System.Diagnostics;

namespace Core
{
    /// <summary>
    /// Telemetry record emitted when a policy arrives, tagged "pr" with the current process id.
    /// </summary>
    public class PolicyReceivedTelemetry : Telemetry
    {
        public PolicyReceivedTelemetry(string orgId, string deviceId, string bundleId)
        {
            this.orgId = orgId;
            this.deviceId = deviceId;
            this.bundleId = bundleId;
        }

        public override String ToString()
        {
            return ToString(String.Empty);
        }

        /// <summary>
        /// Null comments become empty; comments containing the field separator are replaced whole
        /// rather than escaped, so the record always keeps its field count.
        /// </summary>
        public String ToString(string comments)
        {
            // Replace a null comments string with an empty string
            comments = (comments == null) ? String.Empty : comments;

            // Some comments can contain the field separator, which would confuse serializers
            if (ContainsFieldSeparator(comments))
            {
                comments = "{contains field separator}";
            }

            // Return the formatted record
            return FormatRecord("pr",
                                Process.GetCurrentProcess().Id,
                                this.orgId,
                                this.deviceId,
                                this.bundleId,
                                comments);
        }

        public readonly String bundleId;
        public readonly String deviceId;
        public readonly String orgId;
    }
}
