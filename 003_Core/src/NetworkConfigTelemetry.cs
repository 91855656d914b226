using System.Diagnostics;
using System.Linq;

namespace Core
{
    /// <summary>
    /// The machine's adapters as one telemetry record: per adapter its id, name, type and state.
    /// </summary>
    public class NetworkConfigTelemetry : Core.Telemetry
    {
        public readonly string nicString;

        public NetworkConfigTelemetry(ILogging logger, INetworkInterface[] nics)
        {
            nicString = string.Join("; ", (nics ?? new INetworkInterface[0]).Select(nic =>
                string.Format("{0},{1},{2},{3}", nic.Id, nic.Name, nic.NetworkInterfaceType, nic.OperationalStatus).Replace("|", "/")));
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
