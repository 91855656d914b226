using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace Core
{
    /// <summary>
    /// Owns one DnsProtectionStateMachine per supported address family, each with its network
    /// checker (over one shared network probe) and local proxy, and connects them to the policy
    /// (AssetSync), the adapter changes (NicWatcher) and the VPN and upgrade state of the host. Its
    /// stats are what each sync reports. Until a policy has been received the machines start with
    /// the policy defaults (protection enabled); a policy that disables a family puts that family's
    /// DNS back.
    /// </summary>
    public class DnsProtection : IDnsProtection, IDnsProtectionStatsProvider, IDnsProtectionResultsProvider, System.IDisposable
    {
        private const uint ProbeSucceededMaxCacheTimeMillis = 60000;
        private const uint ProbeFailedMaxCacheTimeMillis = 60000;

        private readonly ILogging _logger;
        private readonly INicWatcher _nicWatcher;
        private readonly INicManager _nicManager;
        private readonly AssetSync _assetSync;
        private readonly DnsProtectionStateMachine _sm4;
        private readonly DnsProtectionStateMachine _sm6;
        private readonly List<DnsProtectionStateMachine> _machines = new List<DnsProtectionStateMachine>();

        public event DnsProtectionStatsChanged DnsProtectionStatsChangedEvent;
        public event DnsProtectionResultsDelegate DnsProtectionResultsEvent;

        public DnsProtection(string workingDirectory, ILogging logger, ITelemetryLogging telemetry, INicWatcher nicWatcher,
            INicManager nicManager, ITransport transport, IDnsTimeoutManager dnsTimeoutManager, IDnsProbe dnsProbe,
            AssetSync assetSync, OrgInfoData orgInfo, ConfigData config, bool supportIPv4, bool supportIPv6)
        {
            _logger = new LogWrapper(logger, "DnsProtection: ");
            _nicWatcher = nicWatcher;
            _nicManager = nicManager;
            _assetSync = assetSync;

            // One probe for both families: its results are kept in static fields under an
            // instance lock, and each check reports both families.
            var probe = new NetworkProbe(logger, nicManager, true, ProbeSucceededMaxCacheTimeMillis, ProbeFailedMaxCacheTimeMillis);
            if (supportIPv4)
            {
                _sm4 = new DnsProtectionStateMachine(logger, telemetry, nicManager, dnsTimeoutManager, dnsProbe,
                    new IPv4NetworkChecker(logger, probe), orgInfo, config, "127.0.0.1", AddressFamily.InterNetwork, this,
                    new DnsCryptProxy(logger, workingDirectory, AddressFamily.InterNetwork), "IPv4", 0, 0);
                _machines.Add(_sm4);
            }
            if (supportIPv6)
            {
                _sm6 = new DnsProtectionStateMachine(logger, telemetry, nicManager, dnsTimeoutManager, dnsProbe,
                    new IPv6NetworkChecker(logger, probe), orgInfo, config, "::1", AddressFamily.InterNetworkV6, this,
                    new DnsCryptProxy(logger, workingDirectory, AddressFamily.InterNetworkV6), "IPv6", 0, 0);
                _machines.Add(_sm6);
            }

            foreach (DnsProtectionStateMachine sm in _machines)
            {
                sm.DnsProtectionStatsChangedEvent += StatsChanged;
            }
            _nicWatcher.AdapterChangeEvent += AdapterChanged;
            _assetSync.NewPolicyOrProfileEvent += PolicyReceived;
            _assetSync.SetDnsMetricsProvider(this);
        }

        public bool IsStopped
        {
            get { return _machines.All(sm => sm.IsStopped); }
        }

        public void Start()
        {
            // The latest policy, else the policy defaults (what an empty policy reads as).
            SyncResponseData policy = _assetSync.lastResponseData ?? JSONHandler.Deserialize<SyncResponseData>("{}");
            _logger.LogInfo("starting (IPv4 {0}, IPv6 {1})", _sm4 != null, _sm6 != null);
            foreach (DnsProtectionStateMachine sm in _machines)
            {
                sm.Start(policy);
            }
        }

        public void Stop()
        {
            _logger.LogInfo("stopping");
            foreach (DnsProtectionStateMachine sm in _machines)
            {
                sm.Stop();
            }
        }

        /// <summary>
        /// Puts the adapters' DNS back and stops the proxies. Must not run on a state machine's
        /// work thread.
        /// </summary>
        public void Dispose()
        {
            _nicWatcher.AdapterChangeEvent -= AdapterChanged;
            _assetSync.NewPolicyOrProfileEvent -= PolicyReceived;
            foreach (DnsProtectionStateMachine sm in _machines)
            {
                sm.myDispose();
                sm.DnsProtectionStatsChangedEvent -= StatsChanged;
            }
        }

        /// <summary>
        /// A family or list the host leaves out (null in the JSON) is passed on empty: the state
        /// machine reads every list.
        /// </summary>
        public void ApplyAnyConnectVpnStateDetails(AnyConnectVpnStateDetails details)
        {
            if (_sm4 != null)
            {
                _sm4.ApplyAnyConnectVpnStateDetails(Complete(details.IPv4), details.Tnd, details.ForceRespectTnd, details.DisableOnFullTunnelVpn);
            }
            if (_sm6 != null)
            {
                _sm6.ApplyAnyConnectVpnStateDetails(Complete(details.IPv6), details.Tnd, details.ForceRespectTnd, details.DisableOnFullTunnelVpn);
            }
        }

        public void ApplyAnyConnectUpgradeStateDetails(AnyConnectUpgradeStateDetails details)
        {
            _assetSync.AnyConnectUpgradeIsReady = details.UpgradeIsReady;
        }

        public DnsProtectionStats GetStats4()
        {
            return _sm4 == null ? new DnsProtectionStats() : _sm4.Stats;
        }

        public DnsProtectionStats GetStats6()
        {
            return _sm6 == null ? new DnsProtectionStats() : _sm6.Stats;
        }

        public void GetSwgStatusAndMetrics(out string swgStatus, out string swgMetrics)
        {
            swgStatus = string.Empty;
            swgMetrics = string.Empty;
        }

        public string GetDotNetFrameworkVersion()
        {
            string runtimeVersion, frameworkVersion;
            DotNetVersionCheck.GetDotNetFrameworkVersion(out runtimeVersion, out frameworkVersion);
            return frameworkVersion;
        }

        public void ForcePolicySync()
        {
            _assetSync.ForceSynchronize();
        }

        public void notifyNetworkDiscoveryResults(AddressFamily af, DnsProtectionStateMachine.NetworkDiscoveryResults results)
        {
            DnsProtectionResultsDelegate handler = DnsProtectionResultsEvent;
            if (handler != null)
            {
                handler(af, results);
            }
        }

        private void PolicyReceived(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newProfile, out OrgInfoData toOrg)
        {
            toOrg = null;
            foreach (DnsProtectionStateMachine sm in _machines)
            {
                sm.ApplyPolicy(policy);
            }
        }

        /// <summary>
        /// Runs on NicWatcher's notification thread, not on a state machine's work thread.
        /// </summary>
        private void AdapterChanged()
        {
            INetworkInterface[] ignored;
            _nicManager.GetAllNics(out ignored);
            foreach (DnsProtectionStateMachine sm in _machines)
            {
                AddressFamily af = sm == _sm4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
                bool someIgnored;
                sm.AdapterChangeOccurred(_nicManager.BuildActiveNicInfos(af, out someIgnored).ToArray(),
                    _nicManager.BuildNicInfos(ignored ?? new INetworkInterface[0], af).ToArray());
            }
        }

        private void StatsChanged(AddressFamily af, DnsProtectionStats stats)
        {
            DnsProtectionStatsChanged handler = DnsProtectionStatsChangedEvent;
            if (handler != null)
            {
                handler(af, stats);
            }
        }

        private static AnyConnectVpnState Complete(AnyConnectVpnState state)
        {
            state = state ?? new AnyConnectVpnState();
            return new AnyConnectVpnState
            {
                State = state.State ?? string.Empty,
                VpnType = state.VpnType ?? string.Empty,
                Dns = state.Dns ?? new string[0],
                TunnelAllDns = state.TunnelAllDns,
                SplitDns = state.SplitDns,
                SplitDnsDomains = state.SplitDnsDomains ?? new string[0],
                SplitIncludeNetworks = state.SplitIncludeNetworks ?? new string[0]
            };
        }
    }
}
