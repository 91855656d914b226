using System.Net.Sockets;

namespace Core
{
    /// <summary>
    /// The adapter list and the VPN (Pulse) state as NicWatcher keeps them. The event is typed with
    /// the delegate nested in NicWatcher, not the namespace-level one in WorkQueue.cs.
    /// </summary>
    public interface INicWatcher
    {
        event NicWatcher.AdapterChangeEventCallback AdapterChangeEvent;
        INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics);
        INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics, out bool pulseIsActive4, out bool pulseIsActive6, out bool pulseInTransition);
        void InvalidateCache(AddressFamily af);
        bool PulseIsActive(AddressFamily family);
        bool PulseInTransition();
    }
}
