using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Core
{
    /// <summary>
    /// The machine's adapter configuration as one line: per adapter its id, name, type, state,
    /// addresses, gateways and DNS servers. Two equal nicString values mean nothing that matters
    /// changed.
    /// </summary>
    public class NetworkConfigTelemetry : Core.Telemetry
    {
        private const string EntrySeparator = "; ";

        public readonly string nicString;

        public NetworkConfigTelemetry(ILogging logger, INetworkInterface[] nics)
        {
            var entries = new List<string>();
            foreach (INetworkInterface nic in nics ?? new INetworkInterface[0])
            {
                IIPInterfaceProperties props = nic.GetIPProperties();
                entries.Add(string.Format("{0},{1},{2},{3},[{4}],[{5}],[{6}]", nic.Id, nic.Name, nic.NetworkInterfaceType, nic.OperationalStatus,
                    string.Join(" ", props.UnicastAddresses.Select(a => a.Address.ToString())),
                    string.Join(" ", props.GatewayAddresses.Select(g => g.Address.ToString())),
                    string.Join(" ", props.DnsAddresses.Select(d => d.ToString()))).Replace("|", "/"));
            }
            nicString = string.Join(EntrySeparator, entries);
            if (logger != null)
            {
                logger.LogVerbose("network configuration: {0}", nicString);
            }
        }

        /// <summary>
        /// The adapters that appeared ("+") or went away or changed ("-" old, "+" new); empty when
        /// the two strings hold the same adapters.
        /// </summary>
        public static string GenerateVerboseDiff(string newNicString, string oldNicString)
        {
            string[] newEntries = Split(newNicString);
            string[] oldEntries = Split(oldNicString);
            IEnumerable<string> removed = oldEntries.Except(newEntries).Select(e => "-" + e);
            IEnumerable<string> added = newEntries.Except(oldEntries).Select(e => "+" + e);
            return string.Join(EntrySeparator, removed.Concat(added));
        }

        private static string[] Split(string nicString)
        {
            return string.IsNullOrEmpty(nicString) ? new string[0] : nicString.Split(new[] { EntrySeparator }, System.StringSplitOptions.None);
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

            return FormatRecord("nc", Process.GetCurrentProcess().Id, nicString, comments);
        }
    }
}
