/*
 * Handler type for INicManager.RedirectionChangeAppliedEvent: the family, the old and new choice,
 * and the adapters involved.
 */
using System.Net.Sockets;

namespace Core
{
    public delegate void RedirectionChangeAppliedCallback(AddressFamily af, DnsRedirectionChoice fromChoice, DnsRedirectionChoice toChoice, NicDetails[] targetNicDetails);
}
