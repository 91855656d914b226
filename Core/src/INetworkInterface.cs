using System.Net.NetworkInformation;

namespace Core
{
    /// <summary>
    /// The members of a network adapter that the NIC layer reads, so adapters can be described by
    /// something other than the framework (MyNetworkInterface wraps the framework's).
    /// </summary>
    public interface INetworkInterface
    {
        NetworkInterfaceType NetworkInterfaceType { get; }
        string Description { get; }
        bool IsReceiveOnly { get; }
        OperationalStatus OperationalStatus { get; }
        string Id { get; }
        string Name { get; }
        IIPInterfaceProperties GetIPProperties();
        bool Supports(NetworkInterfaceComponent networkInterfaceComponent);
    }
}
