/*
 * Handler type for INicManager.RedirectionChangeFailedEvent, with the same arguments as the
 * applied callback.
 */
using System.Net.Sockets;

namespace Core
{
    public delegate void RedirectionChangeFailedCallback(AddressFamily af, DnsRedirectionChoice fromChoice, DnsRedirectionChoice toChoice, NicDetails[] targetNicDetails);
}
