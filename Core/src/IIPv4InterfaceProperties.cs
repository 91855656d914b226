/*
 * Exposes only the IPv4 interface index of an adapter.
 */
namespace Core
{
    public interface IIPv4InterfaceProperties
    {
        int Index { get; }
    }
}
