/*
 * Formats a telemetry record through the inherited FormatRecord from a fixed tag, the current
 * process ID, the tunnel host, the connect error number and a comment; a comment that holds the
 * field separator is replaced by a placeholder.
 */
using System.Diagnostics;

namespace Core
{
    public class HermesConnectErrorTelemetry : Core.Telemetry
    {
        public readonly uint connectError;
        public readonly string tunnelHost;

        public HermesConnectErrorTelemetry(string tunnelHost, uint errno)
        {
            // A null host is stored as empty, so the record always has this field.
            this.tunnelHost = tunnelHost ?? string.Empty;
            connectError = errno;
        }

        public override string ToString()
        {
            return ToString(null);
        }

        public string ToString(string comments)
        {
            if (comments == null)
            {
                comments = string.Empty;
            }
            else if (ContainsFieldSeparator(comments))
            {
                comments = "{contains field separator}";
            }

            return FormatRecord("ice", Process.GetCurrentProcess().Id, tunnelHost, connectError, comments);
        }
    }
}
