/*
 * Callback signature carrying an address family and its network discovery results.
 */
using System.Net.Sockets;

namespace Core
{
    public delegate void DnsProtectionResultsDelegate(AddressFamily af, DnsProtectionStateMachine.NetworkDiscoveryResults results);
}
