/*
 * Bridges a VPN client's plugin API to the DNS protection and SWG components, and reports their
 * state back through an IAnyConnectAPICallback. Init builds logging, transport and beacons; Start
 * launches NIC watching and device registration; DeviceRegistrationCompleted then builds
 * AssetSync, DnsProtection and diagnostics and starts them. State reaches the host on two paths.
 * DnsProtection stats events go through DnsProtectionStatsChangedHandler and
 * CalculateEffectiveRunState. AssetSync policy events go through ApplyPolicyAndProfile, which
 * sends SWG settings and backoff reasons. VPN and upgrade notices are cached so they can be
 * replayed into DnsProtection once it exists, and Stop tears the started components down and
 * clears the SWG configuration.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Timers;

namespace Core
{
    internal class AnyConnectMain
    {
        /// <summary>
        /// Both families are enabled and passed to AnyConnectNicManager and DnsProtection, so each
        /// builds its IPv4 and IPv6 paths.
        /// </summary>
        private const bool SupportIPv4 = true;
        private const bool SupportIPv6 = true;

        private string _workingDirectory;

        private Logging _logging;
        private TelemetryLogging _telemetry;
        private AssetSync _assetSync;
        private DnsProtection _dnsProtection;
        private NicWatcher _nicWatcher;
        private AnyConnectNicManager _nicManager;
        private Transport _transport;
        private ServiceBeacon _serviceBeacon;
        private TelemetryBeacon _probeBeacon;
        private IAnyConnectAPICallback _callback;
        private bool _started;
        private DnsTimeoutManagerDummy _dnsTimeoutManager;
        private DeviceRegistration _registration;
        private string _anyConnectVersion;
        private readonly IDeviceKeyProvider _deviceKeyProvider;
        private DefaultNetworkAbstraction _networkAbstraction;
        private DiagnosticsRunner _diagsRunner;

        // VPN info provided by AnyConnect through its extended platform APIs. These
        // will be updated whenever AnyConnect has new state to report and will be passed
        // along to DNSProtection so that protection can take action.
        private AnyConnectVpnStateDetails _latestVpnState;
        /// <summary>
        /// Cached even while _dnsProtection is still null, so DeviceRegistrationCompleted can
        /// replay the latest details once protection is created.
        /// </summary>
        private AnyConnectUpgradeStateDetails _latestUpgradeState;

        // SWG state and source
        private SwgRunState _swgRs;
        /// <summary>
        /// _swgRs, _swgRst and _swgRse hold the last SWG state seen, and are compared to decide
        /// whether a change is logged; they change only on a successful SwgConfigChanged call or
        /// via SetSwgRunState.
        /// </summary>
        private SwgRunStateTransition _swgRst;
        private SwgRunStateError _swgRse;
        /// <summary>
        /// Last policy applied; ApplyPolicyAndProfile uses it to tell whether SWG settings were
        /// present before the current update.
        /// </summary>
        private SyncResponseData _prevPolicy;

        // These variables are for the purpose of only notifying AnyConnect when necessary
        // Stops AnyConnect from flip flopping between Protected and Open
        private AnyConnectDnsProtectionState _previousNotifiedState4 = AnyConnectDnsProtectionState.Disabled;
        private AnyConnectDnsProtectionState _previousNotifiedState6 = AnyConnectDnsProtectionState.Disabled;
        /// <summary>
        /// Compared with each newly derived username so the change is logged only when it differs;
        /// starting empty means an empty first username is not logged.
        /// </summary>
        private string _previousUsername = string.Empty;
        /// <summary>
        /// Passed by ref to Identity.GetADUserInfo on every policy apply, so the lookup can keep
        /// state across calls.
        /// </summary>
        private string _cachedIdentity = string.Empty;

        // latest DNSProtection stats
        private readonly object _statslock = new object();
        /// <summary>
        /// Start as empty stats so the opposite family always has a non-null object to read before
        /// its first event arrives.
        /// </summary>
        private DnsProtectionStats _v4Stats = new DnsProtectionStats();
        private DnsProtectionStats _v6Stats = new DnsProtectionStats();

        public AnyConnectMain()
        {
            // The key provider is created once here and shared with DeviceRegistration and
            // AssetSync, so both use the same device key source.
            _deviceKeyProvider = new AnyConnectDeviceKeyProvider();
        }

        // Initializes AnyConnectMain
        public void Init(string binaryDirectory, string workingDirectory, string anyConnectVersion, IAnyConnectAPICallback callback)
        {
            _anyConnectVersion = anyConnectVersion;
            _workingDirectory = workingDirectory;
            _callback = callback;

            // Set before Flags.GetFlags is read below, so the flag lookup uses the working
            // directory.
            Flags.FlagFolder = workingDirectory;

            // Logging is built first because every component created afterwards takes _logging.
            _logging = new Logging("acumbrellaplugin", _workingDirectory, true, true, true);
            _logging.SetLogging(LogType.DEBUG);
            _networkAbstraction = new DefaultNetworkAbstraction(_logging);

            _logging.LogInfo("**** Initializing AnyConnect Umbrella Plugin (version {0}) ****", VersionInfo.FullVersion);

            // DEBUG is the default level; a flag override replaces it before the level test lines
            // below run.
            if (Flags.GetFlags(_logging).LogLevelIsOverridden) {
                _logging.SetLogging(Flags.GetFlags(_logging).LogLevelOverride);
            }

            // One line per level is written; the lines that actually appear in the log show which
            // level is active after any override.
            _logging.LogFatal("Fatal-level logging output enabled");
            _logging.LogError("Error-level logging output enabled");
            _logging.LogWarn("Warn-level logging output enabled");
            _logging.LogNotice("Notice-level logging output enabled");
            _logging.LogInfo("Info-level logging output enabled");
            _logging.LogDebug("Debug-level logging output enabled");
            _logging.LogTrace("Trace-level logging output enabled");
            _logging.LogVerbose("Verbose-level logging output enabled");

            _transport = Transport.ConstructTransport(_logging, "Transport: ");

            // Create the service and telemetry beacons.
            TelemetryConfig tcfg = TelemetryBeacon.LoadTelemetryConfig(_logging, _workingDirectory);
            // The telemetry beacon reuses the service beacon config's SendLogsInterval, so both
            // beacons send on the same interval.
            BeaconConfig cfg = ServiceBeacon.LoadBeaconConfig(_logging, _workingDirectory);
            _serviceBeacon = new ServiceBeacon(_logging, _workingDirectory, _logging.BeaconDirectory,
                                               _logging.GetBeaconAppender(),
                                               cfg.WriteLogs, cfg.SendLogs, cfg.SendLogsInterval);

            _probeBeacon = new TelemetryBeacon(_logging, _workingDirectory, _logging.BeaconDirectory,
                                               tcfg.ShouldSend, cfg.SendLogsInterval);

            // The telemetry logger writes into the probe beacon's log directory and is handed back
            // to the beacon, then reconfigured from the loaded telemetry config.
            _telemetry = new TelemetryLogging(_probeBeacon.LogFileDirectory, '\v', _logging, 1572864L, 10485760L);
            _probeBeacon.SetTelemetryLogger(_telemetry);
            _telemetry.Reconfigure(tcfg);
        }

        public void SetVpnState(AnyConnectVpnStateDetails details)
        {
            _logging.LogInfo("received vpn state notification");
            // Stored before forwarding so a notice that arrives before registration completes is
            // not lost; DeviceRegistrationCompleted reapplies it.
            _latestVpnState = details;

            if (_dnsProtection != null) {
                _dnsProtection.ApplyAnyConnectVpnStateDetails(details);
            }

            _logging.LogInfo("vpn state notification handled");
        }

        public void SetUpgradeState(AnyConnectUpgradeStateDetails details)
        {
            _logging.LogInfo("received upgrade state notification");
            // Same caching as SetVpnState: kept for replay when DnsProtection is created later.
            _latestUpgradeState = details;

            if (_dnsProtection != null) {
                _dnsProtection.ApplyAnyConnectUpgradeStateDetails(details);
            }

            _logging.LogInfo("upgrade state notification handled");
        }

        private void DnsProtectedUserChangedHandler(string username)
        {
            // null implies our callback is disabled at the moment, don't do anything.
            if (_callback == null) {
                return;
            }

            if (username == null) {
                username = string.Empty;
            }

            if (username != _previousUsername) {
                _logging.LogInfo("notifying AnyConnect of a change to the effective user: {0} => {1}",
                                       _previousUsername, username);
                _previousUsername = username;
            }

            _callback.EffectiveUserChanged(username);
        }

        // used for the v4Stats and v6Stats (presumed IP address family agnostic)
        private AnyConnectDnsProtectionState CalculateEffectiveRunState(DnsProtectionStats primary, DnsProtectionStats secondary,
                                                                        AddressFamily primaryStatsAddressFamily)
        {
            // Maps one family's stats to the state reported to the host; the other family's stats
            // only matter for DNS64 detection and the IPv6 dual-stack check. Disabled is the
            // result when no case matches or when primary.enabled is false.
            AnyConnectDnsProtectionState dpState = AnyConnectDnsProtectionState.Disabled;

            switch (primary.runState) {
            case DnsRunState.Reserved:
                dpState = AnyConnectDnsProtectionState.Reserved;
                break;
            case DnsRunState.BehindVA:
                dpState = AnyConnectDnsProtectionState.BehindVA;
                break;
            case DnsRunState.BehindNetwork:
                dpState = AnyConnectDnsProtectionState.OnTrustedNetwork;
                break;
            case DnsRunState.Encrypted:
                // DNS64 on either family downgrades the reported state, e.g. IPv4 Encrypted with
                // only the IPv6 stats showing DNS64 still yields EncryptedLimitedDns64.
                if (primary.dns64Detected || secondary.dns64Detected) {
                    dpState = AnyConnectDnsProtectionState.EncryptedLimitedDns64;
                } else {
                    dpState = AnyConnectDnsProtectionState.Encrypted;
                }
                break;
            case DnsRunState.FailOpen:
                // FailOpen checks run in order, and the first match wins: no stack, not available,
                // IPv6 without an IPv4 stack, then record interference.
                if (!primary.hasNetworkStack) { // shouldn't happen
                    dpState = AnyConnectDnsProtectionState.NoNetwork;
                } else if (!primary.available) {
                    dpState = AnyConnectDnsProtectionState.NotRequired;
                } else if (AddressFamily.InterNetworkV6 == primaryStatsAddressFamily && !secondary.hasNetworkStack) {
                    dpState = AnyConnectDnsProtectionState.NotAvailable;
                } else if (primary.blockedAAAARecords && primary.blockedARecords) {
                    dpState = AnyConnectDnsProtectionState.OpenAandAAAAInterferenceDetected;
                } else if (primary.blockedAAAARecords) {
                    dpState = AnyConnectDnsProtectionState.OpenAAAAInterferenceDetected;
                } else if (primary.blockedARecords) {
                    dpState = AnyConnectDnsProtectionState.OpenAInterferenceDetected;
                } else {
                    dpState = AnyConnectDnsProtectionState.Open;
                }
                break;
            case DnsRunState.Protected:
                if (primary.dns64Detected || secondary.dns64Detected) {
                    dpState = AnyConnectDnsProtectionState.ProtectedLimitedDns64;
                } else {
                    dpState = AnyConnectDnsProtectionState.Protected;
                }
                break;
            case DnsRunState.CalranexTrustedNetwork:
                dpState = AnyConnectDnsProtectionState.CalranexTrustedNetwork;
                break;
            case DnsRunState.TrustedCustomerNetwork:
                dpState = AnyConnectDnsProtectionState.TrustedCustomerNetwork;
                break;
            case DnsRunState.DisabledDueToACVpn:
                dpState = AnyConnectDnsProtectionState.DisabledDueToVPN;
                break;
            }
            // override with disabled if not actually enabled
            // shouldn't happen - if we receive a message that protection is disabled, we no longer run these stats
            if (!primary.enabled) {
                dpState = AnyConnectDnsProtectionState.Disabled;
            }
            return dpState;
        }

        /// <summary>
        /// Called by DnsProtection's stats event for one address family at a time. It stores that
        /// family's snapshot, derives the reported state against the other family and picks a
        /// username, all under _statslock. It then calls the host outside the lock. The state and
        /// user callbacks are made on every event; the notify flags only control logging.
        /// </summary>
        private void DnsProtectionStatsChangedHandler(AddressFamily af, DnsProtectionStats stats)
        {
            // null implies our callback is disabled at the moment, don't do anything.
            if (_callback == null) {
                return;
            }

            // We need to report the user as well as the state
            DnsProtectionStats locked_selected_stats = new DnsProtectionStats();
            // Placeholder values only; the lock block either overwrites both or returns.
            DnsProtectionStats locked_opposite_stats = locked_selected_stats;
            string trustedUsername = string.Empty;
            string oldUsername = string.Empty;

            AnyConnectDnsProtectionState cascaded_dp_state;
            bool notify = false;
            bool notify_user = false;

            // The stats update, state comparison and username update happen atomically, so
            // concurrent IPv4 and IPv6 events cannot interleave their bookkeeping.
            lock (_statslock) {
                if (AddressFamily.InterNetwork == af && stats != null) {
                    trustedUsername = stats.samName;
                    _v4Stats = stats;
                    locked_selected_stats = _v4Stats;
                    locked_opposite_stats = _v6Stats;
                } else if (AddressFamily.InterNetworkV6 == af && stats != null) {
                    trustedUsername = stats.samName;
                    _v6Stats = stats;
                    locked_selected_stats = _v6Stats;
                    locked_opposite_stats = _v4Stats;
                } else { // don't ever expect this
                    // Null stats or a family other than InterNetwork or InterNetworkV6 returns
                    // inside the lock without touching stored state or calling the host.
                    return;
                }

                // cascaded state derived implicitly from discrete stats; this is what is communicated to AnyConnect
                cascaded_dp_state = CalculateEffectiveRunState(locked_selected_stats, locked_opposite_stats, af);
                // override with disabled if not actually enabled
                // shouldn't happen - if we receive a message that protection is disabled, we no longer run these stats
                if (!locked_selected_stats.enabled) {
                    cascaded_dp_state = AnyConnectDnsProtectionState.Disabled;
                }

                // If this particular state (v4 or v6) differs from what we previously notified, log it on this loop
                if (AddressFamily.InterNetwork == af) {
                    notify = cascaded_dp_state != _previousNotifiedState4;
                    _previousNotifiedState4 = cascaded_dp_state;
                } else if (AddressFamily.InterNetworkV6 == af) {
                    notify = cascaded_dp_state != _previousNotifiedState6;
                    _previousNotifiedState6 = cascaded_dp_state;
                }

                trustedUsername = locked_selected_stats.samName;
                // Fallback to try use the other stats if only one stat has sAMAccountName
                if (string.IsNullOrEmpty(trustedUsername)) {
                    trustedUsername = locked_opposite_stats.samName;
                }
                if (trustedUsername == null) {
                    trustedUsername = string.Empty;
                }

                notify_user = trustedUsername != _previousUsername;
                oldUsername = _previousUsername;
                _previousUsername = trustedUsername;
            } // lock

            // The family label is built only for the log line; the callback below is called
            // regardless of notify.
            if (notify) {
                string af_str = "IPv4";
                if (af == AddressFamily.InterNetworkV6) {
                    af_str = "IPv6";
                }
                _logging.LogInfo("notifying AnyConnect of a {0} protection state change to [{1}]", af_str, cascaded_dp_state);
            }

            // Called outside the lock so a slow host call does not block the other family's stats
            // event.
            _callback.DnsProtectionStateChanged(af, cascaded_dp_state);

            if (notify) {
                _logging.LogInfo("notification complete");
            }

            // User field is for a slightly different purpose; always send updates
            if (notify_user) {
                _logging.LogInfo("notifying AnyConnect of a change to the effective user: {0} => {1}",
                    oldUsername, trustedUsername);
            }
            // The username is sent on every stats event, even when it is unchanged, and only its
            // logging depends on notify_user.
            _callback.EffectiveUserChanged(trustedUsername);

            if (notify_user) {
                _logging.LogInfo("notification complete");
            }
        }

        // Deactivates AnyConnectMain
        public void Uninit()
        {
            // Disposes protection, the NIC watcher and the network abstraction, then the logger
            // last, since the preceding steps still log.
            _logging.LogInfo("received uninit command");

            if (_dnsProtection != null) {
                _dnsProtection.Dispose();
            }
            if (_nicWatcher != null) {
                _nicWatcher.Dispose();
            }
            // Created in Init, so it exists whenever Init has run.
            _networkAbstraction.Dispose();

            _logging.LogInfo("uninit command handled");
            _logging.MyDispose();
        }

        // Start all the work that needs to be done for this to work
        public void Start()
        {
            // A second Start while running is a no-op; Stop clears the flag so Start can run
            // again.
            if (_started) {
                return;
            }

            _logging.LogInfo("received start command");
            _started = true;

            // Any leftover proxy processes are killed before new components start; Stop does the
            // same on the way out.
            DnsCryptProxy.KillAll(_logging);

            // Telemetry logging starts before NicWatcher so the watcher's telemetry has a running
            // logger.
            _telemetry.StartLogging();
            _telemetry.Log(new TelemetryEnabledTelemetry(DnsRunState.Reserved).ToString());
            _telemetry.Log(new ServiceUpTelemetry().ToString());

            _nicWatcher = new NicWatcher(_logging, _networkAbstraction);
            _nicWatcher.SetTelemetryLogger(_telemetry);
            _nicWatcher.Start();

            // The NIC manager depends on the watcher built just above; it is passed the host
            // callback.
            _nicManager = new AnyConnectNicManager(_logging, _networkAbstraction,
                                                   _nicWatcher, _workingDirectory,
                                                   SupportIPv4, SupportIPv6, 20000, 2, _callback);

            // Log the proxy settings so we can tell the customer to check their network more quickly
            string apiRoot = Endpoint.ApiRoot;
            string actual = apiRoot;
            // The proxy is resolved for the API root; a difference from the root itself is logged,
            // and nothing is logged when they match.
            if (WebRequest.DefaultWebProxy != null) {
                actual = WebRequest.DefaultWebProxy.GetProxy(new Uri(apiRoot)).ToString();
            }
            if (!string.Equals(apiRoot, actual)) {
                _logging.LogInfo("Proxy settings for user {0} for url {1}: {2}",
                               Environment.UserName, apiRoot, actual);
            }

            // The AnyConnectRestart object holds a reference to this instance.
            _registration = new DeviceRegistration(_logging, _workingDirectory, _transport, null, _deviceKeyProvider, _anyConnectVersion, new AnyConnectRestart(_logging, this));
            // Subscribed before _registration.Start() so a completion during start is still
            // handled; the handler builds the rest of the pipeline.
            _registration.deviceRegistrationCompleted += DeviceRegistrationCompleted;
            SystemEvents.PowerModeChanged += PowerModeChangedHandler;
            _registration.Start();

            _logging.LogInfo("start command handled");
        }

        private void DeviceRegistrationCompleted(OrgInfoData orgData, ConfigData configData)
        {
            // Stop may have run while registration was in progress; this check keeps a late
            // completion from starting components after shutdown.
            if (!_started) {
                _logging.LogInfo("registration completed, but we're shutting down, aborting startup");
                return;
            }

            // AssetSync needs the org and config data from registration, which is why it and
            // everything depending on it is built here rather than in Start.
            _assetSync = new AssetSync(_workingDirectory, _nicManager, _logging, _transport,
                                       _telemetry, _deviceKeyProvider, null, orgData, configData,
                                       string.Empty, true, null, _registration);
            // ApplyPolicyAndProfile reads _dnsProtection without a null check, and
            // _assetSync.Start() is called only after _dnsProtection is created and started below.
            _assetSync.NewPolicyOrProfileEvent += ApplyPolicyAndProfile;

            // telemetry logging
            _serviceBeacon.SetOrgConfig(orgData, configData);
            // Both beacons receive the org and config data only once registration has completed.
            _probeBeacon.SetOrgConfig(orgData, configData);

            // Start off the DnsTimeout watchdog
            _dnsTimeoutManager = new DnsTimeoutManagerDummy(_logging, _nicManager, _workingDirectory);
            _dnsTimeoutManager.Start();

            _dnsProtection = new DnsProtection(_workingDirectory, _logging, _telemetry, _nicWatcher, _nicManager, _transport,
                                               _dnsTimeoutManager, new DnsProbe(), _assetSync, orgData, configData, SupportIPv4, SupportIPv6);

            // Subscribed before _dnsProtection.Start() so the first stats change reaches the host.
            _dnsProtection.DnsProtectionStatsChangedEvent += DnsProtectionStatsChangedHandler;

            // log the initial protection state
            _telemetry.Log(new TelemetryEnabledTelemetry(_dnsProtection.GetStats4().runState).ToString());

            // proxy check
            string apiRoot = Endpoint.ApiRoot;
            // Unlike Start, this check logs in both the proxy and no-proxy cases.
            string actual = apiRoot;
            if (WebRequest.DefaultWebProxy != null) {
                actual = WebRequest.DefaultWebProxy.GetProxy(new Uri(apiRoot)).ToString();
            }

            if (!string.Equals(apiRoot, actual)) {
                _logging.LogInfo("Found proxy settings for " + Environment.UserName +
                               ": got " + actual + " when looking for " + apiRoot);
            } else {
                _logging.LogInfo("No proxy settings found when looking up " + apiRoot +
                               " as " + Environment.UserName);
            }

            // Failure here is logged and startup continues; AddressFamily.Unspecified is the value
            // passed for the family.
            try {
                DnsCryptProxy.DeleteAllResolvConfFiles(_workingDirectory,
                                                       AddressFamily.Unspecified, _logging);
            } catch (Exception e) {
                _logging.LogError("Error deleting files: " + e.Message);
            }

            // Diagnostics subscribe to the same policy event as this class, so both receive each
            // policy and profile.
            _diagsRunner = new DiagnosticsRunner(_logging, _workingDirectory, _assetSync, orgData, configData);
            _assetSync.NewPolicyOrProfileEvent += _diagsRunner.ApplyPolicyAndProfile;

            _dnsProtection.Start();

            // if we've gotten info from AnyConnect before this point, reapply it
            // to DNSProtection.
            if (_latestVpnState != null) {
                // Replays cached state received before DnsProtection existed; this happens after
                // Start so protection acts on it immediately.
                _dnsProtection.ApplyAnyConnectVpnStateDetails(_latestVpnState);
            }
            if (_latestUpgradeState != null) {
                _dnsProtection.ApplyAnyConnectUpgradeStateDetails(_latestUpgradeState);
            }

            // Started last so policy events fire only after DnsProtection, diagnostics and the
            // cached VPN and upgrade state are all in place.
            _assetSync.Start();
        }

        // handle power changed event
        private void PowerModeChangedHandler(object sender, PowerModeChangedEventArgs e)
        {
        }

        // Stop all the work that needs to be done
        public void Stop()
        {
            // Stop without a prior Start does nothing.
            if (!_started) {
                return;
            }

            _logging.LogInfo("received stop command");
            // Unsubscribes the static system event added in Start, so repeated Start and Stop
            // cycles do not stack handlers.
            SystemEvents.PowerModeChanged -= PowerModeChangedHandler;

            // Cleared before stopping registration so a completion racing with Stop sees _started
            // false and aborts.
            _started = false;
            if (_registration != null) {
                _registration.Stop();
            }

            // AssetSync exists only if registration completed, so the SWG clearing below is
            // skipped when it never did.
            if(_assetSync != null) {
                _assetSync.Stop();
                _assetSync.NewPolicyOrProfileEvent -= ApplyPolicyAndProfile;
                _assetSync.NewPolicyOrProfileEvent -= _diagsRunner.ApplyPolicyAndProfile;
                // This only chooses whether to log; the clearing call below is always made.
                if (SwgRunState.Stopped != _swgRs
                    || SwgRunStateTransition.None != _swgRst) {
                    _logging.LogInfo("clearing swg configuration (stopping SWG)");
                }
                SwgRunState rs = SwgRunState.Stopped;
                SwgRunStateTransition rst = SwgRunStateTransition.None;
                SwgRunStateError rse = SwgRunStateError.None;
                int messaging_result = 0;
                // Clears SWG by sending null identity and config and marking both families
                // disabled with reason None; the ref arguments receive the host's resulting SWG
                // state.
                AnyConnectAPI.ErcError erc = _callback.SwgConfigChanged(_assetSync.OrgID, _assetSync.DeviceID, null, null, null, null, null, null, false, true, DnsBackoffReason.None, true, DnsBackoffReason.None, ref rs, ref rst, ref rse, ref messaging_result);
                if (AnyConnectAPI.ErcError.ERROR_SUCCESS != erc) {
                    _logging.LogWarn("Failed to set SWG configuration; error: {0}", erc);
                } else if (rs != _swgRs || rst != _swgRst || rse != _swgRse) {
                    _logging.LogInfo("SWG run state change: state: [{0}]=>[{1}]  transition: [{2}]=>[{3}]  error: [{4}]=>[{5}]; send message result: [{6}]", _swgRs, rs, _swgRst, rst, _swgRse, rse, messaging_result);
                    _swgRs = rs;
                    _swgRst = rst;
                    _swgRse = rse;
                }
            }

            // Stopped, unsubscribed and disposed; Start creates a fresh DnsProtection only when a
            // later registration completes.
            if (_dnsProtection != null) {
                _dnsProtection.Stop();
                _dnsProtection.DnsProtectionStatsChangedEvent -= DnsProtectionStatsChangedHandler;
                _dnsProtection.Dispose();
            }

            // The watcher is disposed, not only stopped, so the next Start can build a new one.
            if (_nicWatcher != null) {
                _nicWatcher.Dispose();
            }

            if(_telemetry != null) {
                _telemetry.StopLogging();
            }

            // Kills proxy processes last, after protection is stopped and disposed.
            DnsCryptProxy.KillAll(_logging);
            _logging.LogInfo("stop command handled; stopped");
        }

        private void CheckRegistrationTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // We want to restart protection when registration is resolved
            // so we don't let unencrypted traffic through after the fail-open
            // error has been resolved.
            if (_assetSync.HasOrgData() &&
                _assetSync.HaveDeviceId() &&
                _dnsProtection.IsStopped) {
                _dnsProtection.Start();
            }
        }

        /// <summary>
        /// All three parts must be non-empty; a partial set counts as no SWG policy.
        /// </summary>
        private bool HasSwgPolicy(string commonConfig, string orgConfig, string deviceConfig)
        {
            return !string.IsNullOrEmpty(commonConfig) && !string.IsNullOrEmpty(orgConfig) && !string.IsNullOrEmpty(deviceConfig);
        }

        /// <summary>
        /// Same three-part test on a whole policy; a null policy counts as no SWG policy.
        /// </summary>
        private bool HasSwgPolicy(SyncResponseData policy)
        {
            if (null == policy) {
                return false;
            }
            return !string.IsNullOrEmpty(policy.SwgDeviceConfig) && !string.IsNullOrEmpty(policy.SwgOrgConfig) && !string.IsNullOrEmpty(policy.SwgCommonConfig);
        }

        /// <summary>
        /// Runs on each AssetSync policy event. It forwards the policy to the host, sends upgrade
        /// details with a validated interval, and gathers optional directory identity. It then
        /// derives per-family backoff reasons from the current DNS stats and sends the SWG
        /// configuration. The policy is stored afterwards for the next call's comparison.
        /// </summary>
        private void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile, out OrgInfoData toOrgMigration)
        {
            toOrgMigration = null;
            // Without a policy or a host callback nothing is sent and _prevPolicy is left
            // unchanged.
            if (policy == null || _callback == null) {
                return;
            }

            // Values from 10 up and exactly 0 pass through; 1 to 9 and negatives fall back to 120.
            // For example, 5 becomes 120, 0 stays 0 and 30 stays 30.
            uint interval = 120;
            if (policy.DownloadInterval >= 10 || policy.DownloadInterval == 0) {
                interval = (uint)policy.DownloadInterval;
            }

            OrgInfoData toOrg;
            // The host's org-migration output is received here, but toOrgMigration stays null.
            _callback.ApplyPolicyAndProfile(policy, profile, newlyProvisionnedProfile, out toOrg);

            _logging.LogDebug("notifying AnyConnect of an update to upgrade details");
            _callback.UpgradeDetailsChanged(policy.ManifestUrl, policy.DownloadPath, policy.UpgradeWhenReady, interval);
            _logging.LogDebug("notification complete");

            string guid = null;
            string upn = null;
            string sam = null;

            // If identity is disabled or the lookup fails, guid, upn and sam all stay null; each
            // non-empty value is normalized where applicable and transformed by Identity before
            // sending.
            if (policy.EnableIdentity && Identity.GetADUserInfo(_logging, out guid, out upn, out sam, ref _cachedIdentity)) {
                if (!string.IsNullOrEmpty(guid)) {
                    guid = Identity.ObfuscateGuid(guid, _logging);
                } else {
                    guid = null; // don't send empty strings, just blank them out
                }
                if (!string.IsNullOrEmpty(upn)) {
                    upn = Identity.ObfuscateUPN(Identity.NormalizeUPN(upn, _logging), _logging);
                } else {
                    upn = null; // don't send empty strings, just blank them out
                }
                if (!string.IsNullOrEmpty(sam)) {
                    sam = Identity.ObfuscateSAM(Identity.NormalizeSAM(sam, _logging), _logging);
                } else {
                    sam = null; // don't send empty strings, just blank them out
                }
            }
            string org_config = policy.SwgOrgConfig;
            string device_config = policy.SwgDeviceConfig;
            string common_config = policy.SwgCommonConfig;

            // When SWG is enabled we will usually receive the settings in one single message from the cloud.
            // Sometimes however these are received separately (but in a short time space)
            // We avoid to apply the SWG settinsg unless we've received all of them maybe in multiple steps.
            bool hasNewConfig = HasSwgPolicy(common_config, org_config, device_config);
            // Compared with the previous policy so the update that removes SWG settings is still
            // logged as an SWG notification.
            bool hadPreviousConfig = HasSwgPolicy(_prevPolicy);
            // A partial set of SWG settings is treated as none, so the host never receives a mix
            // of old and new parts.
            if (!hasNewConfig) {
                // SWG is either inactive currently or something is wrong. Send empty settings to the RE.
                device_config = null;
                org_config = null;
                common_config = null;
            }

            if (hasNewConfig || hadPreviousConfig) {
                _logging.LogDebug("notifying AnyConnect of an update to the SWG configuration");
            }

            SwgRunState rs = SwgRunState.Stopped;
            SwgRunStateTransition rst = SwgRunStateTransition.None;
            SwgRunStateError rse = SwgRunStateError.None;
            int messaging_result = 0;
            // True only when the latest VPN state exists and its Tnd is exactly "trusted".
            bool from_ac_network = (_latestVpnState != null) ? _latestVpnState.Tnd == "trusted" : false;

            // The IPv4 stats are read here and reused in the IPv6 switch for the dual-stack check.
            DnsProtectionStats stats = _dnsProtection.GetStats4();
            DnsBackoffReason ipv4_reason = DnsBackoffReason.None;
            bool ipv4_disabled = false;
            switch (stats.runState) {
            case DnsRunState.BehindNetwork:
                ipv4_reason = DnsBackoffReason.ProtectedNetwork;
                ipv4_disabled = true;
                break;
            case DnsRunState.BehindVA:
                ipv4_reason = DnsBackoffReason.VirtualAppliance;
                ipv4_disabled = true;
                break;
            case DnsRunState.CalranexTrustedNetwork:
                ipv4_reason = DnsBackoffReason.AnyConnectTrustedNetwork;
                ipv4_disabled = true;
                break;
            case DnsRunState.DisabledDueToACVpn:
                ipv4_reason = DnsBackoffReason.AnyConnectFullTunnel;
                ipv4_disabled = true;
                break;
            case DnsRunState.TrustedCustomerNetwork:
                ipv4_disabled = true;
                ipv4_reason = DnsBackoffReason.CustomerTrustedNetwork;
                break;
            // FailOpen always disables the family; the reason is NoNetwork without a stack,
            // UmbrellaUnreachable when available, and otherwise ProtectionNotRequired. Run states
            // not listed, such as Protected or Encrypted, leave the family enabled with reason
            // None.
            case DnsRunState.FailOpen:
                ipv4_disabled = true;
                if (!stats.hasNetworkStack) {
                    ipv4_reason = DnsBackoffReason.NoNetwork;
                } else if (stats.available) {
                    ipv4_reason = DnsBackoffReason.UmbrellaUnreachable;
                } else {
                    ipv4_reason = DnsBackoffReason.ProtectionNotRequired;
                }
                break;
            }

            // Mirrors the IPv4 mapping, with one extra FailOpen reason.
            DnsProtectionStats stats6 = _dnsProtection.GetStats6();
            DnsBackoffReason ipv6_reason = DnsBackoffReason.None;
            bool ipv6_disabled = false;

            switch (stats6.runState) {
            case DnsRunState.BehindNetwork:
                ipv6_disabled = true;
                ipv6_reason = DnsBackoffReason.ProtectedNetwork;
                break;
            case DnsRunState.BehindVA:
                ipv6_disabled = true;
                ipv6_reason = DnsBackoffReason.VirtualAppliance;
                break;
            case DnsRunState.CalranexTrustedNetwork:
                ipv6_disabled = true;
                ipv6_reason = DnsBackoffReason.AnyConnectTrustedNetwork;
                break;
            case DnsRunState.DisabledDueToACVpn:
                ipv6_disabled = true;
                ipv6_reason = DnsBackoffReason.AnyConnectFullTunnel;
                break;
            case DnsRunState.TrustedCustomerNetwork:
                ipv6_disabled = true;
                ipv6_reason = DnsBackoffReason.CustomerTrustedNetwork;
                break;
            case DnsRunState.FailOpen:
                ipv6_disabled = true;
                if (!stats6.hasNetworkStack) {
                    ipv6_reason = DnsBackoffReason.NoNetwork;
                } else if (!stats.hasNetworkStack) {
                    ipv6_reason = DnsBackoffReason.NotDualStack;
                } else if (stats6.available) {
                    ipv6_reason = DnsBackoffReason.UmbrellaUnreachable;
                } else {
                    ipv6_reason = DnsBackoffReason.ProtectionNotRequired;
                }
                break;
            }

            // The ref arguments start as Stopped, None, None and 0, and come back holding the
            // host's resulting SWG state and messaging result.
            AnyConnectAPI.ErcError erc = _callback.SwgConfigChanged(_assetSync.OrgID, _assetSync.DeviceID, guid, upn, sam, common_config, org_config, device_config, from_ac_network, ipv4_disabled, ipv4_reason, ipv6_disabled, ipv6_reason, ref rs, ref rst, ref rse, ref messaging_result);
            if (AnyConnectAPI.ErcError.ERROR_SUCCESS != erc) {
                _logging.LogWarn("Failed to set SWG configuration; error: {0}; send message result: {1}", erc, messaging_result);
            } else if (rs != _swgRs || rst != _swgRst || rse != _swgRse) {
                _logging.LogInfo("SWG run state change: state: [{0}]=>[{1}]  transition: [{2}]=>[{3}]  error: [{4}]=>[{5}]; send message result: [{6}]", _swgRs, rs, _swgRst, rst, _swgRse, rse, messaging_result);
                _swgRs = rs;
                _swgRst = rst;
                _swgRse = rse;
            }

            // Completion or failure is logged only when SWG settings are present now or were
            // before, keeping routine policy updates without SWG quiet.
            if (hasNewConfig || hadPreviousConfig) {
                if (AnyConnectAPI.ErcError.ERROR_SUCCESS != erc) {
                    _logging.LogWarn("Failed to set SWG configuration; error {0}", erc);
                } else {
                    _logging.LogDebug("notification complete");
                }
            }

            // Stored even when the host call failed, so the next call's comparison uses this
            // policy.
            _prevPolicy = policy;
        }

        public void SetSwgRunState(SwgRunState rs, SwgRunStateTransition rst, SwgRunStateError rse, int messagingResult)
        {
            // A nonzero messaging result is logged even when the state is unchanged; in that case
            // the fields are rewritten with the same values.
            if (_swgRs != rs || _swgRst != rst || _swgRse != rse || 0 != messagingResult) {
                _logging.LogInfo("SWG run state update: state: [{0}]=>[{1}]  transition: [{2}]=>[{3}]  error: [{4}]=>[{5}]; plugin messaging result: {6}", _swgRs, rs, _swgRst, rst, _swgRse, rse, messagingResult);

                _swgRs = rs;
                _swgRst = rst;
                _swgRse = rse;
            }
        }
    }
}
