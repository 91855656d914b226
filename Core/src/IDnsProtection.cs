using System.Net.Sockets;

namespace Core
{
    /// <summary>
    /// The owner of the DNS protection state machines, as they call it back.
    /// </summary>
    public interface IDnsProtection
    {
        /// <summary>
        /// Asks for a policy sync now (after the first probes); the sync may restart the service.
        /// </summary>
        void ForcePolicySync();

        void notifyNetworkDiscoveryResults(AddressFamily af, DnsProtectionStateMachine.NetworkDiscoveryResults results);
    }
}
