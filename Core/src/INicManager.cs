/*
 * Declares the adapter-management contract that the DNS protection code works against. Three
 * events bracket a redirection change: one fires before it, then either applied or failed fires.
 * Their handler types carry the family, both choices and the affected NicDetails. Most members
 * take an AddressFamily, so IPv4 and IPv6 are kept and changed separately.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace Core
{
    /// <summary>
    /// What NicManager (the service) and AnyConnectNicManager (the VPN plug-in) both offer the DNS
    /// protection code: the adapters, their stored defaults, and pointing their DNS at the local
    /// proxy or back.
    /// </summary>
    public interface INicManager
    {
        event BeforeRedirectionChangeCallback BeforeRedirectionChangeEvent;
        event RedirectionChangeAppliedCallback RedirectionChangeAppliedEvent;
        event RedirectionChangeFailedCallback RedirectionChangeFailedEvent;
        bool PulseIsActive(AddressFamily family);
        bool PulseInTransition();
        DnsRedirectionChoice GetCurrentRedirectionChoice(AddressFamily af);
        List<NicInfo> BuildActiveNicInfos(AddressFamily af, out bool someNicsWereIgnored);
        List<NicInfo> BuildNicInfos(INetworkInterface[] nics, AddressFamily af);
        bool EnsureNicState(AddressFamily af, DnsRedirectionChoice choice, out bool foundWeirdNics);
        List<string> GetActiveNicIds(AddressFamily af, out List<string> ignoredNicIds);
        INetworkInterface[] GetAllNics(out INetworkInterface[] ignoredNics);
        NicDetails GetNicDefaults(AddressFamily af, string id);
        NicDefaultsStore GetNicDefaultsStore();
        List<string> GetUnifiedDnsSuffixList(IEnumerable<INetworkInterface> nics, AddressFamily af);
        void InvalidatedDNSSuffixListCache(AddressFamily af);
        /// <summary>
        /// Restoring defaults comes in three forms. One works per family and returns a success
        /// flag. One works per adapter id and takes force. FinalRestoreNicDefaults is called by
        /// ERCService while stopping, after DNS protection has stopped and before the NIC watcher
        /// and network abstraction are disposed.
        /// </summary>
        bool RestoreNicDefaults(AddressFamily af);
        void RestoreNicDefaults(string nicId, bool force, AddressFamily af);
        void FinalRestoreNicDefaults();
        /// <summary>
        /// Takes a proxy process id and its execution parameters per family;
        /// SetDnsCryptProxyStopped is the per-family counterpart.
        /// </summary>
        bool SetDnsCryptProxyDetails(AddressFamily af, uint pid, DnsCryptProxy.ExecutionParameters executionParams);
        bool SetDnsCryptProxyStopped(AddressFamily af);
        bool UpdateNicCache(AddressFamily af);
    }
}
