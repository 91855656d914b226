using System.Net.Sockets;

namespace Core
{
    /// <summary>
    /// The DNS probes of the state machine. Probe results are null when no answer came.
    /// </summary>
    public interface IDnsProbe
    {
        /// <summary>
        /// True when target:targetPort answers the debug probe as a cloud resolver. Called on
        /// several threads at once.
        /// </summary>
        bool IsPririRenResolver(ILogging logger, string target, ushort targetPort);

        /// <summary>
        /// Probes a system resolver with an EDNS0 query for domain, TXT (true) or A (false).
        /// </summary>
        DnsProbeResult ProbeWithEDNS(ILogging logger, string resolver, string domain, bool txt);

        /// <summary>
        /// Probes through the local proxy, which adds the identity option: TXT (true) or A (false).
        /// </summary>
        DnsProbeResult Probe(ILogging logger, string resolver, string domain, bool txt);

        /// <summary>
        /// True when probeName resolves to an address of the family at resolver.
        /// </summary>
        bool ProbeForCustomerNetwork(ILogging logger, AddressFamily af, string probeName, string resolver, bool recurse);
    }
}
