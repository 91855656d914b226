// AssetSync.cs
// syncs policy and roaming profile data with the Umbrella cloud

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Timers;
using System.Threading;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Globalization;


#nullable enable

namespace Core
{
    public class AssetSync
    {
        /// <summary>
        /// Name of the cached copy of the last live sync response in the working directory; only
        /// the first sync attempt of an instance reads it, and each sync that got a live response
        /// rewrites it.
        /// </summary>
        private const string SYNC_LATEST_JSON = "sync-latest.json";
        /// <summary>
        /// Local telemetry config file in the working directory; when ReadTelemetryConfig returns
        /// non-null for it, that config replaces the one from the cloud response in full.
        /// </summary>
        private const string TELEMETRY_CONFIG = "telemetry-config.json";

        private readonly Logging _logger;
        private readonly TelemetryLogging _telemetryLogger;

        /// <summary>
        /// Handler signature for NewPolicyOrProfileEvent; a handler that sets toOrgMigration to
        /// non-null makes later syncs post to that organization's endpoint instead of the
        /// configured one.
        /// </summary>
        public delegate void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile, out OrgInfoData toOrgMigration);
        public delegate void RestartWithMessage(bool succeeded, bool restart, string oldOrganizationId, string newOrganizationId);

        /// <summary>
        /// Null until a profile is loaded from RoamingProfile.json in Start or created by
        /// CloudRegisterIpBlockProfile; a null profile counts as none for provisioning.
        /// </summary>
        public RoamingDeviceProfileResponseData RoamingProfile => _roamingProfile;

        /// <summary>
        /// Raised on the work thread after each successful sync unless Stop has been called;
        /// subscribers are invoked one by one, so a handler that throws does not keep later
        /// handlers from running.
        /// </summary>
        public event ApplyPolicyAndProfile? NewPolicyOrProfileEvent;

        /// <summary>
        /// Set from outside and ORed with the upgrade stats provider's readiness into the
        /// UpgradeReady field posted with each sync.
        /// </summary>
        public bool AnyConnectUpgradeIsReady { get; set; }
        
        /// <summary>
        /// Runs the initial sync from Start and every sync queued by the timer or ForceSynchronize,
        /// plus the ContinueVerify task queued during an organization migration.
        /// </summary>
        private readonly WorkThread _workthread;
        /// <summary>
        /// Starts with a 30 second period and is only started after the first sync in Start
        /// finishes; each successful sync may change its Interval from the response or a flag
        /// override.
        /// </summary>
        private readonly ManagedTimer _syncTimer;
        /// <summary>
        /// ApplyPolicy is called on this once, after the first successful sync; it may be null, in
        /// which case that step is skipped.
        /// </summary>
        private readonly IServiceRecoveryModifier? _serviceStartModifier;

        private readonly ConfigData _config;
        private readonly OrgInfoData _orgInfo;
        private readonly INicManager? _nicManager;
        private readonly ITransport _transport;
        /// <summary>
        /// Set after construction through SetDnsMetricsProvider; the sync helper reads it without a
        /// null check, so it has to be set before Start runs the first sync.
        /// </summary>
        private IDnsProtectionStatsProvider? _dnsStatsProvider;
        /// <summary>
        /// Optional; while null, only AnyConnectUpgradeIsReady decides the UpgradeReady value sent
        /// to the cloud.
        /// </summary>
        private IUpgradeStatsProvider? _upgradeStatsProvider;
        /// <summary>
        /// An empty value picks the other product name for the user agent, the "roaming" origin
        /// type name in profile requests, and skips the VPN hostname check in
        /// ShouldProvisionRoamingProfile.
        /// </summary>
        private string _anyConnectVersion;

        private IDeviceKeyProvider _deviceKeyProvider;
        /// <summary>
        /// Count of syncs queued but not yet started: it rises when a sync is scheduled and falls
        /// when workthread_Synchronize begins, which lets a timer tick see that one is already
        /// pending.
        /// </summary>
        private int _syncScheduleCount;

        // persistent storage for AssetSync results
        private readonly string _workingDirectory;

        /// <summary>
        /// Starts as "enabled" and is replaced by each sync response's StatLogging value when it
        /// differs.
        /// </summary>
        private string _lastStatLogging = "enabled";

        /// <summary>
        /// Sorted allowlist from the last response that changed it; compared element by element to
        /// decide whether allowlist.txt must be rewritten.
        /// </summary>
        private List<string> _lastAllowlist = new List<string>();
        /// <summary>
        /// Only tracked so that a change in the response's NetworkDisable value gets logged once.
        /// </summary>
        private bool _lastNetworkDisable;

        /// <summary>
        /// Keeps the last non-null beacon config; a response without one leaves the previous value
        /// in place.
        /// </summary>
        private BeaconConfig? _lastBeaconConfig;
        private string _supportEmail = "support@provider.example";
        /// <summary>
        /// Telemetry config from the most recent sync, after any local override; null or
        /// ShouldWrite false leads the sync to log the disabled event before Reconfigure is given
        /// this value.
        /// </summary>
        private TelemetryConfig? _lastTelemetryConfig = null;

        /// <summary>
        /// True in IP protection mode; required both for provisioning a roaming profile and for the
        /// reprovision checks past the first one in ShouldProvisionRoamingProfile.
        /// </summary>
        private bool _supportIpProtection = false;
        private RoamingDeviceProfileResponseData? _roamingProfile;
        private bool _registrationInProgress;
        /// <summary>
        /// After a failed profile creation, CloudRegisterIpBlockProfile refuses attempts until this
        /// time; MinValue means no block is active.
        /// </summary>
        private DateTime _registrationBlockExpiry = DateTime.MinValue;
        /// <summary>
        /// Consecutive failed profile creations, capped at 15; the same number is the block length
        /// in minutes.
        /// </summary>
        private int _registrationFailureCount;
        /// <summary>
        /// Guards the one-time call to the service start modifier after the first successful sync.
        /// </summary>
        private bool _firstSyncCompleted = false;
        /// <summary>
        /// Instance flag, distinct from the static _firstTime below: true until the first sync
        /// attempt, which tries the cached sync-latest.json before the network.
        /// </summary>
        private bool firstTime = true;

        /// <summary>
        /// Written by Stop on the caller's thread and read on the work thread; volatile so the work
        /// thread sees the change without a lock.
        /// </summary>
        private volatile bool _stopping;

        /// <summary>
        /// Built once in the constructor from the product name, the product version and the .NET
        /// framework version, and sent on every sync POST.
        /// </summary>
        private readonly string _userAgent;

        /// <summary>
        /// Optional; while null, the DNS enable and tamper protection state changes that would ask
        /// for a restart are only logged or ignored.
        /// </summary>
        private readonly IServiceRestarter? _restarter;
        /// <summary>
        /// Set to the local time after each successful sync; MinValue means no sync has succeeded
        /// yet.
        /// </summary>
        private DateTime _lastResponseTime = DateTime.MinValue;

        /// <summary>
        /// Holds the same directory as _workingDirectory; used here for Config.json and for the
        /// device display name in profile requests.
        /// </summary>
        private string  _workingDir;
        /// <summary>
        /// Migration target returned by a policy handler; once set, each sync posts to that
        /// organization's endpoint, and a successful post then finishes or continues the migration.
        /// </summary>
        private OrgInfoData? _toOrgMigration = null;
        /// <summary>
        /// May be null when built by test code; it is only read on the migration path, after a
        /// handler has set a target organization.
        /// </summary>
        private DeviceRegistration _deviceRegistration;

        public AssetSync(string workingDirectory, INicManager nicManager, Logging log,
            ITransport transport, TelemetryLogging telemetryLogging, IDeviceKeyProvider deviceKeyProvider,
            IServiceRecoveryModifier serviceStartModifier, OrgInfoData orgInfo,
            ConfigData config, string anyConnectVersion = "", bool supportIpProtection = false,
            IServiceRestarter? restarter = null, DeviceRegistration? deviceRegistration = null)
        {
            _workingDir = workingDirectory;
            _orgInfo = orgInfo;
            _config = config;
            _nicManager = nicManager;
            _telemetryLogger = telemetryLogging;
            _workingDirectory = workingDirectory;
            _workthread = new WorkThread(log, "asset sync thread");
            _dnsStatsProvider = null;
            _anyConnectVersion = anyConnectVersion;
            _transport = transport;
            _deviceKeyProvider = deviceKeyProvider;
            _upgradeStatsProvider = null;
            _dnsStatsProvider = null;
            _supportIpProtection = supportIpProtection;
            _logger = log;
            _telemetryLogger = telemetryLogging;
            _serviceStartModifier = serviceStartModifier;
            _restarter = restarter;
            _deviceRegistration = deviceRegistration; // test code may pass in null 

            // AutoReset keeps the timer firing every period rather than once; 30000 ms is the
            // period until the cloud supplies its own.
            _syncTimer = new ManagedTimer { AutoReset = true, Interval = 30000 };
            _syncTimer.Elapsed += (sender, arguments) => syncTimer_Elapsed(sender, arguments);

            string runtimeVersion;
            string frameworkVersion;

            // Only frameworkVersion is used, as the .Net part of the user agent string.
            DotNetVersionCheck.GetDotNetFrameworkVersion(out runtimeVersion, out frameworkVersion);
            var productVersion = VersionInfo.FullVersion;
            // The product name depends only on whether an anyConnectVersion was passed in; the
            // resulting agent has the form name/version (Windows) .Net/framework.
            string productName = string.IsNullOrEmpty(_anyConnectVersion) ? "Win-ERC" : "Win-AnyConnect";

            _userAgent = $"{productName}/{productVersion} (Windows) .Net/{frameworkVersion}";
        }
        
        // SYNC-TASK
        private void syncTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            _logger.LogDebug("Entering syncTimer_Elapsed. _syncScheduleCount : {0}", _syncScheduleCount);
            // Increment and test happen in one atomic step: a count of 0 becomes 1 and a sync is
            // queued; a tick that finds 1 already pending makes it 2, undoes that back to 1 and
            // returns without queueing.
            if (Interlocked.Increment(ref _syncScheduleCount) > 1)
            {
                _logger.LogDebug("periodic sync request ignored; there is already an asset sync request scheduled");
                Interlocked.Decrement(ref _syncScheduleCount);
                _logger.LogDebug(" Exiting syncTimer_Elapsed early. _syncScheduleCount is decremented to {0}", _syncScheduleCount);
                return;
            }

            _logger.LogDebug("scheduling asset sync");

            // The matching decrement happens when workthread_Synchronize begins, which lets the
            // next tick schedule again even while that sync is still running.
            _workthread.ScheduleTask(() => workthread_Synchronize(), "periodic asset sync");
            _logger.LogDebug("Exiting syncTimer_Elapsed. _syncScheduleCount : {0}", _syncScheduleCount);
        }
        
        // SYNC-TASK
        public void ForceSynchronize()
        {
            _logger.LogDebug("Entering ForceSynchronize. _syncScheduleCount : {0}", _syncScheduleCount);
            // Unlike the timer path, this always queues a sync even when one is pending, so the
            // count can go above 1; each queued run takes it down by one.
            Interlocked.Increment(ref _syncScheduleCount);
            _logger.LogDebug("force-scheduling asset sync");

            _workthread.ScheduleTask(() => workthread_Synchronize(), "force asset sync");
            _logger.LogDebug("Exiting ForceSynchronize. _syncScheduleCount : {0}", _syncScheduleCount);
        }

        public void SetDnsMetricsProvider(IDnsProtectionStatsProvider dnsStatsProvider)
        {
            _dnsStatsProvider = dnsStatsProvider;
        }

        public void SetUpgradeStatsProvider(IUpgradeStatsProvider upgradeStatsProvider)
        {
            _upgradeStatsProvider = upgradeStatsProvider;
        }

        // SYNC-TASK and SYNC-TIMER
        public bool Start()
        {
            // A second Start while the worker is alive is refused with false and loads nothing.
            if (_workthread.IsAlive)
            {
                return false;
            }

            // Loads the profile saved by CloudRegisterIpBlockProfile so a restarted service does
            // not ask for a new one; a read or parse failure is only logged and leaves the profile
            // null, which counts as no profile.
            var roamingProfilePath = Path.Combine(_workingDirectory, "RoamingProfile.json");
            if (File.Exists(roamingProfilePath))
            {
                try
                {
                    _roamingProfile = JSONHandler.Deserialize<RoamingDeviceProfileResponseData>(File.ReadAllText(roamingProfilePath));
                }
                catch (Exception ex)
                {
                    _logger.LogWarn("Exception while reading {0}: {1}", roamingProfilePath, ex);
                }
            }

            // The first sync runs on the worker before the timer is started, so no tick can be
            // scheduled during it; the increment here balances the decrement inside
            // workthread_Synchronize.
            _workthread.Start(() => {
                Interlocked.Increment(ref _syncScheduleCount);
                workthread_Synchronize();
                _logger.LogDebug("Inside Core.AssetSync.Start(). _syncScheduleCount : {0}", _syncScheduleCount);
                _syncTimer.Start();
            });

            return true;
        }

        // SYNC-TASK
        public void Stop()
        {
            _logger.LogDebug("stop received");
            // Set before the timer and worker are stopped, so a sync already in progress skips the
            // policy handlers at its end.
            _stopping = true;
            _syncTimer.Stop();
            _workthread.Stop();
        }
        
        // SYNC-TASK
        public SyncResponseData? lastResponseData { get; private set; } = null;

        /// <summary>
        /// Public read and write with no checks; the sync overwrites it whenever the response's
        /// StatLogging differs.
        /// </summary>
        public string lastStatLogging
        {
            get
            {
                return _lastStatLogging;
            }
            set
            {
                _lastStatLogging = value;
            }
        }

        // corp vs consumer support email
        public string SupportEmail
        {
            get { return _supportEmail; }
        }

        // this is public so it can be modified by the NAC code
        public DateTime lastResponseTime
        {
            get
            {
                return _lastResponseTime;
            }
            set
            {
                _lastResponseTime = value;
            }
        }

        public string DeviceID
        {
            get
            {
                // Upper-cased on every read; the sync endpoint, telemetry and profile requests use
                // the DeviceId as stored.
                return _config.DeviceId.ToUpperInvariant();
            }
        }

        public string OrgID
        {
            get
            {
                return _orgInfo.OrganizationId;
            }
        }

        public bool HasOrgData()
        {
            // True only for a non-null org record with a non-empty organization id.
            return _orgInfo != null && !string.IsNullOrEmpty(_orgInfo.OrganizationId);
        }

        public bool HaveDeviceId()
        {
            return _config != null && !string.IsNullOrEmpty(_config.DeviceId);
        }

        // SYNC-TASK
        private void workthread_Synchronize()
        {
            _logger.LogDebug("Entering workthread_Synchronize. _syncScheduleCount : {0}", _syncScheduleCount);
            // The decrement pairs with the increment made when the sync was scheduled; a negative
            // result means more runs than schedules, so it is reset to 0 to keep the timer's
            // greater-than-one test meaningful.
            if (Interlocked.Decrement(ref _syncScheduleCount) < 0)
            {
                _logger.LogWarn("somehow scheduled sync count is < 0; fixing it....");

                Interlocked.Exchange(ref _syncScheduleCount, 0);
            }
            _logger.LogDebug(" _syncScheduleCount is decremented to {0}", _syncScheduleCount);

            // The helper's true or false result is dropped here; a failed sync is only logged and
            // the next timer tick tries again.
            workthread_SynchronizeHelper();
            _logger.LogDebug("Exiting workthread_Synchronize. _syncScheduleCount : {0}", _syncScheduleCount);
        }

        /// <summary>
        /// Copies the cloud's two tamper protection hashes into the service's Restrictions registry
        /// key: a null hash leaves the registry alone, one shorter than 2 characters deletes the
        /// value, and a longer one is written, creating the key with its ACL when needed. Only a
        /// stop hash being switched on or off asks for a restart.
        /// </summary>
        private void SetupStopAndUninstallKeys(string StopKeyHash, string UninstallKeyHash)
        {
            string oldStopKeyHash = "";
            bool restart = false;

            if (StopKeyHash != null)
            {
                // Lengths 0 and 1 both mean remove; the old value is read first so the restart
                // test below can tell whether a stop hash was set before.
                if (StopKeyHash.Length < 2)
                {
                    var rootKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Umbrella_RC", true);
                    if (rootKey != null)
                    {
                        var restrictionsKey = rootKey.OpenSubKey("Restrictions", true);
                        if (restrictionsKey != null)
                        {
                            oldStopKeyHash = (string)restrictionsKey.GetValue("StopHash", "");
                            try
                            {
                                restrictionsKey.DeleteValue("StopHash");
                            }
                            catch (Exception ex)
                            {
                                // Deleting a value that does not exist throws; the error is only
                                // logged when a hash was stored, so removing an absent hash is
                                // silent.
                                if (oldStopKeyHash != "")
                                {
                                    _logger.LogError("Unable to delete stop hash from registry {0}", ex);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // ACL for a newly created Restrictions key: LocalSystem (S-1-5-18) may read,
                    // write, create subkeys and delete, while Everyone (S-1-1-0) gets ExecuteKey,
                    // which is read access only.
                    RegistrySecurity rs = new RegistrySecurity();
                    SecurityIdentifier everyone = new SecurityIdentifier("S-1-1-0");
                    SecurityIdentifier localsystem = new SecurityIdentifier("S-1-5-18");
                    rs.AddAccessRule(new RegistryAccessRule(localsystem, RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.Delete | RegistryRights.ReadPermissions, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                    rs.AddAccessRule(new RegistryAccessRule(everyone, RegistryRights.ExecuteKey, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));

                    RegistryKey? restrictionsKey = null;
                    try
                    {
                        var rootKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Umbrella_RC", true);
                        // When the service key is absent, it is created so the hash can still be
                        // stored, and a warning goes to the log and console.
                        if (rootKey == null)
                        {
                            rootKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Umbrella_RC");
                            _logger.LogError("We have not been installed on this machine - this is a testing mode meant only for developers and testers at EXAMPLECORP - BEHAVIOR IS NOT GUARANTEED");
                            Console.Write("We have not been installed on this machine - this is a testing mode meant only for developers and testers at EXAMPLECORP - BEHAVIOR IS NOT GUARANTEED");
                        }

                        restrictionsKey = rootKey.OpenSubKey("Restrictions", true);
                        if (restrictionsKey == null)
                        {
                            restrictionsKey = rootKey.CreateSubKey("Restrictions", RegistryKeyPermissionCheck.Default, rs);
                        }
                        oldStopKeyHash = (string)restrictionsKey.GetValue("StopHash", "");
                        restrictionsKey.SetValue("StopHash", StopKeyHash);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Unable to create stop key in registry {0}", ex);
                    }
                }

                // Restart only when the stop hash turns on or off: old "" with a new 8-character
                // hash restarts, old non-empty with a new "" restarts, and replacing one non-empty
                // hash with another only rewrites the value.
                if ((StopKeyHash.Length > 0 && oldStopKeyHash == "") || (StopKeyHash.Length <  1 && oldStopKeyHash.Length > 0))
                {
                    restart = true;
                }
            }

            if (UninstallKeyHash != null)
            {
                // Same delete or write rules as the stop hash, but a change here never asks for a
                // restart.
                if (UninstallKeyHash.Length < 2)
                {
                    var rootKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Umbrella_RC", true);
                    if (rootKey != null)
                    {
                        var restrictionsKey = rootKey.OpenSubKey("Restrictions", true);
                        if (restrictionsKey != null)
                        {
                            string oldUninstallKeyHash = (string)restrictionsKey.GetValue("UninstallHash", "");
                            try
                            {
                                restrictionsKey.DeleteValue("UninstallHash");
                            }
                            catch (Exception ex)
                            {
                                if (oldUninstallKeyHash != "")
                                {
                                    _logger.LogError("Unable to delete uninstall hash from registry {0}", ex);
                                }
                            }
                        }
                    }
                }
                else
                {
                    RegistrySecurity rs = new RegistrySecurity();
                    SecurityIdentifier everyone = new SecurityIdentifier("S-1-1-0");
                    SecurityIdentifier localsystem = new SecurityIdentifier("S-1-5-18");
                    rs.AddAccessRule(new RegistryAccessRule(localsystem, RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.Delete | RegistryRights.ReadPermissions, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                    rs.AddAccessRule(new RegistryAccessRule(everyone, RegistryRights.ExecuteKey, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));

                    RegistryKey? restrictionsKey = null;
                    try
                    {
                        var rootKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Umbrella_RC", true);
                        restrictionsKey = rootKey.OpenSubKey("Restrictions", true);
                        if (restrictionsKey == null)
                        {
                            restrictionsKey = rootKey.CreateSubKey("Restrictions", RegistryKeyPermissionCheck.Default, rs);
                        }
                        // The previous value is not read here because the uninstall hash takes no
                        // part in the restart decision.
                        restrictionsKey.SetValue("UninstallHash", UninstallKeyHash);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Unable to create uninstall key in registry {0}", ex);
                    }
                }
            }

            // The restart is requested only after both hashes have been handled, so both new
            // values reach the registry first.
            if (restart && _restarter != null)
            {
                _logger.LogInfo("Restarting service due to tamper protection feature state change");
                _restarter.TriggerRestart(false);
            }
        }

        /// <summary>
        /// Static, so shared by every AssetSync instance in the process: the first sync response
        /// only records the DNS enable flags, and later responses are compared against them.
        /// </summary>
        private static bool _firstTime = true;
        private static bool _lastEnabledDns4 = true;
        private static bool _lastEnabledDns6 = true;
        
        // SYNC-TASK
        // return true if we completed successfully
        private bool workthread_SynchronizeHelper()
        {
            // IPv4 and IPv6 protection state from the DNS provider fill the status block of the
            // sync body.
            DnsProtectionStats dns4Stats = _dnsStatsProvider.GetStats4();
            DnsProtectionStats dns6Stats = _dnsStatsProvider.GetStats6();

            string swgMetrics;
            string swgStatus;
            _dnsStatsProvider.GetSwgStatusAndMetrics(out swgStatus, out swgMetrics);
            var dotNetFrameworkVersion = _dnsStatsProvider.GetDotNetFrameworkVersion();

            // 1 only when the previous response had all three SWG configs (common, device, org);
            // since flag file overrides are written into that same response object, overridden
            // configs count here too.
            int hasSwgConfig = 0;

            if ((lastResponseData != null) && (!String.IsNullOrEmpty(lastResponseData.SwgCommonConfig)) && (!String.IsNullOrEmpty(lastResponseData.SwgDeviceConfig)) && (!String.IsNullOrEmpty(lastResponseData.SwgOrgConfig)))
                hasSwgConfig = 1;

            // Nested object initializers fill the existing Upgrade and Status parts of the new
            // SyncData rather than replacing them.
            var syncData = new SyncData(_deviceKeyProvider, _logger, _workingDirectory)
            {
                Upgrade =
                {
                    UpgradeReady = AnyConnectUpgradeIsReady || (_upgradeStatsProvider != null && _upgradeStatsProvider.IsUpgradeReady())
                },
                Status =
                {
                    State = (int) dns4Stats.runState,
                    State6 = (int) dns6Stats.runState,
                    BundleId = dns4Stats.reportedBundleId,
                    BundleId6 = dns6Stats.reportedBundleId,
                    AnyConnectVersion = _anyConnectVersion,
                    Platform = _deviceKeyProvider.GetPlatform(),
                    OriginTypeName = _deviceKeyProvider.GetOriginTypeName(),
                    Dns64Detected = dns4Stats.dns64Detected || dns6Stats.dns64Detected,
                    ActiveFlags = Flags.GetFlags(_logger).GetFoundFlagNames(),
                    DotNetFramework = _dnsStatsProvider.GetDotNetFrameworkVersion(),
                    SwgEnabled = hasSwgConfig
                }
            };
            // An origin id is reported only while the resolver runs in the BehindNetwork or
            // BehindVA state, checked separately for IPv4 and IPv6.
            if (dns4Stats.runState == DnsRunState.BehindNetwork || dns4Stats.runState == DnsRunState.BehindVA)
            {
                syncData.Status.VaOriginId = dns4Stats.reportedOriginId;
            }
            if (dns6Stats.runState == DnsRunState.BehindNetwork || dns6Stats.runState == DnsRunState.BehindVA)
            {
                syncData.Status.VaOriginId6 = dns6Stats.reportedOriginId;
            }

            try
            {
                // Log byte usage is written into the shared metrics under their lock so the
                // serialized metrics below carry a current figure; a failure is logged and the
                // sync goes on.
                Metrics.RunLocked(() =>
                {
                    Metrics.logBytesUsed = _logger.CalculateLogBytesUsed();
                });
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Could not calculate beacon log bytes used, got error: {0}", ex.Message);
            }

            var body = new SerializeableAssets(
                Metrics.GetMetricsSerializable(),
                syncData.Upgrade,
                syncData.Status);

            new Assets<SyncData.StatusStruct, SyncData.UpgradeStruct, SerializeableMetrics>(
                syncData.Status,
                syncData.Upgrade,
                Metrics.GetMetricsSerializable()
            );

            var serializedBody = JSONHandler.Serialize(body);

            // Host from the previous response; null before any sync has succeeded in this
            // instance.
            string sendToUrl = lastResponseData != null ? lastResponseData.ApiSyncHost : null;
            string orgIdEndpointToSendTo = String.Empty;
            bool usedToOrg = false;

            // The post goes to the migration target when a handler has supplied one, otherwise to
            // the configured organization; usedToOrg records which, for the verification step
            // after the post.
            if (_toOrgMigration == null)
            {
                orgIdEndpointToSendTo = _orgInfo.OrganizationId;
            }
            else
            {
                usedToOrg = true;
                orgIdEndpointToSendTo = _toOrgMigration.OrganizationId;
            }

            var endpoint = new Endpoint(orgIdEndpointToSendTo, _config.DeviceId, sendToUrl);
            var transport = _transport;
            _logger.LogDebug("Syncing to cloud " + endpoint.Sync);
            _logger.LogDebug("POST DATA: " + serializedBody);
            try
            {
                string response = string.Empty;
                bool jsonMessage = false;

                var cachedSyncFile = string.Empty;
                var useCached = false;

                SyncResponseData? responseData = null;
                // Only the first attempt of an instance tries the cache, so policy can be applied
                // at startup without the network; a missing or bad file falls through to a live
                // post, and firstTime is cleared either way so later syncs always post.
                if (firstTime)
                {
                    try
                    {
                        cachedSyncFile = Path.Combine(_workingDirectory, SYNC_LATEST_JSON);
                        responseData = JSONHandler.SecureDeserialize<SyncResponseData>(File.ReadAllText(cachedSyncFile));

                        // A response with Whitelist set has it copied into Allowlist, the only
                        // field read further on.
                        if (responseData != null && responseData.Whitelist != null) {
                           responseData.Allowlist = responseData.Whitelist;
                        }

                        useCached = true;                        
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("No valid cached sync-latest.json {0}", e.Message);
                        responseData = null;
                    }
                    firstTime = false;
                }

                if (responseData == null)
                {
                    // A failed post returns false before lastResponseData, the timer interval or
                    // the cache are touched, so all keep their previous values until a later sync
                    // succeeds.
                    if (!transport.SendWebPOST(endpoint.Sync, true, true, serializedBody, _userAgent, out response, out jsonMessage))
                    {
                        _logger.LogError("POST to {0} failed: {1}", endpoint.SyncRoot, response);
                        return false;
                    }

                    _logger.LogDebug("GOT SYNC RESPONSE: " + response);

                    // After a successful post to a migration target: if registration for the new
                    // organization is already complete, the migration mark is cleared and
                    // RestartWithMessage is called; otherwise Config.json is reread and
                    // ContinueVerify is queued.
                    if (usedToOrg)
                    {
                        // ContinueVerify the new org

                        if (_deviceRegistration._orgMigrationRegistrationCompleted)
                        {
                            _logger.LogDebug("AssetSync: ContinueVerify successful for ORG Migration of {0} TO: {1}", endpoint.SyncRoot, response);
                            OrgMigrator.UnmarkMigrationOrgInfoNew(true, _logger, _workingDirectory);
                            OrgMigrator.RestartWithMessage(true, true, endpoint.SyncRoot, response, _logger, _restarter, _workingDirectory);
                        }
                        else
                        {
                            string configFilePath = Path.Combine(_workingDir, "Config.json");

                            var success = false;
                            var config = JSONHandler.SecureDeserialize<ConfigData>(File.ReadAllText(configFilePath));

                            _logger.LogDebug("AssetSync: Starting ContinueVerify for org move of {0} TO: {1}", endpoint.SyncRoot, response);

                            // Queued on the work thread rather than called inline, so this sync
                            // carries on and applies the response it just received.
                            _workthread.ScheduleTask(() => _deviceRegistration.ContinueVerify(config, configFilePath, _toOrgMigration, true, out success, true), "ContinueVerify");
                        }
                    }

                    try
                    {
                        // A response that does not parse returns false, leaving the previous
                        // response in effect, just like a failed post.
                        responseData = JSONHandler.Deserialize<SyncResponseData>(response);
                        _logger.LogInfo("GOT SYNC RESPONSE - actually deserialize worked");

                        if (responseData.Whitelist != null) {
                           responseData.Allowlist = responseData.Whitelist;
                        }
                       
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Error deserializing JSON sync response: " + ex);
                        return false;
                    }
                }
                else
                {
                    _logger.LogDebug("Using cached sync-latest.json");
                    response = cachedSyncFile;
                }

                // On the first response in the process the DNS enable flags are only recorded;
                // after that, any change in EnabledDns4 or EnabledDns6 asks for a restart, for
                // example last true/true and new true/false.
                if (_firstTime)
                {
                    _logger.LogVerbose("EnabledDns4 and EnabledDns6  First TIme");
                    _firstTime = false;
                }
                else
                {
                    _logger.LogVerbose("EnabledDns4 and EnabledDns6 NOT First TIme {0}:{1} {2}:{3}", _lastEnabledDns4.ToString(), responseData.EnabledDns4.ToString(),
                        _lastEnabledDns6.ToString(), responseData.EnabledDns6.ToString());
                    if ((_lastEnabledDns4 != responseData.EnabledDns4) || (_lastEnabledDns6 != responseData.EnabledDns6))
                    {
                        _logger.LogInfo("Restarting service due to Enable state change for IPV4 or IPV6");
                        if (_restarter != null)
                        {
                            _restarter.TriggerRestart(true);
                        }
                    }
                }
                // The new flags are recorded even when a restart was just requested, so the same
                // change does not request it again on the next sync.
                _lastEnabledDns4 = responseData.EnabledDns4;
                _lastEnabledDns6 = responseData.EnabledDns6;
                _logger.LogVerbose("EnabledDns4 and EnabledDns6 REMEMBERING {0}:{1} {2}:{3}", _lastEnabledDns4.ToString(), responseData.EnabledDns4.ToString(),
                        _lastEnabledDns6.ToString(), responseData.EnabledDns6.ToString());

                // so reset metrics
                Metrics.ResetMetrics();

                // Runs for cached responses too, so the tamper hashes are applied from
                // sync-latest.json at startup.
                SetupStopAndUninstallKeys(responseData.StopKeyHash, responseData.UninstallKeyHash);

                // Stored before the flag file overrides below, but as the same object, so the
                // overrides also land in lastResponseData and in the cache file written later.
                lastResponseData = responseData;
                lastResponseTime = DateTime.Now;
                if (Flags.GetFlags(_logger).SwgCommonConfig != null)
                {
                    _logger.LogInfo("overriding swg common config (flag file)");
                    responseData.SwgCommonConfig = Flags.GetFlags(_logger).SwgCommonConfig;
                }
                if (Flags.GetFlags(_logger).SwgOrgConfig != null)
                {
                    _logger.LogInfo("overriding swg org config (flag file)");
                    responseData.SwgOrgConfig = Flags.GetFlags(_logger).SwgOrgConfig;
                }
                if (Flags.GetFlags(_logger).SwgDeviceConfig != null)
                {
                    _logger.LogInfo("overriding swg device config (flag file)");
                    responseData.SwgDeviceConfig = Flags.GetFlags(_logger).SwgDeviceConfig;
                }
                // Precedence: a flag file override beats the response's LogLevel, and with neither
                // the level is OFF; SetLogging is only called when the logger is not already
                // enabled for that level.
                LogType logLevel = LogType.OFF;
                if (!string.IsNullOrEmpty(responseData.LogLevel))
                {
                    logLevel = Logging.GetLogTypeFromString(responseData.LogLevel);
                }
                if (Flags.GetFlags(_logger).LogLevelIsOverridden)
                {
                    logLevel = Flags.GetFlags(_logger).LogLevelOverride;
                }
                if (!_logger.IsEnabledFor(logLevel))
                {
                    _logger.LogDebug("Log level changed to {0}", logLevel);
                    _logger.SetLogging(logLevel);
                }

                // SyncInterval is in minutes - convert to milliseconds
                double syncInterval = responseData.SyncInterval * 60 * 1000;
                // Example: SyncInterval 15 gives 15 * 60 * 1000 = 900000 ms; a positive flag
                // override in minutes replaces the cloud value the same way.
                if (Flags.GetFlags(_logger).SyncIntervalMinutesOverride > 0)
                {
                    syncInterval = Flags.GetFlags(_logger).SyncIntervalMinutesOverride * 60 * 1000;
                }
                // Only a positive value that differs from the current one is applied, so a 0
                // interval from the response keeps the existing period.
                if ((_syncTimer != null) && (syncInterval != _syncTimer.Interval) && (syncInterval > 0))
                {
                    _logger.LogDebug("Changing SyncInterval to: {0}", syncInterval);
                    _syncTimer.Interval = syncInterval;
                }

                string supportEmail = responseData.SupportEmail;
                if (supportEmail != _supportEmail)
                {
                    _logger.LogDebug("Changing SupportEmail to: {0}", supportEmail);
                    _supportEmail = supportEmail;
                }

                if (responseData.Allowlist != null)
                {
                    // Sorted in place before comparing, so a response that only reorders the list
                    // is not seen as a change; a null list leaves the previous list and file
                    // untouched.
                    responseData.Allowlist.Sort();
                }
                if (responseData.Allowlist != null && !responseData.Allowlist.SequenceEqual(_lastAllowlist))
                {
                    var allowlist = responseData.Allowlist.ToArray();
                    _logger.LogDebug("Changing Allowlist to: {0}", string.Join(", ", allowlist));

                    _lastAllowlist = responseData.Allowlist;

                    // allowlist.txt holds one entry per line and is rewritten only when the sorted
                    // list changed.
                    File.WriteAllText(Path.Combine(_workingDirectory, "allowlist.txt"),
                        string.Join(Environment.NewLine, allowlist));
                }

                bool networkDisable = responseData.NetworkDisable;
                if (networkDisable != _lastNetworkDisable)
                {
                    _logger.LogDebug("Changing NetworkDisable to: {0}", networkDisable);
                    _lastNetworkDisable = networkDisable;
                }

                string statLogging = responseData.StatLogging;
                if (statLogging != lastStatLogging)
                {
                    _logger.LogDebug("Changing StatLogging to: {0}", statLogging);
                    lastStatLogging = statLogging;
                }

                var beaconConfig = responseData.BeaconConfig;
                if (beaconConfig != null)
                {
                    // A response without a beacon config keeps the last one stored.
                    _lastBeaconConfig = beaconConfig;
                }                

                // telemetry config 
                TelemetryConfig? telemetryConfig = responseData.TelemetryConfig;
                // When the local file yields a config it replaces the cloud's one in full,
                // including turning telemetry on or off.
                TelemetryConfig? localOverrideTelemetryConfig = TelemetryConfig.ReadTelemetryConfig(Path.Combine(_workingDirectory, TELEMETRY_CONFIG));

                if (localOverrideTelemetryConfig != null)
                {
                    telemetryConfig = localOverrideTelemetryConfig;
                }
                _lastTelemetryConfig = telemetryConfig;

                // Captured before Reconfigure so a switch from disabled to enabled can be seen
                // once the new config is applied.
                bool telemetryWasDisabled = !_telemetryLogger.WriteEnabled;
                bool policyReceivedLogged = false; 

                // When the new config disables telemetry, the policy received and telemetry
                // disabled events are logged before Reconfigure applies it, and
                // policyReceivedLogged keeps the later block from logging the policy event twice.
                if (_lastTelemetryConfig == null || !_lastTelemetryConfig.ShouldWrite)
                {
                    if (_telemetryLogger != null)
                    {
                        var policyTelemetry = new PolicyReceivedTelemetry(_orgInfo.OrganizationId, _config.DeviceId, responseData.BundleId);
                        _telemetryLogger.Log(policyTelemetry.ToString());

                        // send TelemetryDisabledTelemetry
                        _telemetryLogger.Log(new TelemetryDisabledTelemetry().ToString());

                        policyReceivedLogged = true;                           
                    }
                }                                

                _telemetryLogger.Reconfigure(_lastTelemetryConfig);

                // send PolicyReceivedTelemetry
                if (!policyReceivedLogged && _telemetryLogger != null)
                {
                    var policyTelemetry = new PolicyReceivedTelemetry(_orgInfo.OrganizationId, _config.DeviceId, responseData.BundleId);
                    _telemetryLogger.Log(policyTelemetry.ToString());

                    if (telemetryWasDisabled)
                    {
                        _telemetryLogger.Log(new TelemetryEnabledTelemetry(_dnsStatsProvider.GetStats4().runState).ToString());

                        if (_nicManager != null)
                        {
                            INetworkInterface[] interfaces;
                            _telemetryLogger.Log(new NetworkConfigTelemetry(_logger, _nicManager.GetAllNics(out interfaces)).ToString());
                        }
                    }
                }

                // if debug flag file exists, ignore the VA address and try own local resolver
                
                if (Flags.GetFlags(_logger).IgnoreVA)
                {
                    // Debug flags change the stored response itself, so the handlers and the cache
                    // file below see the overridden values.
                    _logger.LogDebug("debug flag: forcing ignoreVA on");
                    lastResponseData.IgnoreVA = true;
                }

                // if debug flag file exists, force iptables blocking
                if (Flags.GetFlags(_logger).ForceIpBlockOnIsSet)
                {
                    _logger.LogDebug("debug flag: forcing ip filtering on");
                    lastResponseData.IpFilteringEnabled = true;
                }

                // Checked after the force-on flag, so with both flags set, IP filtering ends up
                // off.
                if (Flags.GetFlags(_logger).ForceIpBlockOffIsSet)
                {
                    _logger.LogDebug("debug flag: forcing ip filtering off");
                    lastResponseData.IpFilteringEnabled = false;
                }

                // Only live responses are cached, and a response read from the cache is not
                // written back; a write failure is only logged.
                if (responseData != null && useCached == false)
                {
                    var fileName = Path.Combine(_workingDirectory, SYNC_LATEST_JSON);
                    try
                    {
                        var ser = JSONHandler.SecureSerialize(responseData);
                        File.WriteAllText(fileName, ser);
                        _logger.LogDebug("wrote {0} to {1}", ser, fileName);
                    }
                    catch (Exception e)
                    {
                        _logger.LogDebug("error writing latest sync to {0}: {1}", fileName, e.Message);
                    }
                }

                var newlyProvisionedCloudProfile = false;
                // Provisioning needs IP filtering in the possibly flag-overridden policy, IP
                // protection support and a positive ShouldProvisionRoamingProfile;
                // newlyProvisionedCloudProfile tells the handlers a fresh profile arrived.
                if (lastResponseData.IpFilteringEnabled && _supportIpProtection && ShouldProvisionRoamingProfile(lastResponseData))
                {
                    CloudRegisterIpBlockProfile(_orgInfo, out newlyProvisionedCloudProfile);
                }

                if (!_stopping && NewPolicyOrProfileEvent != null)
                {
                    // The invocation list is walked by hand so each handler gets its own try/catch
                    // and its own out value; when several handlers return a migration target, the
                    // last non-null one is kept.
                    foreach (var handler in NewPolicyOrProfileEvent.GetInvocationList())
                    {
                        try
                        {
                            var handlerFunc = handler as ApplyPolicyAndProfile;
                               if (handlerFunc != null)
                                {
                                    OrgInfoData? toOrgInfo = null;
                                    handlerFunc(lastResponseData, _roamingProfile, newlyProvisionedCloudProfile, out toOrgInfo);
                                    if (toOrgInfo != null)
                                    {
                                        string toOrgInfoString = "NULL";
                                        if (toOrgInfo != null)
                                        {
                                            toOrgInfoString = new JavaScriptSerializer().Serialize(toOrgInfo);
                                        }
                                        _logger.LogDebug("AssetSync: ApplyPolicyAndProfile callback returned a value for toOrMigration of {0}", toOrgInfoString);
                                        _toOrgMigration = toOrgInfo;                                        
                                    }
                                }
                        }
                        catch (Exception e)
                        {
                            _logger.LogError("Error in ApplyPolicyAndProfile handler {0}: {1}", handler.Method.Name, e.Message);
                        }
                    }
                }

                if (!_firstSyncCompleted)
                {
                    // Marked done before ApplyPolicy is called, so an exception from it is logged
                    // once and the call is not retried on later syncs.
                    _firstSyncCompleted = true;
                    try
                    {
                        if (_serviceStartModifier != null)
                        {
                            _serviceStartModifier.ApplyPolicy(_logger, lastResponseData);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("Exception while apply service startup changed: {0}", e);
                    }

                }

                return true;
            }
            catch (WebException e)
            {
                // Only WebException is caught at this level; other exceptions thrown by the steps
                // above reach the caller of the helper.
                _logger.LogDebug("sync failed: " + e.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Decides whether a new roaming profile should be requested, checked in order: no profile,
        /// not in IP protection mode, invalid profile, outdated VPN hostname with a
        /// _anyConnectVersion set, then profiles with no recorded creation time.
        /// </summary>
        private bool ShouldProvisionRoamingProfile(SyncResponseData policy)
        {
            // No stored profile always asks for one, whatever the mode.
            if (_roamingProfile == null)
            {
                // no profile -> gotta provision or disables ipFilter
                return true;
            }
            
            // now see if a reprovision is in order
            if (!_supportIpProtection)
            {
                // web protection, not ip protection
                return false;
            }
            
            // ip protection mode, consider provision
            if (!Validate.RoamingProfile(_logger, _roamingProfile))
            {
                return false; // invalid content
            }

            // With a _anyConnectVersion set, a profile still pointing at this fixed VPN hostname
            // is reprovisioned.
            if (!String.IsNullOrEmpty(_anyConnectVersion) && "ipf.provider.example" == _roamingProfile.VpnHostname)
            {
                return true; // anyconnect reprovision needed
            }
            
            if (_roamingProfile.CreationTime == 0)
            {
                // legacy profile - reprovision every other hour 
                var lastHexChar = _config.DeviceId.Substring(_config.DeviceId.Length - 1);
                var hourOfDay = DateTime.Now.Hour % 2;
                
                int intValue;
                // A last character that is not a hex digit asks for a new profile at once.
                if (!int.TryParse(lastHexChar, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out intValue))
                {
                    return true; // cert might be old or invalid - let's look into getting a new one
                }

                if ((intValue % 2) == hourOfDay)
                {
                    return true;   
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Requests a new roaming profile from the cloud, stores its encrypted secret and creation
        /// time, and saves it to RoamingProfile.json; repeated failures block further attempts for
        /// a number of minutes equal to the failure count, up to 15.
        /// </summary>
        private bool CloudRegisterIpBlockProfile(OrgInfoData orgData, out bool newProfile)
        {
            newProfile = false;
            // A device without an id or an origin id has not registered yet, so no profile can be
            // requested.
            if (_config == null || String.IsNullOrEmpty(_config.DeviceId) || String.IsNullOrEmpty(_config.OriginId))
            {
                _logger.LogWarn("Attempting to provision roaming profile before registration");
                return false;
            }

            if (_registrationInProgress == true)
            {
                _logger.LogDebug("Attempt to obtain roaming profile is currently in progress");
                return false;
            }

            // While the block time lies in the future, the attempt is refused and the remaining
            // seconds are logged.
            var timeBlockRemaining = _registrationBlockExpiry.Subtract(DateTime.Now);
            if (timeBlockRemaining.TotalSeconds > 0.0)
            {
                _logger.LogDebug("Attempts to obtain a roaming profile will be unblocked in {0} seconds", timeBlockRemaining.TotalSeconds);
                return false;
            }

            try
            {
                _logger.LogInfo("Attempting to create roaming profile...");
                string responseMessage;
                if (!CreateRoamingProfile(orgData, out responseMessage))
                {
                    _logger.LogError("Failed to create roaming profile.");
                    // Backoff grows by a minute per failure: the third failure in a row blocks for
                    // 3 minutes, and from the fifteenth on every failure blocks for 15.
                    _registrationFailureCount++;
                    if (_registrationFailureCount > 15)
                    {
                        _registrationFailureCount = 15;
                    }
                    _registrationBlockExpiry = DateTime.Now.AddMinutes(_registrationFailureCount);
                    _logger.LogInfo("Attempts to obtain a roaming profile will be blocked for {0} minute(s)", _registrationFailureCount);
                    return false;
                }

                newProfile = true;
                _logger.LogInfo("Obtained roaming profile");
                RoamingDeviceProfileResponseData resultData = JSONHandler.Deserialize<RoamingDeviceProfileResponseData>(responseMessage);
                // The secret is encrypted before the profile is kept or saved, and only in this
                // case is CreationTime set here, as whole seconds since the Unix epoch.
                if (!String.IsNullOrEmpty(resultData.Secret))
                {
                    // encrypt AnyConnect secret so others can't read it from storage
                    using (SimpleAES encrypter = new SimpleAES())
                    {
                        resultData.Secret = encrypter.EncryptToString(resultData.Secret);
                    }

                    // record the creation time in seconds since the Unix epoch
                    TimeSpan span = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                    resultData.CreationTime = (ulong)span.TotalSeconds;
                }
                
                // The in-memory profile is replaced even if the file write below fails, so it is
                // used until the service restarts.
                _roamingProfile = resultData;
                var roamingProfilePath = Path.Combine(_workingDirectory, "RoamingProfile.json");
                try
                {
                    File.WriteAllText(roamingProfilePath, JSONHandler.Serialize<RoamingDeviceProfileResponseData>(resultData));
                }
                catch (Exception ex)
                {
                    _logger.LogError("Exception while writing {0}: {1}", roamingProfilePath, ex);
                }

                // A success clears the failure count, so the next failure starts the backoff at 1
                // minute again.
                _registrationFailureCount = 0;
                return true;
            }
            finally
            {
                // Runs on every exit from the try, including the early return after a failed
                // creation.
                _registrationInProgress = false;
            }
        }
        
        // Sends the IP registration to the cloud API.  Returns true on success; otherwise, returns false.
        private bool CreateRoamingProfile(OrgInfoData orgData, out string responseMessage)
        {
            // Organization id and key are percent-escaped with Uri.EscapeDataString before being
            // placed in the path and query of the roaming profiles URL.
            var requestUri = string.Format(
                "{0}organizations/{1}/roamingprofiles/?api-key={2}",
                Endpoint.ApiRoot,
                Uri.EscapeDataString(orgData.OrganizationId),
                Uri.EscapeDataString("YOUR_API_KEY"));
            // The origin type name sent to the cloud follows the same _anyConnectVersion test as
            // the user agent.
            var originTypeName = "roaming";
            if (!String.IsNullOrEmpty(_anyConnectVersion))
            {
                originTypeName = "anyconnect";
            }
            
            // Doubled braces in the format string produce the literal JSON braces; the device key
            // field carries the display name from the device key provider.
            var requestBody = String.Format(
                "{{\"deviceKey\":\"{0}\", \"platform\":\"Windows\",\"userId\":\"{1}\",\"fingerprint\":\"{2}\",\"deviceId\":\"{3}\", \"originTypeName\":\"{4}\"}}",
                _deviceKeyProvider.GetDisplayName(_logger, _workingDir),
                orgData.UserId, orgData.Fingerprint, _config.DeviceId,
                originTypeName);

            var jsonMessage = false;
            // Uses the SendWebPOST overload without a user agent; the response text goes back
            // through responseMessage for the caller to parse into a profile.
            return _transport.SendWebPOST(requestUri, true, requestBody, out responseMessage, out jsonMessage);
        }
    }
}
