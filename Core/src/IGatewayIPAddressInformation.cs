/*
 * Abstracts an adapter's gateway entry down to its IP address.
 */
using System.Net;

namespace Core
{
    public interface IGatewayIPAddressInformation
    {
        IPAddress Address { get; }
    }
}
