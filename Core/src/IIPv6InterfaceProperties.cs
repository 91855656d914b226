/*
 * Exposes only the IPv6 interface index of an adapter.
 */
namespace Core
{
    public interface IIPv6InterfaceProperties
    {
        int Index { get; }
    }
}
