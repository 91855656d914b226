using System.Net.NetworkInformation;

namespace Core
{
    /// <summary>
    /// The members of a network adapter that the code reads (MyNetworkInterface wraps the
    /// framework's). The NIC issue adds GetIPProperties.
    /// </summary>
    public interface INetworkInterface
    {
        NetworkInterfaceType NetworkInterfaceType { get; }
        string Description { get; }
        bool IsReceiveOnly { get; }
        OperationalStatus OperationalStatus { get; }
        string Id { get; }
        string Name { get; }
        bool Supports(NetworkInterfaceComponent networkInterfaceComponent);
    }
}
