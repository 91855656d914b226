/*
 * Drives DNS protection for one address family. Start, ApplyPolicy, VPN reports, adapter changes
 * and the timer mostly store input and queue work, while Stop tears down directly. A single work
 * thread runs ScheduledMonitorSystem passes in order. Each pass checks the system resolvers,
 * applies the stored VPN report, resets when asked, picks an upstream resolver, and restarts the
 * local proxy if its parameters changed. It then probes through the proxy and moves _targetState,
 * adapter DNS, _currentState and the published stats. The shared _networkChanged flag lets a
 * change reported mid-pass abort long probes, and static helpers turn CIDR ranges into
 * reverse-lookup allowlist names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Core
{
    using System.Net.NetworkInformation;
    using System.Timers;

    /// <summary>
    /// One instance manages one address family, fixed at construction. Adapter restores, proxy
    /// notifications, events and the published stats all carry _addressFamily, and the state,
    /// counters and verdicts below belong to that family alone.
    /// </summary>
    public class DnsProtectionStateMachine
    {
        /// <summary>
        /// Why protection is held open regardless of probe results. Any value other than NotForced
        /// makes ScheduledCalculateNextState target FailOpen and ScheduledUpdateNicState put
        /// adapters on their default DNS. The value is cleared by a state-machine reset and by a
        /// unicast address change seen in AdapterChangeOccurred.
        /// </summary>
        public enum ForceOpenReason
        {
            NotForced = 0,
            NotEnabledByPolicy = 1,
            DnsSettingsAreReverting = 2
        }

        /// <summary>
        /// Records how the current upstream resolver was found. After a reset,
        /// ScheduledUpdateProxyState turns PririRenResolverEncrypted (answered on port 443) into
        /// the Encrypted state with an encrypted proxy, and PririRenResolveTransparent (port 53)
        /// into Protected with a transparent proxy. ExternalResolver marks the address pinned after
        /// repeated failed searches and leaves the proxy mode to the encrypted fallback.
        /// </summary>
        public enum DNSResolverDetails
        {
            Unknown = 0,
            ExternalResolver = 1,

            PririRenResolveTransparent = 2,
            PririRenResolverEncrypted = 3
        };

        /// <summary>
        /// Verdicts from the latest completed discovery. A reset sets it to null, and
        /// ScheduledCalculateNextState, ScheduledVerifyNextState and the stats update treat null as
        /// nothing known yet.
        /// </summary>
        private NetworkDiscoveryResults _lastDiscoveryResults;

        private const string ProbeDomain = "debug.pririren.com";
        public const string EncryptedProbeDomain = "encrypted.debug.pririren.com.";
        public const string TransparentProbeDomain = "transparent.debug.pririren.com.";
        /// <summary>
        /// Shared threshold for _encryptedProbeFailureCount and _protectedProbeFailureCount. While
        /// encrypted, a protected-only answer downgrades only once the encrypted count reaches it,
        /// and both counts at or above it with no answers send the target to FailOpen.
        /// </summary>
        private const int MaxProbeFailures = 2;

        /// <summary>
        /// The local proxy this instance starts, stops and probes through. Its candidate lists feed
        /// resolver selection, and its Localhost address is removed from the upstream list during
        /// discovery and used as the target of the interference check.
        /// </summary>
        public readonly IDnsCryptProxy _proxy;

        /// <summary>
        /// Queue whose single thread runs every monitor pass, policy update and the final clean-up
        /// in submission order. The Scheduled* methods compare its thread id with the current one
        /// and log an error instead of running elsewhere.
        /// </summary>
        public readonly WorkThread _workThread;
        /// <summary>
        /// Filled once per pass by SystemResolversAreResponding through out parameters, then reused
        /// by the proxy parameters, appliance discovery and the DNS64 check. vettedResponsePackets
        /// runs parallel to vettedResolvers: entry i is the packet for resolver i, or null when
        /// that resolver gave none, and vettedResolversValid says whether the pair is usable at
        /// all.
        /// </summary>
        private List<IPAddress> vettedResolvers = new List<IPAddress>();
        private byte[][] vettedResponsePackets = null;
        private bool vettedResolversValid = false;
        /// <summary>
        /// Policy allowlist as handed to the proxy. It is reloaded only on the first policy or when
        /// the allowlist content changes, and empty or null lines are stripped on load.
        /// </summary>
        private readonly List<string> _allowlistLines = new List<string>();
        private readonly AddressFamily _addressFamily;
        private readonly string _localhostIpAddress;
        private readonly ILogging _logger;
        private readonly ManagedTimer _monitorTimer;
        private readonly IDnsProtection _owner;
        /// <summary>
        /// Seeded with the millisecond part of the current time, a value from 0 to 999. It draws
        /// the 16-bit group id that tags every probe and telemetry record of one discovery.
        /// </summary>
        private readonly Random _probeIdGenerator = new Random(DateTime.UtcNow.Millisecond);
        private readonly ITelemetryLogging _tlogger;
        /// <summary>
        /// Fallback seconds for the settled and retry probe intervals when the constructor is given
        /// 0.
        /// </summary>
        public const ushort DefaultProxyRetryInterval = 2;
        public const ushort DefaultProxyOkInterval = 30;
        /// <summary>
        /// _startlock serializes Start and Stop. _lock guards _isStopped and _stats for callers on
        /// other threads. _monitorCompleteNotifier is the monitor that
        /// WaitForMonitorSystemToComplete waits on and that the end of each pass, Stop and dispose
        /// pulse.
        /// </summary>
        private readonly object _startlock = new object();
        private readonly object _lock = new object();
        private readonly object _monitorCompleteNotifier = new object();
        public event DnsProtectionStateChanged ProtectionStateChangedEvent;
        public event DnsProtectedUserChanged ProtectedUserChangedEvent;
        public event DnsProtectionStatsChanged DnsProtectionStatsChangedEvent;

        /// <summary>
        /// Policy committed by the last stats update; ScheduledUpdateProxyState compares its
        /// allowlist with the pending policy's to decide whether to reload _allowlistLines.
        /// </summary>
        private SyncResponseData _currentPolicy;
        /// <summary>
        /// The state reported to listeners. Resets, proxy restarts, the shutdown paths and
        /// ScheduledUpdateStateMetrics change it, and it lags _targetState until a pass completes.
        /// </summary>
        private DnsRunState _currentState;
        private uint _encryptedProbeFailureCount; // out of MaxProbeFailures
        /// <summary>
        /// Set by ScheduledVerifyNextState after repeated interference with A or AAAA lookups
        /// through the proxy. Either flag puts adapters on default DNS and makes the reported state
        /// FailOpen until a clean check or a reset clears it.
        /// </summary>
        private bool _failedARecordCheck;
        private bool _failedAAAARecordCheck;
        private ForceOpenReason _forceOpen;
        /// <summary>
        /// Disable verdicts worked out during discovery: a customer probe name answered, the VPN's
        /// trusted-network report is respected, or a full-tunnel VPN is up with disabling
        /// requested. Each keeps adapters on default DNS and maps to its own reported state.
        /// </summary>
        private bool _disabledOnCustomerTrustedNetwork;
        private bool _disabledOnCalranexTrustedNetwork;
        private bool _disabledOnAnyConnectFullTunnel;
        private bool _isStopped;
        /// <summary>
        /// Time of the last conclusive interference check; MinValue, as after a reset, makes the
        /// next check due at once.
        /// </summary>
        private DateTime _lastAAndAAAARecordCheckTime = DateTime.MinValue;
        /// <summary>
        /// Customer-network probes run at most once per _customerNetworkCheckIntervalMilli, 300000
        /// ms or five minutes. Setting the timestamp back to MinValue makes the next discovery
        /// probe again.
        /// </summary>
        private DateTime _lastCustomerNetworkCheck = DateTime.MinValue;
        private uint _customerNetworkCheckIntervalMilli = 300000;
        private const uint ARecordCheckIntervalSeconds = 600; // 10 minutes
        private DateTime _lastARecordCheck = DateTime.MinValue;
        /// <summary>
        /// Time the last full discovery finished. Together with _probeIntervalSec it decides when
        /// the adapter cache refresh, and with it a new discovery, is due.
        /// </summary>
        private DateTime _lastProbeTimestamp;
        private DnsProtectionStats _stats;
        /// <summary>
        /// Result of the last system resolver check, kept across passes so the warning is logged
        /// once per outage. It is set false on a failed check and back to true when a LAN address
        /// is first recorded or on reset; while false, adapters use default DNS.
        /// </summary>
        private bool _systemResolversAreResponding = true;
        /// <summary>
        /// Built from the VPN report: resolvers the proxy must use, resolvers it must leave out,
        /// and extra allowlist names. All three are passed on every time proxy parameters are
        /// built.
        /// </summary>
        private readonly List<string> _requiredResolvers = new List<string>();
        private readonly List<string> _excludedResolvers = new List<string>();
        private readonly List<string> _additionalAllowlistEntries = new List<string>();
        /// <summary>
        /// Abort signal shared across threads. Adapter changes, new policy, changed VPN reports and
        /// Stop set it; AdapterChangeOccurred and unchanged VPN reports also clear it, and each
        /// pass clears it at its start. Long probes check it after each step and report interrupted
        /// so the pass stops and is retried.
        /// </summary>
        private bool _networkChanged;
        /// <summary>
        /// Newest policy, written by Start and by ScheduledApplyPolicy on the work thread, and read
        /// throughout a pass. It becomes _currentPolicy when ScheduledUpdateStateMetrics publishes.
        /// </summary>
        private volatile SyncResponseData _pendingPolicy;
        private NicInfo[] _previousNics; // used to detect actual changes; this is distinct from changes we make ourselves.
        /// <summary>
        /// Last ignored-adapter snapshot, compared with the next report to spot adapters joining or
        /// leaving the ignored set.
        /// </summary>
        private NicInfo[] _previousIgnored;
        /// <summary>
        /// Seconds that must pass after the last discovery before the next one is due. Settled
        /// results set ProxyOkInterval; retries set ProxyRetryInterval or 2. It starts at 0, so the
        /// first pass is due at once.
        /// </summary>
        private ushort _probeIntervalSec;
        private uint _protectedProbeFailureCount; // out of MaxProbeFailures
        /// <summary>
        /// Set for the duration of Stop so queued passes and probe loops quit early.
        /// </summary>
        private volatile bool _stopping;
        /// <summary>
        /// True while a pass runs past the policy check. MonitorTimerElapsed skips queueing while
        /// it is set, and the finally block of ScheduledMonitorSystem clears it on every exit.
        /// </summary>
        private volatile bool _systemMonitorInProgress;

        /// <summary>
        /// _targetState is the state the machine is steering toward; _initialState is Encrypted
        /// unless the force-transparent flag selects Protected, and each reset returns _targetState
        /// to it.
        /// </summary>
        private DnsRunState _targetState;
        private readonly DnsRunState _initialState;

        /// <summary>
        /// Seconds between discoveries after a settled result and after a retry-worthy one.
        /// </summary>
        public ushort ProxyRetryInterval { get; private set; }
        public ushort ProxyOkInterval { get; private set; }

        /// <summary>
        /// Guards _latestVpnState and _appliedVpnState, which the reporting thread writes and the
        /// work thread consumes.
        /// </summary>
        private object _vpnStateLock = new object();
        private string _previousAnyConnectVpnState = string.Empty;
        /// <summary>
        /// Set when discovery found no active adapters or no responding resolvers, so the warning
        /// logs once per outage and the fail-open message in ScheduledCalculateNextState stays
        /// quiet.
        /// </summary>
        private bool _lastProbeAbortedDueToNoActiveAdapters;
        private readonly INicManager _nicManager;
        private readonly IDnsProbe _dnsProbe;
        /// <summary>
        /// _onCalranexTnd holds the VPN report's trusted-network verdict; _forceRespectCalranexTnd
        /// makes that verdict count even without the policy option.
        /// </summary>
        private bool _onCalranexTnd = false;
        private bool _forceRespectCalranexTnd = false;

        /// <summary>
        /// Full-tunnel status from the latest VPN report, and the report's option to disable
        /// protection while a full tunnel is up.
        /// </summary>
        private bool _anyConnectFullTunnelVpnIsActive = false;
        private bool _forceDisableOnACFullTunnel;

        /// <summary>
        /// Makes the first completed discovery ask the owner for a policy sync.
        /// </summary>
        private bool _initialSyncAfterProbeComplete = false;
        /// <summary>
        /// Identity from the previous pass; any difference forces discovery and a policy sync.
        /// </summary>
        private string _prevUserGuid = string.Empty;
        private string _prevUserUPN = string.Empty;
        private string _username = string.Empty;
        private string _lanIp = string.Empty;
        private string cachedIdentity = string.Empty;
        private readonly INetworkChecker _networkChecker;
        /// <summary>
        /// Cached upstream resolver and how it was found. While _dnsResolver is set, resolver
        /// selection skips probing; a reset clears it.
        /// </summary>
        private string _dnsResolver = null;
        private DNSResolverDetails _dnsResolverDetails = DNSResolverDetails.Unknown;
        /// <summary>
        /// Candidate preferred in each search; starts as the first primary candidate and follows
        /// the last successful choice.
        /// </summary>
        private string _preferredAldedexResolver;
        /// <summary>
        /// Consecutive passes in which every search stage missed without interruption; the third
        /// miss pins an address.
        /// </summary>
        private int _aldedexResolverProbeFailureCount = 0;
        private readonly IDnsTimeoutManager _dnsTimeoutManager;
        /// <summary>
        /// Remembers a reset that could not run, so the next pass retries it even if that pass did
        /// not ask for one.
        /// </summary>
        private bool _pendingStateMachineReset = false;
        private readonly OrgInfoData _orgInfo;
        private readonly ConfigData _config;
        /// <summary>
        /// Last DNS64 result, reported in stats.
        /// </summary>
        private volatile bool _dns64Detected;
        /// <summary>
        /// Consecutive interference checks that failed; more than 3 turn into the failed flags.
        /// </summary>
        private int _sequentialInterferenceDetections;
        /// <summary>
        /// False when the stack is down or a required dual stack is missing;
        /// ScheduledCalculateNextState then targets FailOpen.
        /// </summary>
        private bool _networkStackIsAvailable;
        private bool _dualStackAvailable;
        /// <summary>
        /// Set once a proxy probe proved the expected resolver or a customer network was found;
        /// until then the stats may suppress warnings if the organization asks for it.
        /// </summary>
        private bool _publicUmbrellaResolversWereSeen = false;

        /// <summary>
        /// Filled by the resolver check each pass; resolver selection runs only when this family
        /// has working resolvers.
        /// </summary>
        private bool _has6 = false;
        private bool _hasWorkingV4Resolvers = false;
        private bool _hasWorkingV6Resolvers = false;

        /// <summary>
        /// Sets every field to a stopped baseline, starts the work thread and creates the 5-second
        /// timer, which Start starts. _currentState begins as Reserved while _targetState is
        /// Encrypted. A zero interval argument takes the default, so probeSuccessInterval 0 gives
        /// ProxyOkInterval 30 and probeRetryInterval 0 gives ProxyRetryInterval 2.
        /// </summary>
        public DnsProtectionStateMachine(
            ILogging logger,
            ITelemetryLogging tlogger,
            INicManager nicManager,
            IDnsTimeoutManager dnsTimeoutManager,
            IDnsProbe dnsProbe,
            INetworkChecker networkChecker,
            OrgInfoData orgInfo,
            ConfigData config,
            string localHostIPAddress,
            AddressFamily af,
            IDnsProtection owner,
            IDnsCryptProxy proxyToManage,
            string name,
            ushort probeSuccessInterval,
            ushort probeRetryInterval)
        {
            // Every log line from this instance is prefixed with the given name, which also names
            // the work thread.
            _logger = new LogWrapper(logger, name + ": ");

            _networkChecker = networkChecker;
            _tlogger = tlogger;
            _orgInfo = orgInfo;
            _config = config;

            _workThread = new WorkThread(_logger, name + " work thread");

            _localhostIpAddress = localHostIPAddress;
            _addressFamily = af;

            _owner = owner;
            _systemMonitorInProgress = false;
            _stopping = false;

            _nicManager = nicManager;
            _dnsProbe = dnsProbe;

            _initialSyncAfterProbeComplete = false;
            _prevUserGuid = string.Empty;
            _prevUserUPN = string.Empty;
            _username = string.Empty;

            _proxy = proxyToManage;

            _dnsResolver = null;
            _dnsResolverDetails = DNSResolverDetails.Unknown;
            _aldedexResolverProbeFailureCount = 0;
            _dnsTimeoutManager = dnsTimeoutManager;
            _pendingStateMachineReset = false;
            _lanIp = string.Empty;

            _networkStackIsAvailable = true;
            _dualStackAvailable = false;
            // Reads index 0, so the proxy must offer at least one primary candidate when this is
            // constructed.
            _preferredAldedexResolver = _proxy.AldedexResolverPrimaryCandidates[0];
            _dns64Detected = false;

            _previousNics = null;
            _previousIgnored = null;

            _onCalranexTnd = false;
            _forceRespectCalranexTnd = false;

            _initialState = DnsRunState.Encrypted;
            // The flag makes Protected the state each reset returns to.
            if (Flags.GetFlags(_logger).ForceTransparentIsSet)
                _initialState = DnsRunState.Protected;

            _currentState = DnsRunState.Reserved;
            _targetState = DnsRunState.Encrypted;
            _logger.LogDebug("Initial state of _targetState set tp {0} and _currentState to {1}", _targetState,
                _targetState);
            _lastProbeTimestamp = DateTime.MinValue;

            _anyConnectFullTunnelVpnIsActive = false;
            _forceDisableOnACFullTunnel = false;

            _publicUmbrellaResolversWereSeen = false;
            _workThread.Start();

            // Each elapsed tick queues a pass unless one is running; Start and Stop switch the
            // timer on and off.
            _monitorTimer = new ManagedTimer {AutoReset = true, Interval = 5000};
            _monitorTimer.Elapsed += (sender, arguments) => { MonitorTimerElapsed(sender, arguments); };

            // Placeholder stats until the first pass publishes real ones: all identity fields are
            // empty, resolvers count as available, and enabled and the network stack read false.
            _stats = new DnsProtectionStats(_currentState, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                true, false, false, false, false, false, _orgInfo.SuppressWarningsUntilUmbrellaIsAvailable);

            ProxyOkInterval = probeSuccessInterval == 0 ? DefaultProxyOkInterval : probeSuccessInterval;
            ProxyRetryInterval = probeRetryInterval == 0 ? DefaultProxyRetryInterval : probeRetryInterval;

            LogTelemetry(new InitialStateAppliedTelemetry(DnsRunState.Reserved).ToString());
            // Constructed stopped, so the early-return check in Start lets the first call through.
            IsStopped = true;
        }

        /// <summary>
        /// Snapshot published by ScheduledUpdateStateMetrics; the lock pairs with the write there,
        /// where the field is replaced by a new object each time.
        /// </summary>
        public DnsProtectionStats Stats
        {
            get
            {
                lock (_lock)
                {
                    return _stats;
                }
            }
        }

        public bool IsStopped
        {
            get
            {
                lock (_lock)
                {
                    return _isStopped;
                }
            }
            private set
            {
                lock (_lock)
                {
                    _isStopped = value;
                }
            }
        }

        /// <summary>
        /// Field-by-field comparison of two VPN configurations. `how` names the first difference
        /// found, and both null counts as equal. Arrays are compared in order, so a reordered list
        /// counts as a change.
        /// </summary>
        private bool areSame(AnyConnectVpnConfig v1, AnyConnectVpnConfig v2, out string how)
        {
            how = string.Empty;

            if (v1 == null && v2 == null)
            {
                return true;
            }

            if (v1 == null || v2 == null)
            {
                how = "either latest or pending config is null";
                return false;
            }

            if (v1.calranexTnd != v2.calranexTnd)
            {
                how = "Calranex trusted network values differ";
                return false;
            }

            if (v1.forceDisableOnFullTunnel != v2.forceDisableOnFullTunnel)
            {
                how = "force disable on full tunnel values differ";
                return false;
            }

            if (v1.forceRespectCTnd != v2.forceRespectCTnd)
            {
                how = "force respect Calranex trusted network values differ";
                return false;
            }

            if (v1.details.State != v2.details.State)
            {
                how = "vpn state values differ";
                return false;
            }

            if (v1.details.VpnType != v2.details.VpnType)
            {
                how = "vpn type values differ";
                return false;
            }

            if (v1.details.TunnelAllDns != v2.details.TunnelAllDns)
            {
                how = "tunnel all dns values differ";
                return false;
            }

            if (v1.details.SplitDns != v2.details.SplitDns)
            {
                how = "split dns values differ";
                return false;
            }

            if (v1.details.Dns != null && v2.details.Dns != null)
            {
                if (v1.details.Dns.Length != v2.details.Dns.Length)
                {
                    how = "number of required dns servers differ";
                    return false;
                }

                for (int i = 0; i < v1.details.Dns.Length; i++)
                {
                    if (v1.details.Dns[i] != v2.details.Dns[i])
                    {
                        how = "required dns addresses differ";
                        return false;
                    }
                }
            }
            else if (v1.details.Dns != null || v2.details.Dns != null)
            {
                how = "dns lists differ";
                return false;
            }

            if (v1.details.SplitDnsDomains != null && v2.details.SplitDnsDomains != null)
            {
                if (v1.details.SplitDnsDomains.Length != v2.details.SplitDnsDomains.Length)
                {
                    how = "number of split dns domains differ";
                    return false;
                }

                for (int i = 0; i < v1.details.SplitDnsDomains.Length; i++)
                {
                    if (v1.details.SplitDnsDomains[i] != v2.details.SplitDnsDomains[i])
                    {
                        how = "split dns domain list values differ";
                        return false;
                    }
                }
            }
            else if (v1.details.SplitDnsDomains != null || v2.details.SplitDnsDomains != null)
            {
                how = "split dns domain lists differ";
                return false;
            }

            if (v1.details.SplitIncludeNetworks != null && v2.details.SplitIncludeNetworks != null)
            {
                if (v1.details.SplitIncludeNetworks.Length != v2.details.SplitIncludeNetworks.Length)
                {
                    how = "number of split include networks differ";
                    return false;
                }

                for (int i = 0; i < v1.details.SplitIncludeNetworks.Length; i++)
                {
                    if (v1.details.SplitIncludeNetworks[i] != v2.details.SplitIncludeNetworks[i])
                    {
                        how = "split include network list values differ";
                        return false;
                    }
                }
            }
            else if (v1.details.SplitIncludeNetworks != null || v2.details.SplitIncludeNetworks != null)
            {
                how = "split include network lists differ";
                return false;
            }

            return true;
        }

        /// <summary>
        /// _latestVpnState is the newest unconsumed report; _appliedVpnState is the last one the
        /// work thread took, and new reports are compared against it.
        /// </summary>
        private AnyConnectVpnConfig _latestVpnState;
        private AnyConnectVpnConfig _appliedVpnState;

        /// <summary>
        /// Called off the work thread. It stores the newest configuration under the lock, and the
        /// work thread takes it later, so only the latest call between monitor runs is applied.
        /// </summary>
        public void ApplyAnyConnectVpnStateDetails(AnyConnectVpnState details, string calranexTnd, bool forceRespectTnd, bool forceDisableOnFullTunnel)
        {
            AnyConnectVpnConfig currentVpnState = null;
            AnyConnectVpnConfig newState = null;

            lock (_vpnStateLock)
            {
                _latestVpnState = new AnyConnectVpnConfig
                {
                    details = details,
                    calranexTnd = calranexTnd,
                    forceRespectCTnd = forceRespectTnd,
                    forceDisableOnFullTunnel = forceDisableOnFullTunnel
                };

                newState = _latestVpnState;
                currentVpnState = _appliedVpnState;
            }

            // The pass is queued with nicsChanged false and no reset request; whether a reset is
            // needed is decided when that pass consumes the report.
            _workThread.ScheduleTask(() => ScheduledMonitorSystem(false, false, null, false), "monitor system");

            string difference;
            if (!areSame(currentVpnState, newState, out difference))
            {
                _logger.LogDebug("AnyConnect configuration changed: {0}", difference);
            }

            // Comparing against the last applied state rather than the last reported one sets the
            // change flag; in-flight probes watch that flag and abort.
            _networkChanged = !areSame(currentVpnState, newState , out difference);
        }

        /// <summary>
        /// Converts one CIDR string into reverse-lookup allowlist names. An unparsable address or
        /// prefix, or a family other than IPv4 or IPv6, yields an empty list. With no "/", the
        /// prefix is treated as a single host.
        /// </summary>
        private static List<string> ToReverseDnsNotation(ILogging logger, string cidr)
        {
            List<string> notation = new List<string>();
            string[] cidrParts = cidr.Split(new[]{'/'});
            if (cidrParts.Length == 0)
            {
                return notation;
            }

            IPAddress addr;
            if (!IPAddress.TryParse(cidrParts[0], out addr))
            {
                return notation;
            }

            if (addr.AddressFamily != AddressFamily.InterNetwork
                && addr.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return notation;
            }

            int prefixLength = 32; // ipv6 will use 128
            if (addr.AddressFamily == AddressFamily.InterNetworkV6)
            {
                prefixLength = 128;
            }

            // An explicit prefix replaces the family default; an unparsable one yields no names. A
            // prefix larger than the family width is not rejected here, and the normalizers treat
            // it as a single host.
            if (cidrParts.Length > 1 && !int.TryParse(cidrParts[1], out prefixLength))
            {
                return notation;
            }

            if (addr.AddressFamily == AddressFamily.InterNetwork)
            {
                notation = ToReverseIPv4DnsNotation(addr, prefixLength);
            }
            else
            {
                notation = ToReverseIPv6DnsNotation(addr, prefixLength);
            }

            return notation;
        }

        /// <summary>
        /// Widens a non-nibble IPv6 prefix into the list of nibble-aligned networks that together
        /// cover it. A prefix of 0 or above 128 is treated as a single host, /128.
        /// </summary>
        public static List<KeyValuePair<string, int>> NormalizeIPv6Cidr(IPAddress address, int prefixLength)
        {
            List<KeyValuePair<string, int>> preferred = new List<KeyValuePair<string, int>>();

            // -----------------------------------------------------
            // normalize prefixLength to reference 128-bit address
            // -----------------------------------------------------
            if (prefixLength == 0 || prefixLength > 128)
                prefixLength = 128;

            // normalized IP6 network hosts can be just xxxx:0:0:0:0:0:0:0/16
            if (prefixLength % 4 == 0)
            {
                // An aligned prefix passes through unmasked. Example: 2001:db8::/32 returns that
                // single entry with prefix 32.
                preferred.Add(new KeyValuePair<string, int>(address.ToString(), prefixLength));
                return preferred;
            }

            // --------------------------------------------------------------
            // create preferred mask of prefixLength bits => normalized cidr
            // --------------------------------------------------------------

            byte[] ip6NetAddr = address.GetAddressBytes();
            // Whole bytes fully inside the prefix; the byte at this index is the one the prefix
            // boundary cuts through. Example: /50 gives 6, so byte 6 keeps its top 2 bits.
            int prefixBytes = prefixLength/8 /* integer division intentional */;
            // Keeps the top (prefixLength % 8) bits of the boundary byte. Example: /50 gives 0xff
            // << 6, which is 0xC0 once cast to byte.
            byte partialByteMask = (byte)(0xff << (8 - (prefixLength % 8)));
            byte[] network = new byte[ip6NetAddr.Length];

            // copy address into container
            for (uint iter = 0; iter < ip6NetAddr.Length; ++iter)
            {
                network[iter] = ip6NetAddr[iter];
            }

            // Create partial byte, first byte in network (if prefix length is not a byte boundary)
            network[prefixBytes] &= partialByteMask;

            // Bytes after the boundary byte are cleared, so the first block starts at the network
            // address.
            for (int i = prefixBytes + 1; i < network.Length; i++)
                network[i] = 0;

            // calculate metrics needed to construct new operands
            int nibblePrefixLength;
            int preferredPrefixLength = prefixLength;
            // The empty loop leaves nibblePrefixLength at the next multiple of 4 above prefixLength, the
            // nearest nibble boundary that reverse ip6.arpa names can express. Example: /50 stops
            // at 52.
            for (nibblePrefixLength = 4; nibblePrefixLength < prefixLength; nibblePrefixLength += 4)
            {
            }

            // shorthand notation will have some segments that are all zero.  Determine how many zeros and which bytes
            // will need incrementing as the network iterates upwards.
            int byteBoundary = (nibblePrefixLength - 1) % 8;
            // Same value as prefixBytes: the index of the byte that is stepped to move from one
            // block to the next.
            int netBlockOffset = prefixLength / 8;
            // Value of the lowest bit inside the widened nibble prefix, within the stepped byte.
            // Example: /50 widens to /52, byteBoundary is 3, and the step is 1 << 4 = 16.
            int opIncrementValue = 1 << (8 - (byteBoundary + 1));
            // The number of nibble-aligned blocks needed to cover the original prefix. Example:
            // /50 widened to /52 needs 1 << 2 = 4 blocks.
            int totalBlocks = 1 << (nibblePrefixLength - preferredPrefixLength);

            // Example: 2001:db8:0:4000::/50 yields 2001:db8:0:4000::, 2001:db8:0:5000::,
            // 2001:db8:0:6000:: and 2001:db8:0:7000::, each at /52, which together cover byte 6
            // values 0x40 to 0x7F.
            for (int i = 0; i < totalBlocks; i++)
            {
                StringBuilder ipStr = new StringBuilder();
                for (int j = 0; j < network.Length; j++)
                {
                    // Writes four hex digits per group with no compression, so IPAddress.TryParse
                    // sees a full 8-group address.
                    if ((j > 0) && (j%2 == 0))
                        ipStr.Append(':');
                    int highNibble = ((network[j] >> 4) & 15);
                    int lowNibble = (network[j] & 15);
                    ipStr.Append(highNibble.ToString("X")).Append(lowNibble.ToString("X"));
                }

                // Steps to the next block only after the current one is rendered. A carry out of
                // this byte is dropped, so blocks never spill into the byte above.
                network[netBlockOffset] += (byte)opIncrementValue;

                IPAddress iprange;
                // Parsing the written-out text and formatting it again gives the compressed form,
                // with "::", that the reverse-name builder splits on.
                if (IPAddress.TryParse(ipStr.ToString(), out iprange))
                {
                    // Each block is reported at the widened nibble prefix, not at the caller's
                    // prefix.
                    preferred.Add(new KeyValuePair<string, int>(iprange.ToString(), nibblePrefixLength));
                }
            }

            return preferred;
        }

        public static List<KeyValuePair<string, int>> NormalizeIPv4Cidr(IPAddress ipaddr, int prefixLength)
        {
            List<KeyValuePair<string, int>> preferred = new List<KeyValuePair<string, int>>();

            // A prefix of 0 is treated as /32 rather than the whole address space, so "/0" yields
            // one host entry.
            if (prefixLength == 0 || prefixLength > 32)
            {
                prefixLength = 32;
            }

            // An octet-aligned prefix is returned unmasked, so host bits in the input stay in the
            // output.
            if (prefixLength == 32 || prefixLength == 24 || prefixLength == 16 || prefixLength == 8)
            {
                preferred.Add(new KeyValuePair<string, int>(ipaddr.ToString(), prefixLength));
                return preferred;
            }

            UInt32 netAddr = 0;
            foreach (byte b in ipaddr.GetAddressBytes())
            {
                netAddr <<= 8;
                netAddr |= b;
            }

            UInt32 mask = UInt32.MaxValue;
            // With prefixLength now between 1 and 31, the shift count is never 32, so the mask is
            // always well defined.
            mask <<= (32 - prefixLength);
            netAddr &= mask;

            int desiredBitLen = prefixLength;
            int nearestBitLen = 0; // The closest match within /8 /16 /24 /32 address representations in left to right order.
            // Rounds up to the next octet boundary. Example: /30 becomes /32, /20 becomes /24 and
            // /12 becomes /16.
            if (prefixLength > 24)
            {
                nearestBitLen = 32;
            }
            else if (prefixLength > 16)
            {
                nearestBitLen = 24;
            }
            else if (prefixLength > 8)
            {
                nearestBitLen = 16;
            }
            else
            {
                nearestBitLen = 8;
            }

            // The address distance between consecutive covering blocks. Example: nearestBitLen 24
            // gives 256.
            uint modifier = (1u << (32 - nearestBitLen)); // used to increment netaddr to get desired network coverage.
            // Example: /20 rounds up to /24 and needs 1 << 4 = 16 blocks.
            int totalBlocksNeeded = (1 << (nearestBitLen - desiredBitLen));

            for (uint i = 0; i < totalBlocksNeeded; i++)
            {
                UInt32 blockAddress = netAddr + (modifier * i);

                // Unpacks the octets in network order for the dotted text.
                uint quad = blockAddress & 0xff;
                uint tri = (blockAddress >> 8) & 0xff;
                uint duo = (blockAddress >> 16) & 0xff;
                uint uno = (blockAddress >> 24) & 0xff;

                string addr = uno.ToString(CultureInfo.InvariantCulture) + '.' + duo.ToString(CultureInfo.InvariantCulture) + '.' + tri.ToString(CultureInfo.InvariantCulture) + '.' + quad.ToString(CultureInfo.InvariantCulture);
                preferred.Add(new KeyValuePair<string, int>(addr, nearestBitLen));
            }

            return preferred;
        }

        public static List<string> ToReverseIPv4DnsNotation(IPAddress addr_in, int prefixLength)
        {
            List<KeyValuePair<string, int>> normalized = NormalizeIPv4Cidr(addr_in, prefixLength);

            List<string> arpaNames = new List<string>();

            foreach (var networkAndPrefixLength in normalized)
            {
                string[] parts = networkAndPrefixLength.Key.Split('.');
                int prefix = networkAndPrefixLength.Value;

                List<string> partsList = new List<string>(parts);
                partsList.Reverse();

                int indexToStart = 0;

                // Skips the reversed host octets that the prefix leaves free, so only the network
                // octets remain in the name.
                if (prefix == 32)
                {
                    indexToStart = 0;
                }
                else if (prefix == 24)
                {
                    indexToStart = 1;
                }
                else if (prefix == 16)
                {
                    indexToStart = 2;
                }
                else if (prefix == 8)
                {
                    indexToStart = 3;
                }
                else
                {
                    continue;
                }

                StringBuilder builder = new StringBuilder();
                if (prefix < 32)
                {
                    builder.Append("*.");
                }

                bool firstPart = true;
                for (int i = indexToStart; i < partsList.Count; ++i)
                {
                    if (!firstPart)
                        builder.Append('.');

                    builder.Append(partsList[i]);

                    firstPart = false;
                }

                builder.Append(".in-addr.arpa");

                arpaNames.Add(builder.ToString());
            }

            return arpaNames;
        }

        /// <summary>
        /// Builds ip6.arpa names by expanding each normalized address into 32 nibbles, dropping
        /// everything past the prefix, and appending a wildcard where nibbles were dropped.
        /// </summary>
        public static List<string> ToReverseIPv6DnsNotation(IPAddress addr, int prefixLength)
        {
            List<KeyValuePair<string, int>> v6Addr = NormalizeIPv6Cidr(addr, prefixLength);

            List<string> arpaNames = new List<string>();

            foreach (var networkAndPrefixLength in v6Addr)
            {
                int prefix = networkAndPrefixLength.Value;
                // Example: 2001:db8::/32 gives cnt 8; groups 2001 and db8 sit before the gap, 6
                // zero groups are injected, the first 8 nibbles 2,0,0,1,0,d,b,8 are kept, and the
                // name is "*.8.b.d.0.1.0.0.2.ip6.arpa".
                if (prefix % 4 == 0)
                {
                    // The count of fixed nibbles. A prefix of 0 cannot reach this point after
                    // normalization, but would map to all 32 nibbles.
                    int cnt = prefix/4;

                    if (cnt == 0)
                        cnt = 32;

                    string address = networkAndPrefixLength.Key;

                    List<string> groupsBeforeGap = new List<string>();
                    List<string> groupsAfterGap = new List<string>();

                    int localCount = 0;
                    bool doubleColonFound = false;

                    foreach (var group in address.Split(new char[] {':'}))
                    {
                        if (string.IsNullOrEmpty(group))
                        {
                            // An empty group comes from "::", and the groups after it go to the
                            // tail list so zero groups can be inserted between the two halves.
                            doubleColonFound = true;

                            continue;
                        }

                        localCount++;

                        // An embedded dotted IPv4 tail takes up two 16-bit groups.
                        if (group.Contains('.'))
                            localCount++;

                        if (doubleColonFound)
                        {
                            groupsAfterGap.Add(group);
                        }
                        else
                        {
                            groupsBeforeGap.Add(group);
                        }
                    }

                    // The number of zero groups that "::" compressed. A negative value means the
                    // text did not parse as expected, and the entry is skipped.
                    int zeroGroupsToInject = 8 - localCount;

                    if (zeroGroupsToInject >= 0)
                    {
                        List<string> combinedParts = new List<string>();
                        combinedParts.AddRange(groupsBeforeGap);

                        for (int i = 0; i < zeroGroupsToInject; i++)
                        {
                            combinedParts.Add("0");
                        }

                        combinedParts.AddRange(groupsAfterGap);

                        List<string> nibbles = new List<string>();

                        foreach (var group in combinedParts)
                        {
                            string[] parts = group.Split(new char[] {'.'});

                            if (parts.Length == 1)
                            {
                                // Groups that are not valid hex are dropped silently, which
                                // shortens the nibble list.
                                try
                                {
                                    uint hexVal = Convert.ToUInt32(group, 16);

                                    nibbles.Add((((byte) ((hexVal >> 12) & 0xf)).ToString("x")));
                                    nibbles.Add((((byte) ((hexVal >> 8) & 0xf)).ToString("x")));
                                    nibbles.Add((((byte) ((hexVal >> 4) & 0xf)).ToString("x")));
                                    nibbles.Add((((byte) ((hexVal >> 0) & 0xf)).ToString("x")));
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else if (parts.Length == 4)
                            {
                                foreach (var part in parts)
                                {
                                    ushort ipv4Part;
                                    if (ushort.TryParse(part, out ipv4Part))
                                    {
                                        nibbles.Add((((byte) ((ipv4Part >> 4) & 0xf)).ToString("x")));
                                        nibbles.Add((((byte) ((ipv4Part >> 0) & 0xf)).ToString("x")));
                                    }
                                }
                            }
                        }

                        // The nibbles are still in forward order here, so the host part is trimmed
                        // before the list is reversed. Example: a /48 keeps 12 nibbles and then
                        // adds "*".
                        if (nibbles.Count > cnt)
                        {
                            nibbles.RemoveRange(cnt, nibbles.Count - cnt);
                            nibbles.Add("*");
                        }

                        // Reversal puts the least significant kept nibble first, as reverse names
                        // require, and moves the "*" to the front.
                        nibbles.Reverse();

                        nibbles.Add("ip6.arpa");

                        arpaNames.Add(string.Join(".", nibbles.ToArray()));
                    }
                }
            }

            return arpaNames;
        }

        /// <summary>
        /// Consumes the VPN configuration at most once and rebuilds the resolver and allowlist
        /// lists from scratch. It sets resetStateMachine and forceDiscovery when a change affects
        /// protection.
        /// </summary>
        private void ScheduledApplyAnyConnectVpnStateDetails(ref bool forceDiscovery, ref bool resetStateMachine)
        {
            // Get the latest VPN state
            AnyConnectVpnConfig details = null;
            lock (_vpnStateLock)
            {
                // Taking and clearing the report under the lock means a report arriving during
                // this pass stays pending for the next pass, instead of being lost or applied
                // twice.
                details = _latestVpnState;
                _latestVpnState = null;
                if (details != null)
                    _appliedVpnState = details;
            }

            if (details == null)
            {
                return;
            }

            // Save current settings
            bool curForceRespectCTnd = _forceRespectCalranexTnd;
            bool curOnCalranexTnd = _onCalranexTnd;

            bool curAnyConnectFullTunnelIsActive = _anyConnectFullTunnelVpnIsActive;
            bool curForceDisableOnACFullTunnel = _forceDisableOnACFullTunnel;

            // Set the new values
            _onCalranexTnd = (details.calranexTnd == "trusted");
            _forceRespectCalranexTnd = details.forceRespectCTnd;
            // A trusted-network verdict counts only when no VPN is connected, or when the VPN is
            // full tunnel.
            _onCalranexTnd &= details.details.State != "connected" || details.details.VpnType == "tunnel_all";

            // These lists feed the proxy's parameters. They are cleared before rebuilding so that
            // entries from a VPN that has since disconnected do not linger.
            _excludedResolvers.Clear();
            _requiredResolvers.Clear();
            _additionalAllowlistEntries.Clear();

            // Keep local available list of yet to-be-added entries
            List<string> localAllowlistEntries = new List<string>();
            List<string> localRequiredResolvers = new List<string>();
            List<string> localExcludedResolvers = new List<string>();

            StringBuilder vpnMessage = new StringBuilder("applying AnyConnect vpn state: ");
            vpnMessage.Append("vpn state: ").Append(details.details.State);
            vpnMessage.Append(", split dns: ").Append(details.details.SplitDns);
            vpnMessage.Append(", tunnel all dns: ").Append(details.details.TunnelAllDns);
            vpnMessage.Append(", split dns domains: [")
                .Append(string.Join(", ", (details.details.SplitDnsDomains ?? new string[0]).ToArray()))
                .Append(']');
            vpnMessage.Append(", split include networks: [")
                .Append(string.Join(", ", (details.details.SplitIncludeNetworks ?? new string[0]).ToArray()))
                .Append(']');

            _logger.LogDebug("AnyConnect vpn is {0}", details.details.State);
            bool ifChangedResetStateMachine = false;
            // Full-tunnel status is recomputed on each report, so any report other than a
            // connected full tunnel clears it.
            _anyConnectFullTunnelVpnIsActive = false;

            _forceDisableOnACFullTunnel = details.forceDisableOnFullTunnel;

            if (details.details.State == "connected")
            {
                _anyConnectFullTunnelVpnIsActive = details.details.VpnType == "tunnel_all";
                // A plain connect with no split settings still forces a reset on the transition
                // into "connected".
                ifChangedResetStateMachine = _previousAnyConnectVpnState != details.details.State;

                // Split DNS wins over the tunnel type: when it is on, the VPN resolvers are
                // excluded and its domains and networks join the allowlist, and the split-tunnel
                // branch below is skipped.
                if (details.details.SplitDns)
                {
                    // Example: "corp.example" adds "corp.example" and "*.corp.example", while
                    // "*.corp.example" is added once as it stands.
                    foreach (string domain in details.details.SplitDnsDomains ?? new string[0])
                    {
                        // Collect allowlist entries
                        localAllowlistEntries.Add(domain);

                        // Add a wildcard domain if desired
                        if (!domain.StartsWith("*."))
                        {
                            localAllowlistEntries.Add("*." + domain);
                        }
                    }

                    foreach (string network in details.details.SplitIncludeNetworks ?? new string[0])
                    {
                        foreach (string domain in ToReverseDnsNotation(_logger, network))
                        {
                            localAllowlistEntries.Add(domain);
                        }
                    }

                    // With split DNS, the VPN's resolvers are excluded from the proxy so that
                    // split-domain queries go directly to them.
                    foreach (string resolver in details.details.Dns)
                    {
                        localExcludedResolvers.Add(resolver);
                    }

                    // Continue to exclude virtual resolvers from dnscrypt
                    _excludedResolvers.AddRange(localExcludedResolvers);

                    // Eventual state machine will apply new configration
                    _additionalAllowlistEntries.AddRange(localAllowlistEntries);

                    _logger.LogDebug("{0} will be configured to exclude resolvers [{1}], and use allowlist entries [{2}]", DnsCryptProxy.ProgramName, string.Join(", ", _excludedResolvers.ToArray()), string.Join(", ", _additionalAllowlistEntries.ToArray()) );

                    ifChangedResetStateMachine = true;
                }
                else if (details.details.VpnType == "split_include" || details.details.VpnType == "split_exclude")
                {
                    // Split tunnel without any DNS tunneling sends all queries through the VPN's
                    // resolvers, so the proxy is told to use them.
                    if (!details.details.TunnelAllDns && !details.details.SplitDns)
                    {
                        foreach (string resolver in details.details.Dns)
                        {
                            localRequiredResolvers.Add(resolver);
                        }
                    }

                    // Require red rover to use these virtual resolvers going forward
                    _requiredResolvers.AddRange(localRequiredResolvers);

                    _logger.LogDebug("{0} will be configured to use resolvers [{1}]", DnsCryptProxy.ProgramName, string.Join(", ", _requiredResolvers.ToArray()));

                    ifChangedResetStateMachine = true;
                }
            }
            else
            {
                // A reset happens only on the transition away from "connected", not on every
                // non-connected report.
                ifChangedResetStateMachine = _previousAnyConnectVpnState == "connected";
            }

            // Any flip in the trusted-network or full-tunnel inputs also forces a reset, because
            // those inputs decide whether protection is disabled at all.
            ifChangedResetStateMachine |= !(curForceRespectCTnd == _forceRespectCalranexTnd);
            ifChangedResetStateMachine |= !(curOnCalranexTnd == _onCalranexTnd);
            ifChangedResetStateMachine |= !(curForceDisableOnACFullTunnel == _forceDisableOnACFullTunnel);

            ifChangedResetStateMachine |= !(curAnyConnectFullTunnelIsActive == _anyConnectFullTunnelVpnIsActive);

            if (ifChangedResetStateMachine)
            {
                _logger.LogDebug("AnyConnect vpn state change will require a state machine reset");
                resetStateMachine = true;

                // Disable discovery so that we don't pick up the VPN endpoint as a trusted network
                forceDiscovery = true;
            }
        }

        /// <summary>
        /// Re-entrant through _startlock. A call while already running and not stopping is a no-op.
        /// It blocks while Pulse is in transition.
        /// </summary>
        public void Start(SyncResponseData initialPolicy)
        {
            lock (_startlock)
            {
                // An instance already running ignores the call and keeps its current policy; a
                // newer policy has to come through ApplyPolicy.
                if (!IsStopped && !_stopping)
                {
                    return;
                }

                _logger.LogInfo("start received; starting...");
                IsStopped = false;
                _stopping = false;
                // Polls once a second with no time limit, so Start blocks its caller for as long
                // as the transition lasts.
                while (_nicManager.PulseInTransition())
                {
                    _logger.LogDebug("Waiting for Pulse to settle down before starting up");
                    Thread.Sleep(1000);
                }

                // Adapters are returned to their original DNS before the baseline snapshot, so the
                // snapshot does not record the proxy's address.
                _nicManager.RestoreNicDefaults(_addressFamily);

                bool someNicsWereIgnored;
                // Baseline that AdapterChangeOccurred compares the first adapter report against.
                _previousNics = _nicManager.BuildActiveNicInfos(_addressFamily, out someNicsWereIgnored).ToArray();

                // Listeners hear Reserved and an empty user before the first pass runs.
                if (ProtectionStateChangedEvent != null)
                    ProtectionStateChangedEvent(_addressFamily, DnsRunState.Reserved);
                if (ProtectedUserChangedEvent != null)
                    ProtectedUserChangedEvent(_addressFamily, string.Empty);

                // The first monitor run passes nicsChanged=true, so a policy with quick protection
                // can take effect immediately on start.
                _pendingPolicy = initialPolicy;
                _workThread.ScheduleTask(() => ScheduledMonitorSystem(false, false, null, true), "monitor system");
                _monitorTimer.Start();
            }
        }

        /// <summary>
        /// Holds _startlock for the whole teardown, so Start cannot interleave. Restoring adapters
        /// happens before the proxy stops, so that DNS is not pointed at a dead local proxy.
        /// </summary>
        public void Stop()
        {
            lock (_startlock)
            {
                _logger.LogInfo("stop received; stopping...");
                // A second Stop, or one on an instance never started, returns here without
                // touching adapters or the proxy.
                if (_stopping || IsStopped)
                {
                    return;
                }

                _stopping = true;
                _monitorTimer.Stop();
                // Any probe loop still running sees this flag and abandons its work.
                _networkChanged = true;

                // Two empty high-priority tasks are queued to wake the work thread promptly.
                _workThread.ScheduleTask(() => { }, "no-op", true);
                _workThread.ScheduleTask(() => { }, "no-op", true);

                lock (_monitorCompleteNotifier)
                {
                    // Releases any WaitForMonitorSystemToComplete caller, which would otherwise
                    // wait for a pass that may not run.
                    Monitor.PulseAll(_monitorCompleteNotifier);
                }

                _logger.LogDebug("stopping redirection");
                while (_nicManager.PulseInTransition())
                {
                    _logger.LogDebug("Waiting for Pulse to settle down before stopping");
                    Thread.Sleep(1000);
                }

                // The state drops to Reserved only when the restore reports success; on failure
                // _currentState keeps its old value.
                if (_nicManager.RestoreNicDefaults(_addressFamily) && _currentState != DnsRunState.Reserved)
                {
                    _currentState = DnsRunState.Reserved;
                    if (ProtectionStateChangedEvent != null)
                        ProtectionStateChangedEvent(_addressFamily, _currentState);
                }

                // Set before the proxy stops, so any pass that still runs returns at its stopped
                // check.
                IsStopped = true;
                _stopping = false;

                _logger.LogDebug("stopping proxy");
                _proxy.Stop();
                _nicManager.SetDnsCryptProxyStopped(_addressFamily);
                _logger.LogInfo("stopped");
            }
        }

        // must not run on worker thread
        public void myDispose()
        {
            _logger.LogInfo("disposing...");
            Stop();
            _logger.LogDebug("stopping {0}", _workThread.Name);

            // ScheduledCleanUp is handed to the work thread's Stop, and Join waits for that thread
            // before adapters are restored again below.
            _workThread.Stop(ScheduledCleanUp);
            _workThread.Join();

            // Releases any caller that started waiting after the pulse in Stop.
            lock (_monitorCompleteNotifier)
            {
                Monitor.PulseAll(_monitorCompleteNotifier);
            }

            _logger.LogDebug("restoring nic dns settings to original values");
            while (_nicManager.PulseInTransition())
            {
                _logger.LogDebug("Waiting for Pulse to settle down before disposing");
                Thread.Sleep(1000);
            }

            // Repeats the restore from clean-up on the calling thread; the state change is raised
            // only if the restore succeeded and the state was not already Reserved.
            if (_nicManager.RestoreNicDefaults(_addressFamily) && _currentState != DnsRunState.Reserved)
            {
                _currentState = DnsRunState.Reserved;
                if (ProtectionStateChangedEvent != null)
                    ProtectionStateChangedEvent(_addressFamily, _currentState);
            }

            _logger.LogDebug("stopping proxy");
            _proxy.Stop();
            _nicManager.SetDnsCryptProxyStopped(_addressFamily);

            _proxy.Dispose();
            _logger.LogDebug("dispose complete");
        }

        public void ApplyPolicy(SyncResponseData policy)
        {
            // The policy is stored by a queued task, so passes already queued see the old policy
            // and later ones the new.
            _workThread.ScheduleTask(() => ScheduledApplyPolicy(policy), "apply policy");
            // Set after queueing so that a probe running now aborts and the next pass sees the new
            // policy.
            _networkChanged = true;
        }

        private void ScheduledApplyPolicy(SyncResponseData policy)
        {
            // Only stores the policy; the next monitor pass, queued by the timer or another event,
            // reads it.
            _pendingPolicy = policy;
        }

        /// <summary>
        /// Reduces each adapter with addresses to its id plus comma-joined unicast and DNS
        /// addresses of this family. Adapters with no unicast address are left out entirely.
        /// </summary>
        private List<KeyValuePair<string, string[]>> ExtractInterestingNicInfo(NicInfo[] nics)
        {
            List<KeyValuePair<string, string[]>> parsedNics = new List<KeyValuePair<string, string[]>>();

            if (nics == null)
            {
                return parsedNics;
            }

            foreach (NicInfo nic in nics)
            {
                // The count covers all families, so an adapter with only other-family addresses is
                // kept with an empty first element.
                if (nic.unicastAddresses.Count == 0)
                {
                    continue;
                }

                List<string> unicastAddressesForComparison = new List<string>();
                List<string> dnsAddressesForComparison = new List<string>();

                foreach (string unicastAddr in nic.unicastAddresses)
                {
                    IPAddress addr;
                    if (IPAddress.TryParse(unicastAddr, out addr))
                    {
                        if (addr.AddressFamily == _addressFamily)
                        {
                            unicastAddressesForComparison.Add(unicastAddr);
                        }
                    }
                }

                foreach(string dnsAddress in nic.details.dns)
                {
                    IPAddress addr;
                    if (IPAddress.TryParse(dnsAddress, out addr))
                    {
                        if (addr.AddressFamily == _addressFamily)
                        {
                            dnsAddressesForComparison.Add(dnsAddress);
                        }
                    }
                }

                List<string> specificInfoToCompare = new List<string>() {String.Join(",", unicastAddressesForComparison.ToArray())};

                // The DNS element is added only when the adapter has any DNS entries, so going
                // from none to some changes the array length and is seen as a change.
                if (nic.details.dns.Count > 0)
                    specificInfoToCompare.Add(String.Join(",", dnsAddressesForComparison.ToArray()));

                parsedNics.Add(new KeyValuePair<string, string[]>(nic.details.id, specificInfoToCompare.ToArray()));
            }

            return parsedNics;
        }

        // must not run on worker thread
        internal void AdapterChangeOccurred(NicInfo[] nics, NicInfo[] ignoredNics)
        {
            // Cleared at entry, so a change signal raised before this call is dropped unless this
            // call finds a difference.
            _networkChanged = false;
            bool different = false;
            List<KeyValuePair<string, string[]>> prevIgnored = ExtractInterestingNicInfo(_previousIgnored);
            List<KeyValuePair<string, string[]>> curIgnored = ExtractInterestingNicInfo(ignoredNics);

            // Both lists keep the adapter manager's order, which the positional comparison below
            // relies on.
            List<KeyValuePair<string, string[]>> prev = ExtractInterestingNicInfo(_previousNics);
            List<KeyValuePair<string, string[]>> cur = ExtractInterestingNicInfo(nics);

            bool resetStateMachine = false;

            // A change in the number of ignored adapters, such as a VPN adapter appearing, resets
            // the state machine.
            if (curIgnored.Count != prevIgnored.Count)
            {
                _logger.LogDebug("the set of ignored nics has changed in size; vpn configuration or connection state may have changed");

                different = true;
                resetStateMachine = true;
            }
            else
            {
                bool difference = false;

                HashSet<string> ignoredIds = new HashSet<string>();

                foreach (var info in curIgnored)
                {
                    ignoredIds.Add(info.Key);
                }

                // Only removals from the ignored set are detected here. A same-size swap where an
                // id is replaced is caught because the old id disappears.
                foreach (var info in prevIgnored)
                {
                    if (!ignoredIds.Contains(info.Key))
                    {
                        difference = true;
                    }
                }

                if (difference)
                {
                    _logger.LogDebug("the set of ignored nics has changed; vpn configuration or connection state may have changed");

                    different = true;
                    resetStateMachine = true;
                }
            }

            HashSet<string> removedAdapters = new HashSet<string>();
            // A change in adapter count always resets the state machine.
            if (prev.Count < cur.Count)
            {
                _logger.LogDebug("network adapter list has grown");

                different = true;
                resetStateMachine = true;
            }
            else if (prev.Count > cur.Count)
            {
                _logger.LogDebug("network adapter list shrank");

                different = true;
                resetStateMachine = true;

                foreach (KeyValuePair<string, string[]> prevNic in prev)
                {
                    removedAdapters.Add(prevNic.Key);
                }
                foreach (KeyValuePair<string, string[]> nic in cur)
                {
                    removedAdapters.Remove(nic.Key);
                }
            }
            else
            {
                // Positional comparison, so a reorder is treated like a new set of adapters.
                for (int index = 0; index < prev.Count; index++)
                {
                    if (prev[index].Key != cur[index].Key)
                    {
                        different = true;
                        resetStateMachine = true;
                        _logger.LogDebug("network adapter list order has changed");
                        break;
                    }
                    else if (!prev[index].Value.SequenceEqual(cur[index].Value))
                    {
                        // Only a change in the first element, the unicast addresses, clears the
                        // verdicts and resets. A change in DNS servers alone still queues a pass,
                        // without reset.
                        bool ipAddressChanged = false;
                        if (prev[index].Value.Length > 0)
                        {
                            if (cur[index].Value.Length > 0)
                            {
                                if (prev[index].Value[0] != cur[index].Value[0])
                                {
                                    // consider this to be a network change; treat the user as on
                                    // an unknown network flippling forcing us to start in a state
                                    // where we do our initial probes again.  We need to do this
                                    // because there are some isolated environments where we only
                                    // see the network change without the adapter being removed or
                                    // added (like pulse or transition between network types).
                                    _disabledOnCustomerTrustedNetwork = false;
                                    _disabledOnCalranexTrustedNetwork = false;
                                    _disabledOnAnyConnectFullTunnel = false;
                                    _forceOpen = ForceOpenReason.NotForced;

                                    _logger.LogDebug("unicast address(es) changed: {0} => {1}", prev[index].Value[0], cur[index].Value[0]);
                                    resetStateMachine = true;
                                }
                            }
                        }

                        _logger.LogDebug("network adapter settings have changed");

                        different = true;
                        break;
                    }
                }
            }

            // The snapshot is saved even when nothing differs, so the next report is compared with
            // this one.
            _previousNics = nics;
            _previousIgnored = ignoredNics;

            if (different)
            {
                _networkChanged = true;
                // nicsChanged is true so this pass may use quick protection when the state is
                // Reserved or FailOpen.
                _workThread.ScheduleTask(() => ScheduledMonitorSystem(false, resetStateMachine, null, true), "monitor system");
                _logger.LogDebug("scheduling monitor system due to network change");

                if (resetStateMachine)
                {
                    _logger.LogInfo("state machine will reset due to IP address change or addition/removal of network adapter");
                }
            }
        }

        private void MonitorTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Skips queueing while a pass runs, so timer ticks do not pile up work.
            if (_systemMonitorInProgress)
            {
                return;
            }

            _workThread.ScheduleTask(() => ScheduledMonitorSystem(false, false, null, false), "monitor system");
        }

        /// <summary>
        /// Blocks until the next monitor pass finishes or Stop or dispose pulses. If no pulse
        /// arrives, the call waits forever.
        /// </summary>
        public void WaitForMonitorSystemToComplete()
        {
            // With the work thread gone no pass would pulse, so waiting is skipped.
            if (!_workThread.IsAlive)
            {
                _logger.LogInfo("attempting to wait for monitor system to complete, however, the work thread isn't running; returning without waiting.");
                return;
            }

            lock (_monitorCompleteNotifier)
            {
                Monitor.Wait(_monitorCompleteNotifier);
            }
        }

        /// <summary>
        /// Probes every candidate in parallel on its own thread for up to 5 seconds. With no
        /// preferred candidate, the first validated one wins; otherwise the preferred one wins.
        /// Another validated one is used only after the time runs out. Returns null if none
        /// validates or the wait is interrupted.
        /// </summary>
        private string ScheduledTestAldedexResolverCandidates(string preferredResolver, string[] candidateResolverAddresses, ushort targetPort, out bool interrupted)
        {
            interrupted = false;

            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledTestAldedexResolverCandidates must execute on the work thread");
                return null;
            }

            if (candidateResolverAddresses == null || candidateResolverAddresses.Length == 0)
                return null;

            int preferredIndex = -1;
            if (!string.IsNullOrEmpty(preferredResolver))
            {
                // Finds the preferred candidate's index; with duplicates the last match wins, and
                // -1 means none.
                for (int i = 0; i < candidateResolverAddresses.Length; i++)
                {
                    if (preferredResolver == candidateResolverAddresses[i])
                    {
                        preferredIndex = i;
                    }
                }
            }

            List<AldedexResolverSearchInfo> infos = new List<AldedexResolverSearchInfo>();
            List<Thread> threads = new List<Thread>();

            _logger.LogDebug("probing for PririRen resolvers at addresses {0}, port {1}", string.Join(", ", candidateResolverAddresses), targetPort);

            // A local captured by each probe delegate, so setting it here is seen by threads that
            // are still running after this method returns.
            bool abortLookup = false;

            foreach (string resolverAddress in candidateResolverAddresses)
            {
                infos.Add(new AldedexResolverSearchInfo(_logger, _dnsProbe, resolverAddress, targetPort));
                // Each thread receives its own info object as start argument, so results land per
                // candidate with no shared list updates.
                threads.Add(new Thread(
                    delegate(object arg)
                    {
                        AldedexResolverSearchInfo info = (AldedexResolverSearchInfo)arg;
                        info.isAldedexResolver = info.probe.IsPririRenResolver(info.logger, info.target, info.targetPort);

                        // Late threads keep running after the method returns; this flag keeps them
                        // from reporting into a finished search.
                        if (abortLookup) // if the lookup will is to be abort then log the result as trace and skip responding
                        {
                            return;
                        }

                        if (info.isAldedexResolver)
                        {
                            info.logger.LogTrace("<async> validated PririRen resolver candidate at [{0}]:{1}", info.target, info.targetPort);
                        }
                        else
                        {
                            info.logger.LogTrace("<async> rejected PririRen resolver candidate at [{0}]:{1}", info.target, info.targetPort);
                        }

                        info.responded = true;
                    }));

                threads[threads.Count - 1].Start(infos[infos.Count - 1]);
            }

            bool allAnswered = false;
            // Deadline measured from after all threads started. Example: with no preference and
            // candidates validating at 0.3 s and 2 s, the first is returned on the first poll
            // after it validates.
            DateTime abortProbingAt = DateTime.Now.AddSeconds(5);
            double timeLeft = 0;

            // Polls every 50 ms, so the answer latency is bounded by the slowest relevant probe or
            // the 5-second deadline.
            while (!allAnswered && 0 < (timeLeft = abortProbingAt.Subtract(DateTime.Now).TotalMilliseconds))
            {
                Thread.Sleep(50);

                if (_networkChanged)
                {
                    _logger.LogDebug("network change detected during search for PririRen resolver; aborting search");
                    interrupted = true;

                    // Interruption does not leave the loop; results already in may still be
                    // returned.
                    abortLookup = true;
                }

                allAnswered = true;
                for (int i = 0; i < infos.Count; i++)
                {
                    AldedexResolverSearchInfo info = infos[i];
                    if (!info.responded)
                    {
                        allAnswered = false;
                    }

                    // isAldedexResolver is read before responded, so a candidate can win on the
                    // poll where its thread has set the verdict but not yet marked itself done.
                    if (!info.isAldedexResolver)
                    {
                        continue;
                    }

                    if (-1 == preferredIndex)
                    {
                        _logger.LogDebug("PririRen resolver [{0}]:{1} responded", info.target, info.targetPort);
                        abortLookup = true;
                        return info.target;
                    }

                    if (i == preferredIndex)
                    {
                        _logger.LogDebug("PririRen resolver [{0}]:{1} responded", info.target, info.targetPort);
                        abortLookup = true;
                        return info.target;
                    }
                }
            }

            // Reached after the deadline, after all candidates answered, or after interruption.
            // When a preferred candidate was set but did not validate, any other validated one is
            // taken in list order. Example: preferred B fails and A validated, so A is returned.
            if (preferredIndex >= 0)
            {
                for (int i = 0; i < infos.Count; i++)
                {
                    AldedexResolverSearchInfo info = infos[i];
                    if (!info.responded || !info.isAldedexResolver)
                    {
                        continue;
                    }

                    _logger.LogDebug("PririRen resolver [{0}]:{1} responded", info.target, info.targetPort);
                    abortLookup = true;
                    return info.target;
                }
            }

            abortLookup = true;

            _logger.LogDebug("rejected all candidate resolvers for port {0}", targetPort);
            return null;
        }

        private static void ReportStateInfo(ILogging logger, string format, string arg0, string arg1)
        {
            if (Flags.GetFlags(logger).TraceStateChanges)
            {
                // StackFrame(1) names the caller of this helper in trace output. It is built only
                // when state tracing is on, since it is costly.
                StackFrame frame = new StackFrame(1, true);
                // The caller's placeholders come first, so a format using {0} and {1} gains {2} to
                // {4} for file, method and line.
                format += " {2}-{3}-{4}";

                logger.LogDebug(format, arg0, arg1, frame.GetFileName(), frame.GetMethod(), frame.GetFileLineNumber());
            }
        }


        private static void ReportStateInfo(ILogging logger, string format, string arg0)
        {
            if (Flags.GetFlags(logger).TraceStateChanges)
            {
                StackFrame frame = new StackFrame(1, true);
                format += " {1}-{2}-{3}";

                logger.LogDebug(format, arg0, frame.GetFileName(), frame.GetMethod(), frame.GetFileLineNumber());
            }
        }

        /// <summary>
        /// One pass of the protection cycle, run only on the work thread: decide whether the policy
        /// enables this family, check system resolvers, apply VPN state, reset if asked, select a
        /// resolver, update the proxy, probe, then set the next state and adapter DNS. Any early
        /// return asks for a quick retry. The finally block always releases waiters.
        /// </summary>
        public void ScheduledMonitorSystem(bool forceDiscovery, bool resetStateMachine, IEnumerable<string> downNics, bool nicsChanged)
        {
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledMonitorSystem must execute on the work thread");
                return;
            }

            // Passes queued before or during Stop return here without touching adapters or the
            // proxy.
            if (_stopping || IsStopped)
            {
                return;
            }

            // Vetted resolvers are allowed unless the flag or the pending policy turns them off.
            bool allowVettedResolvers = true;
            if (Flags.GetFlags(_logger).VettedProbesDisabled)
                allowVettedResolvers = false;

            if (_pendingPolicy != null && _pendingPolicy.VettedProbeDisable)
                allowVettedResolvers = false;

            // Cleared at the start, so only changes reported during this pass interrupt it;
            // earlier ones are handled by this pass itself.
            _networkChanged = false;

            bool policyIsEnabling = true;
            bool useQuickProtection = false;

            // We are in a state of protection unknown or we are failing open, in either case
            // ignore adapter churn because any adapter change that is relevant should cause us
            // to reset our state machine in either encrypted mode or failing open.  Either way
            // we will apply a set of dns settings, verify communication through the proxy and
            // continue forward in either encrypted or protected mode if dangling connects are
            // alive and expecting to go encrypted from day one.
            if (nicsChanged)
            {
                if (_currentState == DnsRunState.FailOpen || _currentState == DnsRunState.Reserved)
                {
                    // Quick protection applies only on passes triggered by start or an adapter
                    // change, and only while the state is Reserved or FailOpen; a flag or the
                    // policy can turn it on.
                    if (Flags.GetFlags(_logger).QuickProtection)
                        useQuickProtection = true;
                    // Assumes a pending policy exists whenever adapters changed; Start sets one
                    // before the first pass.
                    if (_pendingPolicy.QuickProtection)
                        useQuickProtection = true;
                }
            }

            // Both probe types go out unless one is forced: "A" switches TXT off, "TXT" switches A
            // off, and any other text is ignored.
            bool sendA = true;
            bool sendTxt = true;
            if (!ReferenceEquals(_pendingPolicy, null) && !String.IsNullOrEmpty(_pendingPolicy.ForceProbeType))
            {
                switch (_pendingPolicy.ForceProbeType.ToUpper())
                {
                    case "A":
                        sendTxt = false;
                        break;
                    case "TXT":
                        sendA = false;
                        break;
                    default:
                        break;
                }
            }

            // A flag setting overrides a policy-forced probe type.
            switch (Flags.GetFlags(_logger).ForceProbeType)
            {
                case Flags.probeTypesForForcedProbeFlag.A:
                    sendTxt = false;
                    break;
                case Flags.probeTypesForForcedProbeFlag.Txt:
                    sendA = false;
                    break;
                default:
                    // do nothing
                    break;
            }

            // Adjust probe time between wrt to override flags or policy
            int probeTimeBetweenMs = _pendingPolicy.VettedProbeTimeBetweenProbes;
            if (Flags.GetFlags(_logger).VettedProbeTimeBetweenProbesOverridden)
            {
                probeTimeBetweenMs = Flags.GetFlags(_logger).VettedProbeTimeBetweenProbes;
            }

            // For each family a disable flag beats an enable flag, which beats the policy setting.
            if (_addressFamily == AddressFamily.InterNetwork)
            {
                if (Flags.GetFlags(_logger).Disable4)
                {
                    policyIsEnabling = false;
                }
                else if (Flags.GetFlags(_logger).Enable4)
                {
                    policyIsEnabling = true;
                }
                else if (!ReferenceEquals(_pendingPolicy, null) && _pendingPolicy.EnabledDns4)
                {
                    policyIsEnabling = true;
                }
                else
                {
                    policyIsEnabling = false;
                }
            }

            if (_addressFamily == AddressFamily.InterNetworkV6)
            {
                if (Flags.GetFlags(_logger).Disable6)
                {
                    policyIsEnabling = false;
                }
                else if (Flags.GetFlags(_logger).Enable6)
                {
                    policyIsEnabling = true;
                }
                else if (_pendingPolicy.EnabledDns6)
                {
                    policyIsEnabling = true;
                }
                else
                {
                    policyIsEnabling = false;
                }
            }

            try
            {
                if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
                {
                    _logger.LogError("ScheduledMonitorSystem must execute on the work thread");
                    return;
                }

                // With the family disabled, adapters are restored and the proxy stopped;
                // _forceOpen records the reason so later steps treat the family as held open.
                if (!policyIsEnabling)
                {
                    // Logs once, since after this pass _forceOpen is no longer NotForced.
                    if (_forceOpen == ForceOpenReason.NotForced)
                        _logger.LogInfo("DNS protection is not enabled for {0}", AddressFamily.InterNetworkV6 == _addressFamily ? "IPv6" : "IPv4");

                    _forceOpen = ForceOpenReason.NotEnabledByPolicy;

                    if (_nicManager.PulseInTransition())
                    {
                        _logger.LogDebug("Pulse is in transition; delaying system monitor for a few seconds...");
                        // The pass gives up here, and 2 seconds keeps the next discovery close
                        // once a pass gets through.
                        _probeIntervalSec = 2;
                        _systemMonitorInProgress = false;
                        return;
                    }

                    // A failed restore is logged, and the pass still goes on to stop the proxy.
                    if (!_nicManager.RestoreNicDefaults(_addressFamily))
                    {
                        _logger.LogError("failed to restore nic defaults");
                    }

                    if (_proxy.IsRunning)
                    {
                        _logger.LogInfo("{0} should not be used for this network stack; shutting it down...", DnsCryptProxy.ProgramName);
                        _proxy.Stop();
                        _nicManager.SetDnsCryptProxyStopped(_addressFamily);
                    }

                    return;
                }

                // From here the timer stops queueing further passes until the finally block clears
                // the flag.
                _systemMonitorInProgress = true;
                IPAddress lanIpAddr = null;

                bool systemResolversAreResponding = false;
                // The resolver health check is skipped when the policy disabled this family.
                // Earlier code returns in that case, so in practice this always runs.
                if (_forceOpen != ForceOpenReason.NotEnabledByPolicy)
                {
                    _dualStackAvailable = false;

                    bool requireDualStack = false;

                    // One call fills many shared fields, including the static vetted-resolver
                    // results used later in the pass.
                    _networkChecker.SystemResolversAreResponding(out _networkStackIsAvailable, out _dualStackAvailable, out requireDualStack, out lanIpAddr, useQuickProtection, sendA, sendTxt, allowVettedResolvers, out vettedResolversValid, out vettedResolvers, out vettedResponsePackets, probeTimeBetweenMs, nicsChanged, _currentState, out systemResolversAreResponding, out _has6, out _hasWorkingV4Resolvers, out _hasWorkingV6Resolvers);

                    _logger.LogTrace("network check results: resolvers are {0} responding, the network stack is {1}active, our private LAN address is {2}",
                        systemResolversAreResponding ? string.Empty : "not ",
                        _networkStackIsAvailable ? string.Empty : "not ",
                        lanIpAddr == null ? "not available" : lanIpAddr.ToString());

                    // A dead stack and a missing required dual stack both leave
                    // _networkStackIsAvailable false, which ScheduledCalculateNextState turns into
                    // FailOpen.
                    if (!_networkStackIsAvailable)
                    {
                        _logger.LogTrace("network stack is not active; forcing fail open");
                    }
                    else if (requireDualStack && !_dualStackAvailable)
                    {
                        _logger.LogTrace("dual stack is required but not available; forcing fail open");
                        // Reusing the same flag makes a missing required dual stack fall open
                        // through the same path as a dead stack.
                        _networkStackIsAvailable = false;
                    }

                    if (!systemResolversAreResponding)
                    {
                        // Clearing the LAN address lets it be recorded again, and
                        // _systemResolversAreResponding set back to true, once resolvers respond.
                        _lanIp = string.Empty;

                        if (_systemResolversAreResponding)
                        {
                            _logger.LogDebug("Usable system resolvers are not available for this network stack; forcing fail open");
                        }
                        else
                        {
                            _logger.LogTrace("Usable system resolvers are still not available for this network stack");
                        }

                        _systemResolversAreResponding = false;
                    }
                    else if (String.IsNullOrEmpty(_lanIp) && !ReferenceEquals(lanIpAddr, null))
                    {
                        _lanIp = lanIpAddr.ToString();
                        _logger.LogTrace("local IP address for reporting purposes is {0}", _lanIp);
                        _systemResolversAreResponding = true;
                    }

                    // Set by the adapter callback while the check ran; its results may describe
                    // the old network.
                    if (_networkChanged)
                    {
                        _probeIntervalSec = ProxyRetryInterval;
                        _systemMonitorInProgress = false;
                        return;
                    }
                }

                // Adapters reported down get their own DNS restored one by one; a transition in
                // progress abandons the pass first.
                if (!ReferenceEquals(downNics, null))
                {
                    if (_nicManager.PulseInTransition())
                    {
                        _logger.LogDebug("Pulse is in transition; delaying system monitor for a few seconds...");
                        _probeIntervalSec = 2;
                        _systemMonitorInProgress = false;
                        return;
                    }

                    foreach (string downNic in downNics)
                    {
                        _logger.LogInfo("nic {0} went down; restoring its dns settings", downNic);
                        _nicManager.RestoreNicDefaults(downNic, true, _addressFamily);
                    }
                }

                if (resetStateMachine)
                {
                    // Zero resets the global DNS timeout before the reset runs.
                    _dnsTimeoutManager.SetGlobalDnsTimeout(0);
                }

                // VPN details are applied after the health check but before the reset decision,
                // because the report can ask for a reset in this same pass.
                ScheduledApplyAnyConnectVpnStateDetails(ref forceDiscovery, ref resetStateMachine);

                // Without a device id the pass stops here, after the VPN report was already
                // consumed and its lists rebuilt.
                if (String.IsNullOrEmpty(_config.DeviceId))
                {
                    _logger.LogDebug("registration incomplete; protection state evaluation is blocked");
                    _systemMonitorInProgress = false;
                    return;
                }

                if (IsStopped)
                {
                    _logger.LogDebug("state machine not yet started; recording system settings to be applied later");

                    _systemMonitorInProgress = false;
                    return;
                }

                bool resetAborted = false;

                // A requested reset, or one left pending by an earlier abort, runs before the
                // resolver search, so the search starts from a cleared cache.
                if (resetStateMachine || _pendingStateMachineReset)
                {
                    ScheduledResetStateMachine(out resetAborted);
                    // An aborted reset is remembered and retried on the next pass, even if that
                    // pass did not ask for it.
                    _pendingStateMachineReset = resetAborted;
                    if (resetAborted)
                    {
                        _probeIntervalSec = ProxyRetryInterval;
                        _systemMonitorInProgress = false;
                        return;
                    }
                }
                else if (forceDiscovery)
                {
                    // With no reset, forcing discovery only makes the customer-network probe due
                    // again.
                    _lastCustomerNetworkCheck = DateTime.MinValue;
                }

                string userADGuid = string.Empty;
                string userUPN = string.Empty;
                string userSAMName = string.Empty;
                // Identity is looked up only when the policy enables it or a flag forces it;
                // otherwise all three values stay empty.
                if (((_pendingPolicy != null) && _pendingPolicy.EnableIdentity) ||
                    Flags.GetFlags(_logger).ForceIdentityIsSet)
                {
                    if (Identity.GetADUserInfo(_logger, out userADGuid, out userUPN, out userSAMName, ref cachedIdentity))
                    {
                        _logger.LogTrace("Retrieved AD User params. Guid: {0}, UPN: {1}, SAMName: {2}", userADGuid,
                            userUPN, userSAMName);
                    }
                    else
                    {
                        _logger.LogTrace("Attempted to retrieve AD User params, but wasn't able to");
                    }
                }

                // A change of user forces rediscovery and a policy sync, because the proxy passes
                // identity with each query.
                if ((_prevUserGuid != userADGuid) || (_prevUserUPN != userUPN))
                    _logger.LogInfo("user identity changed to [{0}]", userSAMName ?? "<no user; using device identity only>");
                // Example: a user signing in changes the GUID from empty to a value, so this pass
                // runs discovery and, if it completes, ends with a policy sync.
                forceDiscovery = forceDiscovery || (_prevUserGuid != userADGuid) || (_prevUserUPN != userUPN);
                _prevUserGuid = userADGuid;
                _prevUserUPN = userUPN;
                _username = userSAMName ?? string.Empty;

                DnsProtectionStateMachine.DNSResolverDetails resolverDetails =
                    DnsProtectionStateMachine.DNSResolverDetails.Unknown;
                _logger.LogVerbose(
                    "Calling ScheduledSelectAldedexResolver quickProtection={0} useVettedResolvers={1} vettedResolversValid={2} _networkStackIsAvailable={3} _dualStackAvailable={4} _hasWorkingV4Resolvers = {5} _hasWorkingV6Resolvers = {6} addressFamily={7}",
                            useQuickProtection, allowVettedResolvers, vettedResolversValid, _networkStackIsAvailable, _dualStackAvailable,
                            _hasWorkingV4Resolvers, _hasWorkingV6Resolvers, _addressFamily);

                // Starting value, replaced by the search; it remains only on paths that return
                // right after.
                string targetResolver = _proxy.AldedexResolverPrimaryCandidates[0];
                bool fetchTargetResolver = false;

                // We don't get into this method if network stack isn't available, where we'll crash if we try to select a resolver...
                if (_addressFamily == AddressFamily.InterNetworkV6)
                {
                    if (_hasWorkingV6Resolvers)
                    {
                        fetchTargetResolver = true;
                    }
                }
                else
                {
                    if (_hasWorkingV4Resolvers)
                    {
                        fetchTargetResolver = true;
                    }
                }
                if (fetchTargetResolver)
                {
                    bool interrupted;
                    targetResolver = ScheduledSelectAldedexResolver(out resolverDetails, out interrupted);

                    if (interrupted)
                    {
                        _probeIntervalSec = ProxyRetryInterval;
                        _systemMonitorInProgress = false;
                        return;
                    }
                }
                else
                {
                    // Without working resolvers for this family, nothing further can be probed;
                    // retry soon.
                    _probeIntervalSec = ProxyRetryInterval;
                    _systemMonitorInProgress = false;
                    return;
                }

                // only do network-wide NIC refreshes at most once per configured interval as they can be resource intensive
                bool allowNicCacheRefresh = false;
                // Example: with _probeIntervalSec 30 and the last discovery 10 seconds ago nothing
                // is due; at 30 seconds or more the cache refresh runs. After a reset the
                // timestamp is MinValue, so it is always due.
                TimeSpan timeSinceLastProbe = DateTime.Now.Subtract(_lastProbeTimestamp);
                // The probe interval doubles as the rate limit for the costly adapter cache
                // refresh, and a due refresh also forces discovery below.
                if (timeSinceLastProbe.TotalSeconds >= _probeIntervalSec)
                {
                    allowNicCacheRefresh = true;

                    // A true result means the refresh saw a change; the checker cache is dropped
                    // and the pass ends so the next one measures afresh.
                    if (_nicManager.UpdateNicCache(AddressFamily.Unknown))
                    {
                        _logger.LogDebug("network was detected as changed during cache refresh; invalidating network checker cache and rescheduling system monitor");
                        _networkChecker.InvalidateCache();
                        _probeIntervalSec = ProxyRetryInterval;
                        _systemMonitorInProgress = false;
                        return;
                    }
                }

                bool proxyStateChanged;
                bool restartAborted;
                bool redirectionFailed;
                // The proxy is brought in line with the target before discovery, so the probes run
                // through the proxy in its current mode.
                ScheduledUpdateProxyState(targetResolver, resolverDetails, _config.DeviceId, _orgInfo.NoAutoSuffix == "1", _orgInfo.NoNXDOMAIN == "1",
                    userADGuid, userUPN, userSAMName, out proxyStateChanged, out restartAborted, out redirectionFailed, useQuickProtection, allowVettedResolvers,
                    vettedResolversValid, vettedResolvers, vettedResponsePackets);

                if (restartAborted || redirectionFailed)
                {
                    _probeIntervalSec = ProxyRetryInterval;
                    _systemMonitorInProgress = false;
                    return;
                }

                // Discovery and the state steps run only when the proxy restarted, a reset or
                // discovery was asked for, or the interval expired; otherwise the pass ends after
                // the proxy update.
                if (proxyStateChanged || forceDiscovery || resetStateMachine || allowNicCacheRefresh)
                {
                    bool discoveryInterrupted;
                    ScheduledDiscoverNetwork(systemResolversAreResponding, out discoveryInterrupted);
                    if (discoveryInterrupted)
                    {
                        _probeIntervalSec = ProxyRetryInterval;
                        _systemMonitorInProgress = false;
                        return;
                    }

                    // Order matters: the target is calculated, then checked for interference, then
                    // adapters are pointed at the result, and only then is the reported state
                    // updated.
                    ScheduledCalculateNextState();
                    bool nextStateProcessInterrupted;
                    bool requestImmediateDnsProbe;
                    ScheduledVerifyNextState(out nextStateProcessInterrupted, out requestImmediateDnsProbe);

                    if (nextStateProcessInterrupted)
                    {
                        _probeIntervalSec = ProxyRetryInterval;
                        _systemMonitorInProgress = false;
                        return;
                    }

                    // A pending interference recheck shortens the interval so the next pass probes
                    // again soon.
                    if (requestImmediateDnsProbe)
                    {
                        _probeIntervalSec = ProxyRetryInterval;
                    }

                    bool nicStateChangeAborted;
                    ScheduledUpdateNicState(out nicStateChangeAborted);
                    if (nicStateChangeAborted)
                    {
                        _probeIntervalSec = ProxyRetryInterval;
                        _systemMonitorInProgress = false;
                        return;
                    }

                    ScheduledUpdateStateMetrics(systemResolversAreResponding);
                    // Only a completed pass moves the timestamp, so an interrupted one leaves the
                    // next discovery due.
                    _lastProbeTimestamp = DateTime.Now;

                    if (forceDiscovery || !_initialSyncAfterProbeComplete)
                    {
                        _initialSyncAfterProbeComplete = true;
                        // Must stay last: the owner may tear down this instance.
                        _owner.ForcePolicySync(); // this may cause the state machine to be destroyed so don't add anything after this without being mindful of that fact
                    }
                }
            }
            finally
            {
                // Runs on every return path, including the early ones before the flag was set, so
                // timer ticks queue passes again and waiters are released.
                _systemMonitorInProgress = false;
                lock (_monitorCompleteNotifier)
                {
                    Monitor.PulseAll(_monitorCompleteNotifier);
                }
            }
        }

        /// <summary>
        /// Returns the cached resolver while it is set. Otherwise tries primary candidates on 443,
        /// then 53, then secondaries in the same order. Port 443 means encrypted and 53 means
        /// transparent.
        /// </summary>
        private string ScheduledSelectAldedexResolver(out DNSResolverDetails details, out bool interrupted)
        {
            details = DNSResolverDetails.Unknown;
            interrupted = false;

            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledSelectAldedexResolver must execute on the work thread");
                return _proxy.AldedexResolverPrimaryCandidates[0];
            }

            // A cached choice skips all probing until a reset clears _dnsResolver.
            string targetResolver = _dnsResolver;
            if (!string.IsNullOrEmpty(targetResolver))
            {
                details = _dnsResolverDetails;
                return targetResolver;
            }

            _logger.LogDebug("checking reachability of primary PririRen resolver candidates using port 443 (candidates are {0})",
            string.Join(", ", _proxy.AldedexResolverPrimaryCandidates));

            // Four stages, each run only if the previous one found nothing and was not
            // interrupted: primaries on 443, primaries on 53, secondaries on 443, secondaries on
            // 53. Each stage can take about 5 seconds.
            targetResolver = ScheduledTestAldedexResolverCandidates(
                _preferredAldedexResolver,
                _proxy.AldedexResolverPrimaryCandidates,
                443,
                out interrupted);
            if (!string.IsNullOrEmpty(targetResolver))
            {
                _logger.LogDebug("PririRen primary resolver {0} responded on port 443", targetResolver);
                details = DNSResolverDetails.PririRenResolverEncrypted;
            }

            if (!interrupted && string.IsNullOrEmpty(targetResolver))
            {
                _logger.LogDebug("checking reachability of primary PririRen resolver candidates using port 53 (candidates are {0})",
                string.Join(", ", _proxy.AldedexResolverPrimaryCandidates));

                targetResolver = ScheduledTestAldedexResolverCandidates(
                   _preferredAldedexResolver,
                   _proxy.AldedexResolverPrimaryCandidates,
                   53,
                   out interrupted);
                if (!string.IsNullOrEmpty(targetResolver))
                {
                    _logger.LogDebug("PririRen primary resolver {0} responded on port 53", targetResolver);
                    details = DNSResolverDetails.PririRenResolveTransparent;
                }
            }

            if (!interrupted && string.IsNullOrEmpty(targetResolver))
            {
                _logger.LogDebug("checking reachability of secondary PririRen resolver candidates using port 443 (candidates are {0})",
                string.Join(", ", _proxy.AldedexResolverSecondaryCandidates));

                targetResolver = ScheduledTestAldedexResolverCandidates(
                    _preferredAldedexResolver,
                    _proxy.AldedexResolverSecondaryCandidates,
                    443,
                    out interrupted);
                if (!string.IsNullOrEmpty(targetResolver))
                {
                    _logger.LogDebug("PririRen secondary resolver {0} responded on port 443", targetResolver);
                    details = DNSResolverDetails.PririRenResolverEncrypted;
                }
            }

            if (!interrupted && string.IsNullOrEmpty(targetResolver))
            {
                _logger.LogDebug("checking reachability of secondary PririRen resolver candidates using port 53 (candidates are {0})",
                string.Join(", ", _proxy.AldedexResolverSecondaryCandidates));

                targetResolver = ScheduledTestAldedexResolverCandidates(
                    _preferredAldedexResolver,
                    _proxy.AldedexResolverSecondaryCandidates,
                    53,
                    out interrupted);
                if (!string.IsNullOrEmpty(targetResolver))
                {
                    _logger.LogDebug("PririRen secondary resolver {0} responded on port 53", targetResolver);
                    details = DNSResolverDetails.PririRenResolveTransparent;
                }
            }

            // A hit is cached, becomes the preferred candidate for later searches, and clears the
            // miss count.
            if (!string.IsNullOrEmpty(targetResolver))
            {
                _logger.LogDebug("selected PririRen resolver {0} for use", targetResolver);
                _dnsResolver = targetResolver;
                _dnsResolverDetails = details;
                _preferredAldedexResolver = targetResolver;
                _aldedexResolverProbeFailureCount = 0;

                return targetResolver;
            }

            // Fallback is the first primary candidate. When nothing was found and the search was
            // interrupted, the details stay Unknown, and the caller abandons the pass on
            // interruption anyway.
            targetResolver = _proxy.AldedexResolverPrimaryCandidates[0];
            if (!interrupted)
            {
                _aldedexResolverProbeFailureCount++;
                // On the third consecutive full miss, the first primary address is pinned as
                // external until the next reset clears _dnsResolver. Earlier misses report it as
                // transparent for this pass only.
                if (_aldedexResolverProbeFailureCount == 3)
                {
                    _logger.LogDebug("PririRen resolvers are not reachable; we will use resolver address {0} until the network resets", targetResolver);
                    _dnsResolver = targetResolver;
                    _dnsResolverDetails = DNSResolverDetails.ExternalResolver;
                    _aldedexResolverProbeFailureCount = 0;
                }
                else
                {
                    _logger.LogDebug("Assuming PririRen resolver {0} for now", targetResolver);
                    details = DNSResolverDetails.PririRenResolveTransparent;
                }
            }

            return targetResolver;
        }

        /// <summary>
        /// Returns adapters to default DNS and clears every learned verdict, so the next pass
        /// starts from probing. If Pulse is busy or the restore fails, it aborts and leaves the
        /// state untouched.
        /// </summary>
        private void ScheduledResetStateMachine(out bool resetAborted)
        {
            resetAborted = false;
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledResetStateMachine must execute on the work thread");
                return;
            }

            // Saved so the state-change event and telemetry can compare before and after.
            DnsRunState prevState = _currentState;

            if (_nicManager.PulseInTransition())
            {
                _logger.LogDebug("Pulse is in transition; delaying system monitor for a few seconds...");
                resetAborted = true;
                return;
            }

            if (!_nicManager.RestoreNicDefaults(_addressFamily))
            {
                _logger.LogError("failed to restore nic defaults");
                resetAborted = true;
                return;
            }

            // The cached DNS suffix lists are dropped for every family, not just this one.
            _nicManager.InvalidatedDNSSuffixListCache(AddressFamily.Unknown);

            _logger.LogDebug("resetting state machine; changed state: [{0}] => [{1}]", _currentState, DnsRunState.Reserved);

            ReportStateInfo(_logger, "changing _targetState from {0} to _initiaState of {1}", _targetState.ToString(), _initialState.ToString());
            _targetState = _initialState;

            // Keeps the Calranex trusted-network state across a reset while the network is still
            // trusted and policy respects it, which avoids briefly turning protection on.
            if (!(prevState == DnsRunState.CalranexTrustedNetwork && _onCalranexTnd && _pendingPolicy != null && _pendingPolicy.RespectCalranexTnd))
            {
                _logger.LogDebug("resetting state machine; changed state: [{0}] => [{1}]", _currentState, DnsRunState.Reserved);
                _currentState = DnsRunState.Reserved;
            }

            // Clearing these timestamps and verdicts makes every time-gated check due at once and
            // the next pass probe from scratch.
            _lastDiscoveryResults = null;
            _lastProbeTimestamp = DateTime.MinValue;
            _lastCustomerNetworkCheck = DateTime.MinValue;
            _lastARecordCheck = DateTime.MinValue;

            _forceOpen = ForceOpenReason.NotForced;
            _disabledOnCustomerTrustedNetwork = false;
            _disabledOnCalranexTrustedNetwork = false;
            _disabledOnAnyConnectFullTunnel = false;

            _dns64Detected = false;

            // Dropping the cached resolver makes the next pass search for one again.
            _dnsResolver = null;
            // Null, not empty; the later IsNullOrEmpty check treats both the same.
            _lanIp = null;
            _failedARecordCheck = false;
            _failedAAAARecordCheck = false;
            _systemResolversAreResponding = true;
            _networkStackIsAvailable = true;

            _lastAAndAAAARecordCheckTime = DateTime.MinValue;

            _publicUmbrellaResolversWereSeen = false;

            // The checker's cached results are dropped too, so its next check measures the network
            // as it is now.
            _networkChecker.InvalidateCache();

            // The event fires only if the state changed; a kept trusted-network state raises
            // nothing.
            if (prevState != _currentState && ProtectionStateChangedEvent != null)
            {
                ProtectionStateChangedEvent(_addressFamily, _currentState);
            }

            _proxy.ClearLaunch();
            LogTelemetry(new StateAppliedTelemetry(_currentState, prevState, false, false, false, false, 0).ToString("state machine reset"));
        }

        /// <summary>
        /// Picks between adapter default DNS and localhost. If neither condition matches, the
        /// current choice is kept. Any disable or fail-open condition wins.
        /// </summary>
        private void ScheduledUpdateNicState(out bool stateChangeAborted)
        {
            stateChangeAborted = false;
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledUpdateNicState must execute on the work thread");
                return;
            }

            // Starts from the current choice; when neither branch below matches, that choice is
            // applied again.
            DnsRedirectionChoice nicState = _nicManager.GetCurrentRedirectionChoice(_addressFamily);

            // Any disable verdict, forced-open reason, failed check, or a target that does not use
            // the proxy sends adapters to their default DNS.
            if (_forceOpen != ForceOpenReason.NotForced ||
                _disabledOnCustomerTrustedNetwork ||
                _disabledOnCalranexTrustedNetwork ||
                _disabledOnAnyConnectFullTunnel ||
                _targetState == DnsRunState.FailOpen ||
                _targetState == DnsRunState.Reserved ||
                _targetState == DnsRunState.BehindNetwork ||
                _targetState == DnsRunState.BehindVA ||
                !_systemResolversAreResponding || _failedAAAARecordCheck || _failedARecordCheck)
            {
                if (_currentState != _targetState)
                {
                    _logger.LogDebug("state machine indicates that nics should use their default dns settings currentState='{0} and targetState={1}", _currentState, _targetState);
                }
                else
                {
                    _logger.LogTrace("state machine indicates that nics should continue to use their default dns settings");
                }

                nicState = DnsRedirectionChoice.UseDefault;
            }
            else if ((_lastDiscoveryResults.pririRenRespondedEncrypted && _proxy.State == ProxyState.Encrypted) ||
                     (_lastDiscoveryResults.pririRenRespondedProtected && _proxy.State == ProxyState.Transparent))
            {
                if (_currentState != _targetState)
                {
                    _logger.LogDebug("state machine indicates that nics should use localhost for dns");
                }
                else
                {
                    _logger.LogTrace("state machine indicates that nics should continue to use localhost for dns");
                }

                nicState = DnsRedirectionChoice.UseLocalhost;
            }

            // Reverting to defaults waits while Pulse is busy. Moving to localhost does not wait.
            if (nicState == DnsRedirectionChoice.UseDefault && _nicManager.PulseInTransition())
            {
                _logger.LogDebug("Pulse is currently in transition; we not reset the DNS redirection choice at this time.");
                stateChangeAborted = true;
                return;
            }

            bool revertingWasDetected = false;
            // Runs on every pass, even when the choice is unchanged, and reports through its out
            // flag whether adapter settings were found reverting.
            _nicManager.EnsureNicState(_addressFamily, nicState, out revertingWasDetected);
            // Settings that Windows or another agent keeps reverting cause fail open until a
            // network change resets _forceOpen; otherwise the two sides would keep overwriting
            // each other.
            if (revertingWasDetected && _forceOpen == ForceOpenReason.NotForced)
            {
                _logger.LogDebug("found a network interface whose dns settings are reverting; dns protection will be suspended until there is a network change");

                // tell the state machine to fail open until there is a network change
                _forceOpen = ForceOpenReason.DnsSettingsAreReverting;
                nicState = DnsRedirectionChoice.UseDefault;
                // Applied again with default DNS so adapters leave localhost in this same pass.
                _nicManager.EnsureNicState(_addressFamily, nicState, out revertingWasDetected);
            }
        }

        /// <summary>
        /// Builds proxy parameters for the target state and restarts the proxy when they differ
        /// from what is running. It always finishes by pushing the proxy details to the adapter
        /// manager. Adapters are restored before the restart, so DNS is never left pointing at a
        /// stopped proxy.
        /// </summary>
        private void ScheduledUpdateProxyState(string targetResolver, DNSResolverDetails targetResolverDetails, string deviceId, bool noAutoSuffix, bool noNXDOMAIN, string userADGuid, string userUPN,
            string userSAMName, out bool restartedProxy, out bool restartAborted, out bool redirectionFailed, bool quickProtection, bool useVettedResolvers,
            bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets)
        {
            restartedProxy = false;
            restartAborted = false;
            redirectionFailed = false;

            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledUpdateProxyState must execute on the work thread");
                return;
            }

            // Read again in case these have been reset since the caller's last check
            bool sendA = true;
            bool sendTxt = true;
            if (!String.IsNullOrEmpty(_pendingPolicy.ForceProbeType))
            {
                switch(_pendingPolicy.ForceProbeType.ToUpper())
                {
                    case "A":
                        sendTxt = false;
                        break;
                    case "TXT":
                        sendA = false;
                        break;
                    default:
                        break;
                }
            }

            switch (Flags.GetFlags(_logger).ForceProbeType)
            {
                case Flags.probeTypesForForcedProbeFlag.A:
                    sendTxt = false;
                    break;
                case Flags.probeTypesForForcedProbeFlag.Txt:
                    sendA = false;
                    break;
                default:
                    // do nothing
                    break;
            }

            // With no proxy, adapters are restored and the state drops to FailOpen; nothing else
            // happens.
            if (_proxy == null)
            {
                if (_nicManager.PulseInTransition())
                {
                    _logger.LogDebug("Pulse is in transition; delaying system monitor for a few seconds...");
                    restartAborted = true;
                    return;
                }

                if (_nicManager.RestoreNicDefaults(_addressFamily) && _currentState != DnsRunState.FailOpen)
                {
                    _logger.LogWarn("proxy is null; changed state: [{0}] => [{1}]", _currentState, DnsRunState.FailOpen);
                    _currentState = DnsRunState.FailOpen;
                    if (ProtectionStateChangedEvent != null)
                        ProtectionStateChangedEvent(_addressFamily, _currentState);
                }
                return;
            }

            // A first policy always loads the allowlist. After that, only a content change reloads
            // it; a null list on either side leaves the old lines in place.
            bool allowlistChanged = (_currentPolicy == null && _pendingPolicy != null);
            // Example: a new policy whose allowlist has the same lines in the same order leaves
            // allowlistChanged false, while reordered lines cause a reload.
            if (_currentPolicy != null && _pendingPolicy != null && _currentPolicy != _pendingPolicy && _pendingPolicy.Allowlist != null && _currentPolicy.Allowlist != null)
            {
                allowlistChanged = !_pendingPolicy.Allowlist.SequenceEqual(_currentPolicy.Allowlist);
            }

            if (allowlistChanged)
            {
                // Reloading replaces the lines entirely; a null allowlist in the pending policy
                // leaves the list empty.
                _allowlistLines.Clear();
                if (!ReferenceEquals(_pendingPolicy.Allowlist, null))
                {
                    _allowlistLines.AddRange(_pendingPolicy.Allowlist);
                    _allowlistLines.RemoveAll(string.IsNullOrEmpty);
                }
            }

            ReportStateInfo(_logger, "setting targetState to _targetState of {0}", _targetState.ToString());
            // targetState is a local working copy; only the Reserved branch below writes
            // _targetState back.
            DnsRunState targetState = _targetState;
            ProxyState proxyState = ProxyState.Unknown;

            if (targetState == DnsRunState.Reserved)
            {
                ReportStateInfo(_logger, "changing targetState from {0} to _initialState of {1}", _targetState.ToString(), _initialState.ToString());
                targetState = _initialState;
            }

            // Disable verdicts and a forced-open reason override the target in the same order
            // ScheduledCalculateNextState uses.
            if (_disabledOnCalranexTrustedNetwork)
            {
                ReportStateInfo(_logger, "changing targetState from {0} to _initialState of {1}", _targetState.ToString(), DnsRunState.CalranexTrustedNetwork.ToString());
                targetState = DnsRunState.CalranexTrustedNetwork;
            }
            else if (_disabledOnAnyConnectFullTunnel)
            {
                ReportStateInfo(_logger, "changing targetState from {0} to _initialState of {1}", _targetState.ToString(), DnsRunState.DisabledDueToACVpn.ToString());
                targetState = DnsRunState.DisabledDueToACVpn;
            }
            else if (_disabledOnCustomerTrustedNetwork)
            {
                ReportStateInfo(_logger, "changing targetState from {0} to _initialState of {1}", _targetState.ToString(), DnsRunState.TrustedCustomerNetwork.ToString());
                targetState = DnsRunState.TrustedCustomerNetwork;
            }
            else if(_forceOpen != ForceOpenReason.NotForced)
            {
                ReportStateInfo(_logger, "changing targetState from {0} to _initialState of {1}", _targetState.ToString(), DnsRunState.FailOpen.ToString());
                targetState = DnsRunState.FailOpen;
            }
            else if(_currentState == DnsRunState.Reserved)
            {
                // The mode taken after a reset follows the port on which a resolver answered: 443
                // goes encrypted, 53 goes transparent.
                if (targetResolverDetails == DNSResolverDetails.PririRenResolverEncrypted)
                {
                    _targetState = DnsRunState.Encrypted;
                    proxyState = ProxyState.Encrypted;
                }
                if (targetResolverDetails == DNSResolverDetails.PririRenResolveTransparent)
                {
                    _targetState = DnsRunState.Protected;
                    proxyState = ProxyState.Transparent;
                }
                targetState = _targetState;
            }

            // If proxy state is unknown, set it to encrypted as a fallback
            if (proxyState == ProxyState.Unknown)
                proxyState = ProxyState.Encrypted;

            // some state combinations are illegal, make sure that we don't get into an illegal state.
            ReportStateInfo(_logger, "setting proxyState to {0}", proxyState.ToString());
            // After this the proxy runs transparent exactly when the target is Protected, and
            // encrypted for every other target, including FailOpen and the disabled states.
            if (targetState == DnsRunState.Protected && proxyState != ProxyState.Transparent)
            {
                ReportStateInfo(_logger, "changing proxyState from {0} to {1}", proxyState.ToString(), ProxyState.Transparent.ToString());
                proxyState = ProxyState.Transparent;
            }

            // only strategy left is to shut down the proxy.
            if (_disabledOnCustomerTrustedNetwork && _currentState == DnsRunState.TrustedCustomerNetwork && targetState == DnsRunState.TrustedCustomerNetwork
            || _disabledOnAnyConnectFullTunnel && _currentState == DnsRunState.DisabledDueToACVpn && targetState == DnsRunState.DisabledDueToACVpn
            || _disabledOnCalranexTrustedNetwork && _currentState == DnsRunState.CalranexTrustedNetwork && targetState == DnsRunState.CalranexTrustedNetwork
            )
            {
                if (_proxy.IsRunning)
                {
                    _logger.LogInfo("run state is {0}; shutting down {1}...", _currentState, DnsCryptProxy.ProgramName);
                    _proxy.Stop();
                    _nicManager.SetDnsCryptProxyStopped(_addressFamily);
                }
                return;
            }

            // Rebuilt with the same precedence as the pass's enable check: disable flag, then
            // enable flag, then policy.
            bool proxyEnabled6 = true;
            if (Flags.GetFlags(_logger).Disable6)
            {
                proxyEnabled6 = false;
            }
            else if (Flags.GetFlags(_logger).Enable6)
            {
                proxyEnabled6 = true;
            }
            else if (_pendingPolicy.EnabledDns6)
            {
                proxyEnabled6 = true;
            }
            else
            {
                proxyEnabled6 = false;
            }

            bool proxyEnabled4 = true;
            if (Flags.GetFlags(_logger).Disable4)
            {
                proxyEnabled4 = false;
            }
            else if (Flags.GetFlags(_logger).Enable4)
            {
                proxyEnabled4 = true;
            }
            else if (_pendingPolicy.EnabledDns4)
            {
                proxyEnabled4 = true;
            }
            else
            {
                proxyEnabled4 = false;
            }

            // A disabled family has its proxy stopped and nothing else changed.
            if ((_addressFamily == AddressFamily.InterNetworkV6 && !proxyEnabled6) || (_addressFamily == AddressFamily.InterNetwork && !proxyEnabled4))
            {
                if (_proxy.IsRunning)
                {
                    _logger.LogInfo("{0} should not be enabled for this network stack; shutting it down...", DnsCryptProxy.ProgramName);
                    _proxy.Stop();
                    _nicManager.SetDnsCryptProxyStopped(_addressFamily);
                }

                return;
            }

            // Identity fields, including the LAN address, are cleared unless identity is forced or
            // enabled by policy and not disabled by a flag.
            if (Flags.GetFlags(_logger).DisableIdentityIsSet || (!Flags.GetFlags(_logger).ForceIdentityIsSet && ((_pendingPolicy == null) || !_pendingPolicy.EnableIdentity)))
            {
                userADGuid = string.Empty;
                userUPN = string.Empty;
                userSAMName = string.Empty;
                _username = string.Empty;

                _lanIp = string.Empty;
            }

            // A non-zero flag value replaces the policy's timeout; the result is handed to the
            // timeout manager before parameters are built.
            if (_pendingPolicy != null)
            {
                int dnsTimeoutOverride = 0;
                if (Flags.GetFlags(_logger).DnsTimeoutOverrideValue != 0)
                {
                    dnsTimeoutOverride = Flags.GetFlags(_logger).DnsTimeoutOverrideValue;
                }
                else
                {
                    dnsTimeoutOverride = _pendingPolicy.DnsTimeoutOverrideSeconds;
                }

                _dnsTimeoutManager.SpecifiedDnsTimeout = dnsTimeoutOverride;
            }

            // These parameters carry identity, LAN address, mode, allowlist and the VPN lists;
            // ShouldRestart is given them to decide whether the running proxy must be relaunched.
            DnsCryptProxy.ExecutionParameters parameters = DnsCryptProxy.BuildExecutionParameters(_logger,
                _nicManager, _dnsTimeoutManager, _addressFamily, targetResolver, deviceId, _orgInfo.OrganizationId, userADGuid, userUPN, userSAMName, _lanIp, proxyState, _allowlistLines,
                noAutoSuffix, noNXDOMAIN, (_pendingPolicy != null && _pendingPolicy.UseLegacyBindingOrder) || Flags.GetFlags(_logger).UseLegacyBindingOrder, _requiredResolvers, _excludedResolvers, _additionalAllowlistEntries, _proxy,
                quickProtection, useVettedResolvers, vettedResolversValid, vettedResolvers, vettedResponsePackets);

            // Keeps the running proxy's PID for the details call at the end, so a pass without a
            // restart reports the same process; 0 when no proxy runs.
            uint previousRedirectedPID = 0;
            if (_proxy.IsRunning)
            {
                previousRedirectedPID = (uint)_proxy.PID;
            }

            bool hasWorkingV4Resolvers = false;
            bool hasWorkingV6Resolvers = false;

            // Resolver availability is measured again here rather than taken from the pass's
            // earlier check.
            _networkChecker.GetResolversForActiveNics(out hasWorkingV4Resolvers, out hasWorkingV6Resolvers, quickProtection, sendA, sendTxt, useVettedResolvers, vettedResolversValid, vettedResolvers, vettedResponsePackets, true, _currentState);

            bool shouldStartRedirection = false;
            if (_addressFamily == AddressFamily.InterNetworkV6 && hasWorkingV6Resolvers)
            {
                shouldStartRedirection = true;
            }
            else if (_addressFamily == AddressFamily.InterNetwork && hasWorkingV4Resolvers)
            {
                shouldStartRedirection = true;
            }

            // An empty resolv.conf means the proxy would have no upstream, so redirection is not
            // started.
            if (shouldStartRedirection && parameters.resolvConfContent.Count == 0)
            {
                shouldStartRedirection = false;
            }

            if (!shouldStartRedirection)
            {
                _logger.LogVerbose("{0} will not be started - no network or no resolvers found for this network stack", DnsCryptProxy.ProgramName);
            }

            string restartMessage;
            // A restart first tells the adapter manager the proxy is stopping, waits for no
            // transition, and restores adapters; a failure at any of these steps aborts with the
            // old proxy still running.
            if (_proxy.ShouldRestart(parameters, out restartMessage))
            {
                if (shouldStartRedirection)
                {
                    _logger.LogDebug("{0} will restart; {1}", DnsCryptProxy.ProgramName, restartMessage);
                }

                // If the adapter manager cannot take the proxy out of use, the restart is
                // abandoned before anything else changes.
                if (_proxy.IsRunning && !_nicManager.SetDnsCryptProxyStopped(_addressFamily))
                {
                    restartAborted = true;
                    return;
                }

                if (_nicManager.PulseInTransition())
                {
                    _logger.LogDebug("Pulse is in transition; delaying system monitor for a few seconds...");
                    restartAborted = true;
                    return;
                }

                if (!_nicManager.RestoreNicDefaults(_addressFamily))
                {
                    restartAborted = true;
                    return;
                }

                // Drops to Reserved before the restart, so the state is not reported as protected
                // while the proxy is down. Disabled states are kept.
                if (shouldStartRedirection && _currentState != DnsRunState.Reserved && _currentState != DnsRunState.DisabledDueToACVpn && _currentState != DnsRunState.CalranexTrustedNetwork)
                {
                    _logger.LogDebug("restarting {0}; changed state: [{1}] => [{2}]", DnsCryptProxy.ProgramName, _currentState, DnsRunState.Reserved);
                    _currentState = DnsRunState.Reserved;
                    if (ProtectionStateChangedEvent != null)
                        ProtectionStateChangedEvent(_addressFamily, _currentState);
                }

                if (_proxy.IsRunning)
                {
                    _proxy.Stop();

                    _nicManager.SetDnsCryptProxyStopped(_addressFamily);
                    // Saving adapter defaults after a stop lets a crash be recovered to the
                    // original settings.
                    NicDefaultsStore store = _nicManager.GetNicDefaultsStore();
                    if (store != null)
                    {
                        _logger.LogDebug("Recreating PersistedNicDefaults.json");
                        store.UpdateNicDefaultsOnDisk(_logger);
                    }
                }

                restartedProxy = false;

                if (shouldStartRedirection)
                {
                    HashSet<string> backupResolvers;
                    List<INetworkInterface> backupResolverInterfaces;
                    // Regenerated after the adapters were restored, so the content lists the real
                    // upstream resolvers, not localhost.
                    parameters.resolvConfContent = DnsCryptProxy.GenerateResolvConfContent(_logger, _nicManager, _addressFamily, _requiredResolvers, _excludedResolvers, out backupResolvers, out backupResolverInterfaces, quickProtection, useVettedResolvers,
                                            vettedResolversValid, vettedResolvers, vettedResponsePackets);

                    // A failed launch sets _targetState to FailOpen for the rest of the pass.
                    restartedProxy = _proxy.Start(parameters);
                    if (!restartedProxy)
                    {
                        ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.FailOpen.ToString());
                        _targetState = DnsRunState.FailOpen;

                        if (shouldStartRedirection)
                        {
                            _logger.LogDebug("failed to launch {0}", DnsCryptProxy.ProgramName);
                        }
                        else
                        {
                            _logger.LogTrace("failed to restart {0}", DnsCryptProxy.ProgramName);
                        }
                    }
                    else
                    {
                        _logger.LogTrace("{0} launched", DnsCryptProxy.ProgramName);

                        // The new PID replaces the old one for the details call below.
                        previousRedirectedPID = (uint)_proxy.PID;

                        if (proxyState == ProxyState.Encrypted) // dnscrypt takes a while to get its act together...
                        {
                            // Gives encrypted mode time to come up before probing.
                            Thread.Sleep(1000);
                        }
                    }
                }
            }

            // Runs on every pass, including without a restart, and keeps the previous PID if
            // nothing was started.
            redirectionFailed = !_nicManager.SetDnsCryptProxyDetails(_addressFamily, previousRedirectedPID, parameters);
            if (redirectionFailed)
            {
                _logger.LogDebug("redirection failed after updating proxy settings");
            }
        }

        /// <summary>
        /// One discovery's verdicts. gotEncryptedResponse and gotProtectedResponse mean any answer
        /// came back through the proxy, while the pririRenResponded fields mean the answer proved
        /// the expected resolver. behindVa and onTrustedNetwork mark local verdicts that lead to
        /// states without the proxy, and originId and bundleId end up in the published stats.
        /// </summary>
        public class NetworkDiscoveryResults
        {
            public bool behindVa;
            public bool gotEncryptedResponse;
            public bool gotLocalResponse;
            public bool gotProtectedResponse;
            public bool onTrustedNetwork;
            public bool pririRenRespondedEncrypted;
            public bool pririRenRespondedProtected;
            public int probeGroupId;
            public string bundleId = string.Empty;
            public string originId = string.Empty;
            public string effectiveOrgId;
        }

        /// <summary>
        /// The result is stored and reported to the owner only when discovery was not interrupted,
        /// so an interrupted pass keeps the previous verdicts.
        /// </summary>
        private void ScheduledDiscoverNetwork(bool systemResolversAreResponding, out bool interrupted)
        {
            NetworkDiscoveryResults discoveryResults;
            ScheduledDiscoverNetworkHelper(systemResolversAreResponding, out interrupted, out discoveryResults);

            if (!interrupted)
            {
                _lastDiscoveryResults = discoveryResults;
                _owner.notifyNetworkDiscoveryResults(_addressFamily, _lastDiscoveryResults);
            }
        }

        /// <summary>
        /// Probes for a trusted network, an appliance, and Umbrella through the proxy. Fields that
        /// stay false mean the probe did not succeed. Any exception marks the result interrupted
        /// and null.
        /// </summary>
        private void ScheduledDiscoverNetworkHelper(bool systemResolversAreResponding, out bool interrupted, out NetworkDiscoveryResults discoveryResults)
        {
            interrupted = false;

            // Gives a number from 0 to 65535.
            int currentProbeGroupId = _probeIdGenerator.Next(65536); // 16 bits total
            // Results start with this device's origin id and the new group id; paths that return
            // early hand these back with every verdict false.
            discoveryResults = new NetworkDiscoveryResults {originId = _config.OriginId, probeGroupId = currentProbeGroupId};

            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledDiscoverNetworkHelper must execute on the work thread");
                return;
            }

            // The forced probe type follows the same rules as in the pass: policy first, then a
            // flag that overrides it.
            Flags.probeTypesForForcedProbeFlag forcedProbeIsSet = Flags.probeTypesForForcedProbeFlag.Unknown;

            if (!string.IsNullOrEmpty(_pendingPolicy.ForceProbeType))
            {
                switch (_pendingPolicy.ForceProbeType.ToUpper())
                {
                    case "A":
                        forcedProbeIsSet = Flags.probeTypesForForcedProbeFlag.A;
                        break;
                    case "TXT":
                        forcedProbeIsSet = Flags.probeTypesForForcedProbeFlag.Txt;
                        break;
                    default:
                        break;
                }
            }

            switch (Flags.GetFlags(_logger).ForceProbeType)
            {
                case Flags.probeTypesForForcedProbeFlag.A:
                    forcedProbeIsSet = Flags.probeTypesForForcedProbeFlag.A;
                    break;
                case Flags.probeTypesForForcedProbeFlag.Txt:
                    forcedProbeIsSet = Flags.probeTypesForForcedProbeFlag.Txt;
                    break;
                default:
                    break;
            }

            bool quickProtectionIndicated = false;

            // We are in a state of protection unknown or we are failing open, in either case
            // ignore adapter churn because any adapter change that is relevant should cause us
            // to reset our state machine in either encrypted or failing open.  Either way
            // we will apply a set of dns settings, verify communication through the proxy and
            // continue forward in either encrypted or protected mode if dangling connects are
            // alive and expecting to go encrypted from day one.
            if (_currentState == DnsRunState.FailOpen || _currentState == DnsRunState.Reserved)
            {
                if (Flags.GetFlags(_logger).QuickProtection)
                    quickProtectionIndicated = true;
                if (_pendingPolicy.QuickProtection)
                    quickProtectionIndicated = true;
            }
            
            // Example: with a full tunnel up and the policy's DisableOnACVpn true, protection is
            // disabled; with no full tunnel, neither option matters.
            bool shouldDisableOnACFullTunnel = _anyConnectFullTunnelVpnIsActive && (_forceDisableOnACFullTunnel || _pendingPolicy != null && _pendingPolicy.DisableOnACVpn);

            // True when the full-tunnel verdict flips; used only for logging.
            bool fullTunnelVerdictChanged = shouldDisableOnACFullTunnel != _disabledOnAnyConnectFullTunnel;
            if (fullTunnelVerdictChanged)
            {
                _logger.LogDebug("AnyConnect full tunnel VPN status changed from {0} to {1}", _disabledOnAnyConnectFullTunnel, shouldDisableOnACFullTunnel);
            }

            // The trusted-network report counts only when the force option or the policy's respect
            // option is on.
            bool shouldRespectCTnd = _onCalranexTnd && (_forceRespectCalranexTnd || _pendingPolicy != null && _pendingPolicy.RespectCalranexTnd);

            bool calranexTndVerdictChanged = (_disabledOnCalranexTrustedNetwork != shouldRespectCTnd);
            if (calranexTndVerdictChanged)
            {
                _logger.LogDebug("Network Calranex Trusted Network status changed from {0} to {1}", _disabledOnCalranexTrustedNetwork, shouldRespectCTnd);
            }

            _disabledOnAnyConnectFullTunnel = shouldDisableOnACFullTunnel;
            _disabledOnCalranexTrustedNetwork = shouldRespectCTnd;

            if (_disabledOnAnyConnectFullTunnel || _disabledOnCalranexTrustedNetwork)
            {
                if (calranexTndVerdictChanged)
                {
                    _logger.LogDebug("This network is trusted by Calranex; DNS protection will be disabled");
                }

                if (fullTunnelVerdictChanged)
                {
                    _logger.LogDebug("AnyConnect full tunnel came up; DNS protection will be disabled");
                }

                // A disable from a trusted network or full tunnel stops discovery. The returned
                // result has no responses, so the next state comes from the disable flags.
                return;
            }

            // Here a null policy leaves protection enabled, and the enable flag only stops the
            // policy from turning it off.
            bool enableIPv6Protection = true;
            if (Flags.GetFlags(_logger).Disable6)
            {
                enableIPv6Protection = false;
            }
            else if (!Flags.GetFlags(_logger).Enable6 && (_pendingPolicy != null && !_pendingPolicy.EnabledDns6))
            {
                enableIPv6Protection = false;
            }

            bool enableIPv4Protection = true;
            if (Flags.GetFlags(_logger).Disable4)
            {
                enableIPv4Protection = false;
            }
            else if (!Flags.GetFlags(_logger).Enable4 && (_pendingPolicy != null && !_pendingPolicy.EnabledDns4))
            {
                enableIPv4Protection = false;
            }

            if ((_addressFamily == AddressFamily.InterNetworkV6 && !enableIPv6Protection) ||
                (_addressFamily == AddressFamily.InterNetwork && !enableIPv4Protection))
            {
                _logger.LogTrace("DNS protection for {0} is not enabled; network discovery will not occur", _addressFamily);
                return;
            }

            try
            {
                List<string> unusedAdapters;
                List<string> activeNicIds = _nicManager.GetActiveNicIds(_addressFamily, out unusedAdapters);

                _logger.LogTrace("active nics {0} and systemResolersAreResponding {1}", activeNicIds.Count, systemResolversAreResponding ? "TRUE" : "FALSE");
                // With no adapters or no working resolvers, both failure counters are saturated,
                // so the next state decides fail open without waiting for probes.
                if (activeNicIds.Count == 0 || !systemResolversAreResponding)
                {
                    _logger.LogTrace("dns protection should not be active for this network stack; there are no active network adapters", _addressFamily);
                    if (!_lastProbeAbortedDueToNoActiveAdapters)
                    {
                        _logger.LogWarn("no active adapters; aborting network discovery");
                    }
                    else
                    {
                        _logger.LogTrace("no active adapters; aborting network discovery");
                    }

                    _lastProbeAbortedDueToNoActiveAdapters = true;
                    ReportStateInfo(_logger, "Forcing _encryptedProbeFailureCount and _protectedProbeFailureCount to max activeNicIds.Count = {0} and systemResolversAreResponding={1} ", activeNicIds.Count.ToString(), systemResolversAreResponding.ToString());

                    _encryptedProbeFailureCount = MaxProbeFailures;
                    _protectedProbeFailureCount = MaxProbeFailures;
                    if (_currentState != DnsRunState.FailOpen)
                    {
                        _logger.LogDebug("protection for dns queries sent using this network stack will be suspended to lack of active network adapters");
                    }

                    return;
                }

                _lastProbeAbortedDueToNoActiveAdapters = false;

                List<string> activeDnsServers = new List<String>();
                // DNS servers from all active adapters are pooled, dns and dnsReg entries alike,
                // with the proxy's localhost address removed; duplicates across adapters stay.
                foreach (var nicId in activeNicIds)
                {
                    NicDetails nicDetails = _nicManager.GetNicDefaults(_addressFamily, nicId);

                    if (nicDetails == null)
                    {
                        continue;
                    }

                    activeDnsServers.AddRange(nicDetails.dns);
                    activeDnsServers.AddRange(nicDetails.dnsReg);

                    // Remove any localhost address entries.
                    activeDnsServers.RemoveAll(x => _proxy.Localhost == x);

                    if (Flags.GetFlags(_logger).IncludeAnyCastSiteLocalResolvers == Flags.IncludeAnyCastSiteResolverEnum.IgnoreAnyCast)
                    {
                        activeDnsServers.RemoveAll(x => NicUtils.IsSiteLocalAnyCast(x));
                    }
                }

                List<string> trustedNetworkProbeNames = new List<string>();
                if (!ReferenceEquals(_pendingPolicy, null) && !string.IsNullOrEmpty(_pendingPolicy.CustomerNetworkProbeName))
                    trustedNetworkProbeNames.AddRange(_pendingPolicy.CustomerNetworkProbeName.Split(','));

                // A flag list replaces the policy's probe names entirely.
                if (Flags.GetFlags(_logger).CustomerNetworkProbeNameList != null)
                    trustedNetworkProbeNames = Flags.GetFlags(_logger).CustomerNetworkProbeNameList;

                DateTime customerNetworkCheckTime = DateTime.Now;

                // With no probe names the customer verdict is cleared at once. Otherwise it is
                // probed again only after the interval, and kept as it was in between.
                if (trustedNetworkProbeNames.Count == 0)
                {
                    _disabledOnCustomerTrustedNetwork = false;
                }
                else if (DateTime.Now.Subtract(_lastCustomerNetworkCheck).TotalMilliseconds > _customerNetworkCheckIntervalMilli) // don't do customer network from too soon after
                {
                    if (_lastCustomerNetworkCheck == DateTime.MinValue)
                    {
                        _logger.LogDebug("performing customer network probe (future customer probe logging will be logged at trace level unless something changes)...");
                    }
                    else
                    {
                        _logger.LogTrace("performing customer network probe...");
                    }

                    try
                    {
                        // The first resolver that confirms any probe name ends the search and
                        // disables protection; probe names are tried in order against each
                        // resolver.
                        foreach (var resolver in activeDnsServers)
                        {
                            if (_stopping)
                            {
                                // MinValue is written in the finally block, so an abandoned probe
                                // makes the next pass probe again.
                                customerNetworkCheckTime = DateTime.MinValue; // do probe again next time...
                                _logger.LogInfo("Service is stopping; exiting dns probe thread");
                                interrupted = true;
                                return;
                            }

                            // Recursion is requested unless the policy asks for non-recursive
                            // customer probes; with no policy it is requested.
                            bool recurse = ReferenceEquals(_pendingPolicy, null) || !_pendingPolicy.CustomerNetworkProbeNoRecurse;

                            _logger.LogTrace("customer network probe of {0} to {1}", String.Join(",", trustedNetworkProbeNames.ToArray()), resolver);

                            bool customerNetworkProbeResult = false;
                            // Quick protection skips the customer probe, which counts as not
                            // trusted for this pass.
                            if (!quickProtectionIndicated)
                            {
                                foreach (var networkProbeName in trustedNetworkProbeNames)
                                {
                                    customerNetworkProbeResult = _dnsProbe.ProbeForCustomerNetwork(_logger, _addressFamily, networkProbeName, resolver, recurse);
                                    if (customerNetworkProbeResult)
                                        break;
                                }
                            }

                            // A change during the probes discards them, so a verdict from the old
                            // network is never stored.
                            if (_networkChanged)
                            {
                                customerNetworkCheckTime = DateTime.MinValue; // do probe again next time...
                                _logger.LogDebug("network change occurred during customer network probe; ignoring probe results.  The probe will occur again on next probe cycle.");
                                interrupted = true;
                                return;
                            }

                            if (customerNetworkProbeResult)
                            {
                                if (!_disabledOnCustomerTrustedNetwork) // cache is invalid.
                                {
                                    _logger.LogDebug("customer network probe succeeded using resolver {0}; dns protection will be disabled", resolver);
                                }

                                // A customer-trusted network counts as Umbrella having been seen,
                                // which lifts the warning suppression.
                                _publicUmbrellaResolversWereSeen = true;
                                _disabledOnCustomerTrustedNetwork = true;

                                return;
                            }
                        }
                    }
                    finally
                    {
                        // Records the check time even on early returns; the abort paths set it to
                        // MinValue first so the next pass probes again.
                        _lastCustomerNetworkCheck = customerNetworkCheckTime;
                    }

                    // we only get here if none of the customer network probes succeeded...
                    if (_disabledOnCustomerTrustedNetwork)
                    {
                        _logger.LogDebug("customer network probe failed; will attempt to apply dns protection");
                    }

                    _disabledOnCustomerTrustedNetwork = false;
                }

                // A cached or fresh customer verdict skips every remaining probe, and the result
                // carries no responses.
                if (_disabledOnCustomerTrustedNetwork)
                {
                    _logger.LogTrace("On a trusted customer network; dns probes disabled");
                    return;
                }

                // Origin ids seen in local answers. A cloud answer whose origin id is in this set
                // marks a trusted network.
                HashSet<string> originIdsOfLocalResponses = new HashSet<string>();
                string bundleIdOfLocalResponse = string.Empty;

                // Quick protection skips the local probes, so no origin ids are collected and
                // onTrustedNetwork cannot be set in this pass.
                if (!quickProtectionIndicated)
                {
                    HashSet<string> workingResolvers = null;

                    // With valid vetted results, only resolvers that returned a packet for this
                    // family are probed for an appliance.
                    if (vettedResolversValid)
                    {
                        workingResolvers = new HashSet<string>();

                        for (int i = 0; i < vettedResolvers.Count; ++i)
                        {
                            if (_addressFamily == vettedResolvers[i].AddressFamily && vettedResponsePackets[i] != null)
                            {
                                workingResolvers.Add(vettedResolvers[i].ToString());
                            }
                        }
                    }
                    else
                    {
                        workingResolvers = new HashSet<string>(activeDnsServers);
                    }


                    foreach (var resolver in workingResolvers)
                    {
                        if (_stopping)
                        {
                            interrupted = true;
                            _logger.LogInfo("service is stopping; exiting dns probe thread");
                            return;
                        }

                        _logger.LogTrace("VA/Network probe to {0}", resolver);

                        DnsProbeTelemetry localNetworkTelemetry = new DnsProbeTelemetry(DnsProbeTelemetry.ProbeType.VA, resolver, currentProbeGroupId);

                        DnsProbeResult backupResolverProbeResult = null;
                        if (forcedProbeIsSet != Flags.probeTypesForForcedProbeFlag.A)
                        {
                            // TXT is tried first, and A is used only if TXT got no answer, unless
                            // a probe type is forced.
                            backupResolverProbeResult = _dnsProbe.ProbeWithEDNS(_logger, resolver, ProbeDomain, true);
                            if (_networkChanged)
                            {
                                interrupted = true;
                                _logger.LogDebug("VA/Network probe network change occurred during probe of TXT records; ignoring probe results...");
                                return;
                            }

                            if (backupResolverProbeResult == null)
                            {
                                _logger.LogTrace("no probe response from backup resolver using TXT probes {0}", resolver);
                            }
                        }

                        if (backupResolverProbeResult == null && forcedProbeIsSet != Flags.probeTypesForForcedProbeFlag.Txt)
                        {
                            backupResolverProbeResult = _dnsProbe.ProbeWithEDNS(_logger, resolver, ProbeDomain, false);
                            if (_networkChanged)
                            {
                                interrupted = true;
                                _logger.LogDebug("VA/Network probe network change occurred during probe of A records; ignoring probe results...");
                                return;
                            }

                            if (backupResolverProbeResult == null)
                            {
                                _logger.LogTrace("no probe response from backup resolver using A probes {0}", resolver);
                            }
                        }

                        // Telemetry records each local probe's outcome, with the egress address,
                        // appliance flag and server id taken from the probe result.
                        if (backupResolverProbeResult == null)
                        {
                            LogTelemetry(localNetworkTelemetry.ProbeFailed());
                        }
                        else
                        {
                            discoveryResults.gotLocalResponse = true;
                            LogTelemetry(localNetworkTelemetry.ProbeSucceeded(backupResolverProbeResult.egressIp,
                                backupResolverProbeResult.isBehindVa, backupResolverProbeResult.serverId));

                            if (backupResolverProbeResult.isBehindVa)
                            {
                                // With IgnoreVA set, an appliance answer is treated like any other
                                // local answer.
                                if (_pendingPolicy.IgnoreVA)
                                {
                                    _logger.LogTrace("{0} is a VA, but we're ignoring it due settings option", resolver);
                                }
                                else
                                {
                                    discoveryResults.behindVa = true;
                                    discoveryResults.originId = backupResolverProbeResult.originId;
                                    discoveryResults.bundleId = backupResolverProbeResult.bundleId;
                                    discoveryResults.probeGroupId = currentProbeGroupId;
                                    discoveryResults.effectiveOrgId = backupResolverProbeResult.orgId;
                                    _logger.LogTrace("got a VA response from local probe to {0}", resolver);
                                    // An appliance answer ends discovery, and the proxy probes are
                                    // skipped.
                                    return;
                                }
                            }

                            _logger.LogTrace("got probe response from backup resolver {0}", resolver);
                            // Every non-appliance local answer adds its origin id, and the last
                            // non-empty bundle id is kept.
                            originIdsOfLocalResponses.Add(backupResolverProbeResult.originId);
                            if (!String.IsNullOrEmpty(backupResolverProbeResult.bundleId))
                            {
                                bundleIdOfLocalResponse = backupResolverProbeResult.bundleId;
                            }
                        }
                    }
                }

                // Identity from non-appliance local answers is discarded; only proxy probes below
                // may set it.
                discoveryResults.behindVa = false;
                discoveryResults.originId = string.Empty;
                discoveryResults.bundleId = string.Empty;
                discoveryResults.effectiveOrgId = string.Empty;

                if (_stopping)
                {
                    interrupted = true;
                    _logger.LogInfo("service is stopping; aborting dns probe");
                    return;
                }

                // Without a running proxy the probes through it are skipped; the counters stay as
                // they are and the result has no proxy verdicts.
                if (!_proxy.IsRunning)
                {
                    _logger.LogInfo("{0} is not running; can not probe through it", DnsCryptProxy.ProgramName);
                    return;
                }

                DnsProbeTelemetry encTelemetry = new DnsProbeTelemetry(DnsProbeTelemetry.ProbeType.Encrypted, _localhostIpAddress, currentProbeGroupId);
                DnsProbeResult pririRenProbeResult = null;

                _logger.LogTrace("performing encrypted dns probe to {0}", _localhostIpAddress);
                // The encrypted probe always runs first; its outcome decides whether the
                // transparent probe follows.
                pririRenProbeResult = _dnsProbe.Probe(_logger, _localhostIpAddress, EncryptedProbeDomain, true);

                ReportStateInfo(_logger, "Called _dnsProbe.Probe for Encrypted with {0} and got back {1}", _localhostIpAddress.ToString() + "-" + EncryptedProbeDomain, (pririRenProbeResult == null ? "NULL" : "NOTNULL"));

                // A change during the probe discards the whole discovery, and the counter update
                // below is skipped as well.
                if (_networkChanged)
                {
                    interrupted = true;
                    _logger.LogDebug("pririRenProbeResult Network change occurred during probe; ignoring probe results...");
                    return;
                }

                // A null result means no answer. Example: two misses in a row bring the counter to
                // MaxProbeFailures, which lets a protected answer downgrade the state.
                if (pririRenProbeResult == null)
                {
                    LogTelemetry(encTelemetry.ProbeFailed());
                    _encryptedProbeFailureCount++;
                    ReportStateInfo(_logger, "Incrementing _encryptedProbeFailureCount to {0}", _encryptedProbeFailureCount.ToString());
                    ReportStateInfo(_logger, "no response from encrypted probe; encrypted failure count is {0}",
                            _encryptedProbeFailureCount.ToString());
                    _logger.LogTrace("no response from encrypted probe; encrypted failure count is {0}",
                        _encryptedProbeFailureCount);
                }
                else
                {
                    _logger.LogTrace("response from encrypted probe has orgID of {0}", pririRenProbeResult.orgId);
                    discoveryResults.gotEncryptedResponse = true;

                    string trustedNetworkComment = string.Empty;

                    // An answer that does not prove the expected resolver counts as a response and
                    // also as a failure.
                    if (!pririRenProbeResult.isPririRenAvailable)
                    {
                        _encryptedProbeFailureCount++;
                        _logger.LogTrace("got encrypted probe response from unknown, num TXT records: {0}; encrypted probe failure count {1}",
                            pririRenProbeResult.txtRecordCount, _encryptedProbeFailureCount);
                        ReportStateInfo(_logger, "got encrypted probe response from unknown, num TXT records: {0}; encrypted probe failure count {1}", pririRenProbeResult.txtRecordCount.ToString(), _encryptedProbeFailureCount.ToString());
                    }
                    else
                    {
                        _encryptedProbeFailureCount = 0;

                        _logger.LogTrace("valid response from encrypted probe; encrypted failure count is {0}", _encryptedProbeFailureCount);
                        _logger.LogTrace("received encrypted probe response from PririRen, num TXT records: {0}; clearing encrypted probe failure count",
                            pririRenProbeResult.txtRecordCount);
                        ReportStateInfo(_logger, "received encrypted probe response from PririRen, num TXT records: {0}; clearing encrypted probe failure count", pririRenProbeResult.txtRecordCount.ToString());

                        discoveryResults.pririRenRespondedEncrypted = true;
                        discoveryResults.bundleId = pririRenProbeResult.bundleId;
                        discoveryResults.effectiveOrgId = pririRenProbeResult.orgId;

                        // if offnet and we got an organization id of zero then we're not on the trusted network...
                        if (!ReferenceEquals(_pendingPolicy, null) && _pendingPolicy.NetworkDisable && !string.IsNullOrEmpty(pririRenProbeResult.originId) && pririRenProbeResult.originId != "0" && _config.OriginId != pririRenProbeResult.originId && originIdsOfLocalResponses.Contains(pririRenProbeResult.originId))
                        {
                            if (!Flags.GetFlags(_logger).IgnoreNetwork)
                            {
                                // The cloud origin is reported, while the bundle id comes from the
                                // local answer instead of the cloud one.
                                discoveryResults.originId = pririRenProbeResult.originId;
                                discoveryResults.onTrustedNetwork = true;
                                discoveryResults.bundleId = bundleIdOfLocalResponse;

                                trustedNetworkComment = string.Format("ERC is on a trusted network (originid {0})",
                                    pririRenProbeResult.originId);
                                _logger.LogTrace("cloud origin id matched a local origin id");
                                ReportStateInfo(_logger, "cloud origin id matched a local origin id {0}", pririRenProbeResult.originId);
                            }
                        }
                    }

                    LogTelemetry(encTelemetry.ProbeSucceeded(pririRenProbeResult.egressIp, pririRenProbeResult.isPririRenAvailable,
                        pririRenProbeResult.serverId, trustedNetworkComment));
                }

                // The transparent probe also runs as a fallback when the encrypted probe failed in
                // encrypted mode.
                if (_proxy.State == ProxyState.Transparent || pririRenProbeResult == null || !pririRenProbeResult.isPririRenAvailable)
                {
                    if (_stopping)
                    {
                        interrupted = true;
                        _logger.LogInfo("service is stopping; exiting dns probe");
                        return;
                    }

                    DnsProbeTelemetry protTelemetry = new DnsProbeTelemetry(DnsProbeTelemetry.ProbeType.Protected, _localhostIpAddress, currentProbeGroupId);
                    _logger.LogTrace("performing transparent probe to {0}", _localhostIpAddress);
                    // The transparent probe reuses pririRenProbeResult, so later code sees only
                    // the transparent outcome.
                    pririRenProbeResult = _dnsProbe.Probe(_logger, _localhostIpAddress, TransparentProbeDomain, true);

                    ReportStateInfo(_logger, "Called _dnsProbe.Probe for transparent with {0} and got back {1}", _localhostIpAddress.ToString() + "-" + TransparentProbeDomain, (pririRenProbeResult == null ? "NULL" : "NOTNULL"));

                    if (_networkChanged)
                    {
                        interrupted = true;
                        _logger.LogDebug("Network change occurred during probe; ignoring dns probe results...");
                        return;
                    }

                    // Misses and unproven answers each add one to the protected counter; a proven
                    // answer with a device id clears it.
                    if (pririRenProbeResult == null)
                    {
                        _protectedProbeFailureCount++;
                        ReportStateInfo(_logger, "Incrementing _protectedProbeFailureCount to {0}", _protectedProbeFailureCount.ToString());
                        ReportStateInfo(_logger, "no response from protected probe setting protected error count to {0}", _protectedProbeFailureCount.ToString());
                        _logger.LogTrace("no response from protected probe setting protected error count to {0}", _protectedProbeFailureCount);
                        LogTelemetry(protTelemetry.ProbeFailed());
                    }
                    else
                    {
                        ReportStateInfo(_logger, "Setting discoveryResults.gotProtectedResponse  to true with isPririRenAvailble {0} and txt recoreds ocunt {1}", pririRenProbeResult.isPririRenAvailable.ToString(), pririRenProbeResult.txtRecordCount.ToString());
                        discoveryResults.gotProtectedResponse = true;
                        string trustedNetworkComment = string.Empty;
                        if ((pririRenProbeResult.isPririRenAvailable) && (!pririRenProbeResult.foundDeviceId))
                        {
                            _logger.LogTrace("We see that the network is protected by Umbrella, but for some reason we aren't seeing a device id in the probe response from localhost, which means EDNS0 is being thrown out.  We will not enter Protected state.");
                            // A response without the device id means EDNS data is lost on the
                            // path. Saturating the counter keeps Protected mode from being chosen.
                            _protectedProbeFailureCount = MaxProbeFailures;
                            ReportStateInfo(_logger, "got protected response through our proxy, but without a device id; we will NOT enter Protected state", string.Empty);
                        }
                        else if (!pririRenProbeResult.isPririRenAvailable)
                        {
                            _protectedProbeFailureCount++;
                            _logger.LogTrace("got protected response from unknown, num TXT records: {0}; clearing protected probe failure count",
                                pririRenProbeResult.txtRecordCount);
                            ReportStateInfo(_logger, "got protected response from unknown, num TXT records: {0}; incrementing protected probe failure count", pririRenProbeResult.txtRecordCount.ToString());

                        }
                        else
                        {
                            _logger.LogTrace("got protected response from PririRen; clearing protected probe failure count");
                            _protectedProbeFailureCount = 0;
                            ReportStateInfo(_logger, "got protected response from PririRen; clearing protected probe failure count {0}", "");

                            discoveryResults.pririRenRespondedProtected = true;
                            discoveryResults.bundleId = pririRenProbeResult.bundleId;
                            discoveryResults.effectiveOrgId = pririRenProbeResult.orgId;

                            // if offnet and we got an organization id of zero then we're not on the trusted network...
                            if (!ReferenceEquals(_pendingPolicy, null) && _pendingPolicy.NetworkDisable && !string.IsNullOrEmpty(pririRenProbeResult.originId) && pririRenProbeResult.originId != "0" && _config.OriginId != pririRenProbeResult.originId && originIdsOfLocalResponses.Contains(pririRenProbeResult.originId) && !Flags.GetFlags(_logger).IgnoreNetwork)
                            {
                                discoveryResults.onTrustedNetwork = true;
                                discoveryResults.originId = pririRenProbeResult.originId;
                                discoveryResults.bundleId = bundleIdOfLocalResponse;
                                trustedNetworkComment = string.Format("ERC is on a trusted network (originid {0})",
                                    pririRenProbeResult.originId);
                                _logger.LogTrace("cloud origin id matched a local origin id");
                                ReportStateInfo(_logger, "cloud origin id matched a local origin id {0}", pririRenProbeResult.originId);
                            }
                        }
                        LogTelemetry(protTelemetry.ProbeSucceeded(pririRenProbeResult.egressIp, pririRenProbeResult.isPririRenAvailable,
                            pririRenProbeResult.serverId, trustedNetworkComment));
                    }
                }

                // Stored here as well as by the caller, so the verdicts are in place as soon as
                // this method returns.
                _lastDiscoveryResults = discoveryResults;

                if (discoveryResults != null)
                {
                    if (discoveryResults.pririRenRespondedProtected || discoveryResults.pririRenRespondedEncrypted)
                    {
                        _publicUmbrellaResolversWereSeen = true;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                interrupted = true;
                discoveryResults = null;
                _logger.LogInfo("Thread DoCheckDNSNetwork aborted (bad and unexpected)");
            }
            catch (Exception ex)
            {
                interrupted = true;
                discoveryResults = null;
                _logger.LogError("Exception in DoCheckDNSNetwork: {0}", ex);
            }
        }

        /// <summary>
        /// Returns true at the first active, non-loopback adapter that lists a DNS server of the
        /// given family, and false when none does.
        /// </summary>
        private bool ScheduledCheckForValidResolvers(AddressFamily addressFamily)
        {
            INetworkInterface[] interfaces;
            IEnumerable<INetworkInterface> filtered = NicUtils.FilterForActiveNics(_nicManager.GetAllNics(out interfaces), addressFamily, false);

            foreach (INetworkInterface nic in filtered)
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (IPAddress addr in nic.GetIPProperties().DnsAddresses)
                {
                    if (addressFamily == addr.AddressFamily)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the testing flag's value when set, otherwise a built-in host name.
        /// </summary>
        private static string AResolverAddress
        {
            get
            {
                string resolver = Flags.GetFlags(null).UseTestingARecordsSourceFromFile;
                if (string.IsNullOrEmpty(resolver))
                {
                    resolver = Flags.GetFlags(null).UseTestingARecordsSourceFromFile;
                }

                if (string.IsNullOrEmpty(resolver))
                {
                    resolver = "api-ipv4.pririren.com";
                }

                return resolver;
            }
        }

        /// <summary>
        /// Same lookup as AResolverAddress, for AAAA records.
        /// </summary>
        private static string AAAAResolverAddress
        {
            get
            {
                string resolver = Flags.GetFlags(null).UseTestingAAAARecordsSourceFromFile;
                if (string.IsNullOrEmpty(resolver))
                {
                    resolver = Flags.GetFlags(null).UseTestingAAAARecordsSourceFromFile;
                }
                if (string.IsNullOrEmpty(resolver))
                {
                    resolver = "api-ipv6.pririren.com";
                }

                return resolver;
            }
        }

        /// <summary>
        /// Maps the discovery verdicts to a target state in priority order: the disable reasons,
        /// appliance, trusted network, fail open, encrypted, then protected. Each step resets the
        /// probe interval, and some pick the quick retry.
        /// </summary>
        private void ScheduledCalculateNextState()
        {
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledCalculateNextState must execute on the work thread");
                return;
            }

            // Without verdicts, as after a reset or a failed discovery, the target and interval
            // stay as they were.
            if (_lastDiscoveryResults == null)
            {
                return;
            }

            // Defaults to the settled interval; branches below shorten it when a quick recheck is
            // wanted.
            _probeIntervalSec = ProxyOkInterval;

            // this code always runs on the work thread, so it's safe to check/modify member variables
            _logger.LogTrace("determining protection state...");

            if (_disabledOnCalranexTrustedNetwork)
            {
                _logger.LogTrace("Calranex trusted network was found");
                ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.CalranexTrustedNetwork.ToString());
                _targetState = DnsRunState.CalranexTrustedNetwork;
            }
            else if (_disabledOnAnyConnectFullTunnel)
            {
                _logger.LogTrace("AnyConnect full tunnel is up");
                _logger.LogDebug("changing _targetState from {0} to {1}", _targetState, DnsRunState.DisabledDueToACVpn);
                _targetState = DnsRunState.DisabledDueToACVpn;
            }
            else if (_disabledOnCustomerTrustedNetwork)
            {
                _logger.LogTrace("third party trusted network was found");
                ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.TrustedCustomerNetwork.ToString());
                _targetState = DnsRunState.TrustedCustomerNetwork;
            }
            else if (_lastDiscoveryResults.behindVa)
            {
                _logger.LogTrace("VA was found");
                ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.BehindVA.ToString());
                _targetState = DnsRunState.BehindVA;
            }
            else if (_lastDiscoveryResults.onTrustedNetwork)
            {
                _logger.LogTrace("trusted network was found");
                ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.BehindNetwork.ToString());
                _targetState = DnsRunState.BehindNetwork;
            }
            else if (_forceOpen != ForceOpenReason.NotForced)
            {
                _logger.LogTrace("forcing fail open; reason: {0}", _forceOpen);
                ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.FailOpen.ToString());
                _targetState = DnsRunState.FailOpen;
            }
            else if (!_networkStackIsAvailable)
            {
                _logger.LogTrace("a required network stack is not available");
                ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.FailOpen.ToString());
                _targetState = DnsRunState.FailOpen;
            }
            else if (_lastDiscoveryResults.pririRenRespondedEncrypted)
            {
                _logger.Log(_currentState != DnsRunState.Encrypted, LogType.DEBUG, LogType.TRACE, "encrypted probe successful response from Umbrella resolver. Attempting to go encrypted.");
                ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.Encrypted.ToString());
                _targetState = DnsRunState.Encrypted;
            }
            else if (_lastDiscoveryResults.pririRenRespondedProtected)
            {
                // While encrypted, a protected answer alone does not downgrade until the encrypted
                // probe has failed MaxProbeFailures (2) times.
                if (_currentState == DnsRunState.Encrypted &&
                    _encryptedProbeFailureCount < MaxProbeFailures)
                {
                    _logger.LogTrace("got a protected probe response from an PririRen resolver; but staying in encrypted pending more encrypted probe failures (currently {0})",
                        _encryptedProbeFailureCount);

                    ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.Encrypted.ToString());
                    _targetState = DnsRunState.Encrypted;
                    _probeIntervalSec = ProxyRetryInterval;
                }
                else
                {
                    if (_currentState != DnsRunState.Protected)
                    {
                        _logger.LogDebug("encrypted probe error count has reached maximum allowable failures; we'll try protected mode next");
                    }
                    else
                    {
                        _logger.LogTrace("encrypted probe error count has reached maximum allowable failures; we'll try to stay in protected mode");
                    }

                    _logger.LogTrace("got a protected probe response from an PririRen resolver");
                    ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.Protected.ToString());
                    _targetState = DnsRunState.Protected;
                }
            }
            else if (_lastDiscoveryResults.gotEncryptedResponse || _lastDiscoveryResults.gotProtectedResponse)
            {
                _logger.Log(_currentState != DnsRunState.FailOpen, LogType.DEBUG, LogType.TRACE, "got a response from what we think should be PririRen, but it was missing expected data; likely a captured portal.  Will transition to fail open.");
                ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.FailOpen.ToString());
                _targetState = DnsRunState.FailOpen;
            }
            else if (_protectedProbeFailureCount >= MaxProbeFailures && _encryptedProbeFailureCount >= MaxProbeFailures)
            {
                if (!_lastProbeAbortedDueToNoActiveAdapters)
                {
                    _logger.Log(_currentState != DnsRunState.FailOpen, LogType.DEBUG, LogType.TRACE,
                        "both protected {0} and encrypted probe {1} failure counts have reached max failure count {2}.  Will transition to fail open",
                        _protectedProbeFailureCount, _encryptedProbeFailureCount, MaxProbeFailures);
                }

                ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.FailOpen.ToString());
                _targetState = DnsRunState.FailOpen;
                _probeIntervalSec = ProxyOkInterval;
            }
            else if (!_lastDiscoveryResults.gotProtectedResponse && !_lastDiscoveryResults.gotEncryptedResponse)
            {
                _logger.LogTrace("no response from either encrypted or protected probes");
                _probeIntervalSec = ProxyRetryInterval;
            }

            // Applied last, so it overrides Encrypted chosen by any branch above.
            if (_targetState == DnsRunState.Encrypted && Flags.GetFlags(_logger).ForceTransparentIsSet)
            {
                _logger.LogDebug("forcing protected mode...");
                ReportStateInfo(_logger, "changing _targetState from {0} to {1}", _targetState.ToString(), DnsRunState.Protected.ToString());
                _targetState = DnsRunState.Protected;
            }
        }

        /// <summary>
        /// At most once a minute, checks that A and AAAA lookups pass through the proxy. After more
        /// than 3 consecutive failed checks it flags the failure, which fails the family open.
        /// Until then it asks for a quick recheck.
        /// </summary>
        private void ScheduledVerifyNextState(out bool interrupted, out bool checkAgainSoon)
        {
            checkAgainSoon = false;
            interrupted = false;

            // Disabled, appliance and trusted-network targets skip the check.
            if (_targetState != DnsRunState.Encrypted && _targetState != DnsRunState.Protected && _targetState != DnsRunState.FailOpen)
            {
                return;
            }

            if (_lastDiscoveryResults == null)
            {
                return;
            }

            // Checks are skipped while forced open or while system resolvers fail, because
            // ScheduledUpdateNicState keeps adapters on defaults in both cases.
            if (_forceOpen != ForceOpenReason.NotForced || !_systemResolversAreResponding)
            {
                return;
            }

            if (!_proxy.IsRunning)
            {
                return;
            }

            if (!_lastDiscoveryResults.pririRenRespondedProtected && !_lastDiscoveryResults.pririRenRespondedEncrypted)
            {
                return;
            }

            // The check runs only when the proxy mode and the successful probe both match the
            // target.
            if (_targetState == DnsRunState.Encrypted)
            {
                if (_proxy.State != ProxyState.Encrypted)
                {
                    return;
                }

                if (!_lastDiscoveryResults.pririRenRespondedEncrypted)
                {
                    return;
                }
            }
            else if (_targetState == DnsRunState.Protected)
            {
                if (_proxy.State != ProxyState.Transparent)
                {
                    return;
                }

                if (!_lastDiscoveryResults.pririRenRespondedProtected)
                {
                    return;
                }
            }

            TimeSpan timeForAAndAAAARecordCheck = DateTime.Now - _lastAAndAAAARecordCheckTime;
            // A failed check does not update the timestamp, so a failure retries on the next pass
            // while a success waits a minute.
            if (!(timeForAAndAAAARecordCheck.TotalSeconds > 60)) // keep us from asking more often than every minute...
            {
                return;
            }

            // Quick protection is worked out as in the pass: only from Reserved or FailOpen, by
            // flag or policy.
            bool useQuickProtection = false;
            if (_currentState == DnsRunState.FailOpen || _currentState == DnsRunState.Reserved)
            {
                if (Flags.GetFlags(_logger).QuickProtection)
                    useQuickProtection = true;
                if (_pendingPolicy.QuickProtection)
                    useQuickProtection = true;
            }

            bool allowVettedResolvers = true;
            if (Flags.GetFlags(_logger).VettedProbesDisabled)
                allowVettedResolvers = false;
            if (_pendingPolicy != null && _pendingPolicy.VettedProbeDisable)
                allowVettedResolvers = false;

            ResolverVerificationResult aResult, aaaaResult;

            // DNS64 detection only updates the flag reported in stats.
            if (_systemResolversAreResponding)
            {
                _logger.LogTrace("checking for presence of dns64 on network...");

                bool dns64Detected = _networkChecker.NetworkHasDns64(useQuickProtection, allowVettedResolvers, vettedResolversValid, vettedResolvers, vettedResponsePackets);
                if (dns64Detected != _dns64Detected)
                {
                    _logger.LogDebug("DNS64 was {0}found on this network", dns64Detected ? string.Empty : "not ");
                }

                _dns64Detected = dns64Detected;
            }

            _logger.LogTrace("verifying that A and AAAA records aren't being interfered with before they reach {0}", DnsCryptProxy.ProgramName);

            // A failed verification call leaves counters and timestamp alone, so the check is
            // repeated on the next pass that reaches it.
            if (!_networkChecker.VerifyResolver(_proxy.Localhost, 53, out aResult, out aaaaResult))
            {
                _logger.LogInfo("couldn't verify the Umbrella resolver {0}; will try again shortly", _proxy.AldedexResolver);
                return;
            }

            // Example: four failed checks in a row take the counter from 0 to 4, each asking for a
            // quick recheck; the fifth, with the counter above 3, sets the failed flags. Only a
            // clean check clears the counter.
            if (aResult == ResolverVerificationResult.NoResponse || aaaaResult == ResolverVerificationResult.NoResponse)
            {
                if (_sequentialInterferenceDetections > 3)
                {
                    _logger.LogWarn("we have detected potential interference with A and/or AAAA DNS queries; there may be some software on the system that is causing problems");
                    _logger.LogWarn("DNS protection for this protocol stack will be temporarily suspended");
                    _lastAAndAAAARecordCheckTime = DateTime.Now;

                    // Only NoResponse sets a flag; Verified clears it, and any other result leaves
                    // it as it was.
                    if (aResult == ResolverVerificationResult.Verified)
                    {
                        _failedARecordCheck = false;
                    }
                    else if (aResult == ResolverVerificationResult.NoResponse)
                    {
                        _failedARecordCheck = true;
                    }

                    if (aaaaResult == ResolverVerificationResult.Verified)
                    {
                        _failedAAAARecordCheck = false;
                    }
                    else if (aaaaResult == ResolverVerificationResult.NoResponse)
                    {
                        _failedAAAARecordCheck = true;
                    }
                }
                else
                {
                    checkAgainSoon = true;
                    _sequentialInterferenceDetections++;
                    _logger.LogDebug("we seem to have failed either A or AAAA record tests; error count {0}", _sequentialInterferenceDetections);
                    return;
                }
            }
            else
            {
                _logger.LogTrace("no A or AAAA interference detected");
                // A clean check moves the timestamp, so the next one waits a full minute, and it
                // clears the counter and both flags.
                _lastAAndAAAARecordCheckTime = DateTime.Now;
                _sequentialInterferenceDetections = 0;
                // A clean check while forced open still asks for a quick recheck.
                checkAgainSoon = _forceOpen != ForceOpenReason.NotForced;
                _failedARecordCheck = false;
                _failedAAAARecordCheck = false;
            }
        }

        /// <summary>
        /// Derives the reported state from the actual redirection and the last discovery. It
        /// publishes the stats under _lock and raises events. Only here is the pending policy
        /// marked as current.
        /// </summary>
        private void ScheduledUpdateStateMetrics(bool resolversAreAvailable)
        {
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledUpdateStateMetrics must execute on the work thread");
                return;
            }

            DnsRunState newState = _currentState;

            // With localhost redirection and no matching probe answer, the previous state is kept.
            if (_nicManager.GetCurrentRedirectionChoice(_addressFamily) == DnsRedirectionChoice.UseLocalhost)
            {
                if (_lastDiscoveryResults != null)
                {
                    if (_proxy.State == ProxyState.Transparent && _lastDiscoveryResults.gotProtectedResponse)
                    {
                        newState = DnsRunState.Protected;
                    }
                    else if (_proxy.State == ProxyState.Encrypted && _lastDiscoveryResults.gotEncryptedResponse)
                    {
                        newState = DnsRunState.Encrypted;
                    }
                }
            }
            else
            {
                if (_disabledOnCalranexTrustedNetwork)
                {
                    newState = DnsRunState.CalranexTrustedNetwork;
                }
                else if (_disabledOnAnyConnectFullTunnel)
                {
                    newState = DnsRunState.DisabledDueToACVpn;
                }
                else if (_disabledOnCustomerTrustedNetwork)
                {
                    newState = DnsRunState.TrustedCustomerNetwork;
                }
                else if (_forceOpen != ForceOpenReason.NotForced || !_systemResolversAreResponding || _failedAAAARecordCheck || _failedARecordCheck)
                {
                    newState = DnsRunState.FailOpen;
                    _logger.LogDebugWhen((newState != _targetState && _forceOpen != ForceOpenReason.NotForced), "state is changing to FailOpen due to force open reason '{0}'", _forceOpen);
                    _logger.LogDebugWhen((newState != _targetState && !_systemResolversAreResponding), "state is changing to FailOpen because system resolvers are not responding");
                    _logger.LogDebugWhen((newState != _targetState && _failedARecordCheck), "state is changing to FailOpen because interference with AAAA DNS lookups has been detected");
                    _logger.LogDebugWhen((newState != _targetState && _failedAAAARecordCheck), "state is changing to FailOpen because interference with AAAA DNS lookups has been detected");
                }
                else if (_targetState == DnsRunState.FailOpen ||
                         _targetState == DnsRunState.Reserved ||
                         _targetState == DnsRunState.BehindNetwork ||
                         _targetState == DnsRunState.BehindVA)
                {
                    ReportStateInfo(_logger, "changing state from {0} to {1}", _targetState.ToString(), _targetState.ToString());
                    newState = _targetState;
                }
            }

            DnsRunState previousState = _currentState;

            // The pending policy counts as current from here, even if the state did not change.
            _currentState = newState;
            _currentPolicy = _pendingPolicy;
            // The user name is reported only in Protected or Encrypted state.
            string username = _username;
            if (DnsRunState.Protected != _currentState && DnsRunState.Encrypted != _currentState)
            {
                username = string.Empty;
            }

            // The LAN IP is cleared only when forced open outside the protected states.
            if (DnsRunState.Protected != _currentState &&
                DnsRunState.Encrypted != _currentState &&
                DnsRunState.BehindVA != _currentState &&
                _forceOpen != ForceOpenReason.NotForced)
            {
                _lanIp = string.Empty;
            }

            // Stats are replaced only once a discovery exists; otherwise the event below sends the
            // previous snapshot.
            if (_lastDiscoveryResults != null)
            {
                lock (_lock)
                {
                    // enabled is true when the policy or an enable flag turns this family on.
                    bool enabled = (_addressFamily == AddressFamily.InterNetwork && (_pendingPolicy.EnabledDns4 || Flags.GetFlags(_logger).Enable4)) ||
                        (_addressFamily == AddressFamily.InterNetworkV6 && (_pendingPolicy.EnabledDns6 || Flags.GetFlags(_logger).Enable6));
                    // Warnings are suppressed only while the organization asks for it and no proof
                    // of the expected resolver has been seen.
                    bool suppressWarningsUntilUmbrellaIsSeen = _orgInfo.SuppressWarningsUntilUmbrellaIsAvailable &&
                        !_publicUmbrellaResolversWereSeen;
                    _stats = new DnsProtectionStats(_currentState, _lastDiscoveryResults.originId, _lastDiscoveryResults.bundleId, _config.DeviceId, username, _orgInfo.OrganizationId, _lanIp, resolversAreAvailable, enabled, _dns64Detected, _failedARecordCheck, _failedAAAARecordCheck, _networkStackIsAvailable, suppressWarningsUntilUmbrellaIsSeen);
                }
            }

            // Telemetry and the info log are written only on an actual state change.
            if (previousState != _currentState)
            {
                _logger.LogInfo("state changed: [{0}] => [{1}]", previousState, _currentState);
                if (_lastDiscoveryResults != null)
                {
                    LogTelemetry(new StateAppliedTelemetry(_currentState, previousState, _lastDiscoveryResults.behindVa, _lastDiscoveryResults.onTrustedNetwork,
                        _lastDiscoveryResults.pririRenRespondedEncrypted || _lastDiscoveryResults.pririRenRespondedProtected,
                        _lastDiscoveryResults.pririRenRespondedEncrypted, _lastDiscoveryResults.probeGroupId).ToString());
                }
                else
                {
                    LogTelemetry(new StateAppliedTelemetry(_currentState, previousState, false, false, false, false, 0).ToString("no dns probe results available"));
                }
            }

            // The stats event fires on every call, even when nothing changed.
            if (DnsProtectionStatsChangedEvent != null)
            {
                DnsProtectionStatsChangedEvent(_addressFamily, _stats);
            }
        }

        /// <summary>
        /// Runs as the work thread's final task during dispose. It waits for Pulse without a time
        /// limit.
        /// </summary>
        private void ScheduledCleanUp()
        {
            if (_workThread.WorkThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                _logger.LogError("ScheduledCleanUp must execute on the work thread");
                return;
            }

            // Waits without a time limit, which holds up the work thread and the dispose that
            // joins it.
            while (_nicManager.PulseInTransition())
            {
                _logger.LogDebug("waiting for Pulse to settle down before shutting down");
                Thread.Sleep(1000);
            }

            // The state is reset only when the restore succeeds, as in Stop and dispose.
            if (_nicManager.RestoreNicDefaults(_addressFamily) && _currentState != DnsRunState.Reserved)
            {
                _logger.LogDebug("cleaning up; changed state: [{0}] => [{1}]", _currentState, DnsRunState.FailOpen);
                _currentState = DnsRunState.Reserved;
                if (ProtectionStateChangedEvent != null)
                    ProtectionStateChangedEvent(_addressFamily, _currentState);
            }

            // Stops the timer so ticks no longer try to queue passes once the work thread ends.
            _monitorTimer.Stop();
            _proxy.Stop();

            _nicManager.SetDnsCryptProxyStopped(_addressFamily);
        }

        /// <summary>
        /// A null telemetry logger turns telemetry off.
        /// </summary>
        private void LogTelemetry(string telemetryRecord)
        {
            if (_tlogger == null)
                return;
            _tlogger.Log(telemetryRecord);
        }

        /// <summary>
        /// One VPN report with the trusted-network verdict and the two options delivered with it;
        /// areSame compares these field by field.
        /// </summary>
        private class AnyConnectVpnConfig
        {
            public AnyConnectVpnState details;
            public string calranexTnd;
            public bool forceRespectCTnd;
            public bool forceDisableOnFullTunnel;
        }

        /// <summary>
        /// Shared between a probe thread and the polling loop. The volatile flags let the poller
        /// see results without locks.
        /// </summary>
        private class AldedexResolverSearchInfo
        {
            public readonly string target;
            public readonly ushort targetPort;
            public readonly IDnsProbe probe;
            public readonly ILogging logger;

            /// <summary>
            /// The probe thread sets isAldedexResolver before responded, and sets responded only if
            /// the search has not ended.
            /// </summary>
            public volatile bool isAldedexResolver;
            public volatile bool responded;

            public AldedexResolverSearchInfo(ILogging logger, IDnsProbe probe, string targetAddress, ushort targetPort)
            {
                this.logger = logger;
                this.target = targetAddress;
                this.targetPort = targetPort;
                this.probe = probe;
                this.isAldedexResolver = false;
                this.responded = false;
            }
        }
    }
}
