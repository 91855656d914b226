/*
 * Abstracts an adapter's IP settings: unicast, DNS and gateway address collections, plus accessors
 * for its IPv4 and IPv6 properties, each of which exposes only an interface index.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Core
{
    public interface IIPInterfaceProperties
    {
        ICollection<UnicastIPAddressInformation> UnicastAddresses { get; }
        ICollection<IPAddress> DnsAddresses { get; }
        ICollection<IGatewayIPAddressInformation> GatewayAddresses { get; }
        IIPv4InterfaceProperties GetIPv4Properties();
        IIPv6InterfaceProperties GetIPv6Properties();
    }
}
