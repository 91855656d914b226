/*
 * Callback signature for a new run state of one address family.
 */
using System.Net.Sockets;

namespace Core
{
    public delegate void DnsProtectionStateChanged(AddressFamily af, DnsRunState state);
}
