/*
 * Callback signature for a new stats snapshot of one address family.
 */
using System.Net.Sockets;

namespace Core
{
    public delegate void DnsProtectionStatsChanged(AddressFamily af, DnsProtectionStats stats);
}
