namespace Core
{
    /// <summary>
    /// The NIC layer as the policy sync uses it (NicManager, AnyConnectNicManager). The NIC issue
    /// completes the interface.
    /// </summary>
    public interface INicManager
    {
        INetworkInterface[] GetAllNics(out INetworkInterface[] ignoredNics);
    }
}
