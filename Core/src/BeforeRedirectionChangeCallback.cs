/*
 * Callback signature for a change between two redirection choices of one address family.
 */
using System.Net.Sockets;

namespace Core
{
    public delegate void BeforeRedirectionChangeCallback(AddressFamily af, DnsRedirectionChoice fromChoice, DnsRedirectionChoice toChoice, NicDetails[] targetNicDetails);
}
