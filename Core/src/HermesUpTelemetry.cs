/*
 * Formats the stored VPN hostname, tunnel name and adapter ID, along with a fixed tag, the current
 * process ID and a comment, into a telemetry record through the inherited FormatRecord; a comment
 * that holds the field separator is replaced by a placeholder.
 */
using System.Diagnostics;

namespace Core
{
    public class HermesUpTelemetry : Core.Telemetry
    {
        private readonly string _adapterId;
        private readonly string _tunnelName;
        private readonly string _vpnHostname;

        public HermesUpTelemetry(string tunnelName, string tunnelAdapterId, string vpnHostname)
        {
            // These values are stored as given; unlike the comment, a null is not replaced.
            _tunnelName = tunnelName;
            _vpnHostname = vpnHostname;
            _adapterId = tunnelAdapterId;
        }

        public override string ToString()
        {
            return ToString(string.Empty);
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

            return FormatRecord("iu", Process.GetCurrentProcess().Id, _vpnHostname, _tunnelName, _adapterId, comments);
        }
    }
}
