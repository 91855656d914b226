/*
 * Callback signature carrying an address family and a user name.
 */
using System.Net.Sockets;

namespace Core
{
    public delegate void DnsProtectedUserChanged(AddressFamily af, string username);
}
