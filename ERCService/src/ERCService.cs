/*
 * Builds and tears down the engine inside the service process. The constructor settles the working
 * directory, flags, logger and whether stops are accepted. OnStart then brings up, in order: flag
 * refresh, crash dumps, the status host, transport, beacons and telemetry, the restarter, the NIC
 * stack and device registration. Every part that needs org and device data waits for
 * DeviceRegistrationCompleted, which builds asset sync, upgrades, and DNS and IP protection, and
 * starts asset sync last. OnStop takes the parts down roughly in reverse, and GetStatus and
 * DoShutdown serve the status host.
 */
namespace ERCService
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.ServiceModel;
    using System.ServiceProcess;
    using Core;

    /// <summary>
    /// The Windows service: opens the log, serves its status to the tray program over WCF and runs
    /// the engine parts. While a stop key is configured it does not accept stop requests (a policy
    /// that sets or clears the key restarts it); DoShutdown, after the key check in
    /// StatusMonitorService, stops it anyway.
    /// </summary>
    public class ERCService : ServiceBase
    {
        /// <summary>
        /// Static and public, so there is one logger per process. It is created in the constructor
        /// and disposed as the last step of OnStop, so nothing may log after that.
        /// </summary>
        public static Logging _logger;

        private const string LogPrefix = "ERCService";
        /// <summary>
        /// In milliseconds: flags are re-read once a minute.
        /// </summary>
        private const double FlagRefreshInterval = 60000;
        /// <summary>
        /// Relative folder handed to CrashHandler.CreateMiniDump; it matches the suffix of the
        /// default working directory.
        /// </summary>
        private const string DumpFolder = "PririRen\\ERC";
        /// <summary>
        /// These limits are passed to cleanupDumpDirectory both at start and after each dump is
        /// written.
        /// </summary>
        private const int MaxDumps = 5;
        private const int MaxDumpAgeDays = 30;

        private string _workingDirectory;
        private ServiceHost _statusHost;
        private ManagedTimer _flagRefreshTimer;
        /// <summary>
        /// Only created when the RestartAfterMin flag is above zero, which is why OnStop checks it
        /// for null.
        /// </summary>
        private ManagedTimer _restartTimer;
        /// <summary>
        /// Created only by the first DoShutdown; later calls find it set and queue no second stop.
        /// </summary>
        private ManagedTimer _shutdownTimer;
        /// <summary>
        /// Set first thing in OnStop. A second OnStop, such as OnShutdown after a stop, then does
        /// nothing, and a registration that completes after stopping builds nothing.
        /// </summary>
        private volatile bool _stopped;

        private Transport _transport;
        private ServiceBeacon _serviceBeacon;
        private TelemetryBeacon _probeBeacon;
        private TelemetryLogging _telemetry;
        private ServiceRestarter _restarter;
        private OrgMigrator _migrator;
        private IDeviceKeyProvider _deviceKeyProvider;
        private DefaultNetworkAbstraction _networkAbstraction;
        private NicWatcher _nicWatcher;
        private NicManager _nicManager;
        private ServiceWatcher _serviceWatcher;
        private DeviceRegistration _registration;
        private AssetSync _assetSync;
        private UpgradeDownloader _upgradeDownloader;
        private ServiceUpgrader _upgrader;
        private DnsProtection _dnsProtection;
        private IpProtection _ipProtection;

        public ERCService()
        {
            ServiceName = "ERCService";
            CanShutdown = true;
            CanHandlePowerEvent = true;

            // The configured WorkingDirectory wins. When it is missing or empty, a folder under
            // the common application data directory is used instead. CreateDirectory does nothing
            // if the folder already exists.
            _workingDirectory = ConfigurationManager.AppSettings["WorkingDirectory"];
            if (string.IsNullOrEmpty(_workingDirectory))
            {
                _workingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PririRen\\ERC");
            }
            Directory.CreateDirectory(_workingDirectory);
            // The flag folder and the logger are set up before the first Flags.GetFlags call,
            // which takes the logger.
            Flags.FlagFolder = _workingDirectory;
            _logger = new Logging(LogPrefix, _workingDirectory, true, true, false);
            // Decided once, from the flag value when the process starts; an empty or missing value
            // leaves stopping allowed.
            CanStop = string.IsNullOrEmpty(Flags.GetFlags(_logger).CannotStopServiceWithoutKey);
        }

        protected override void OnStart(string[] args)
        {
            _logger.LogInfo("***** Starting ERC service version {0} in {1}", VersionInfo.FullVersion, _workingDirectory);
            // Flags are refreshed before any of them is used, so the log level override and
            // RestartAfterMin reflect current values.
            Flags.GetFlags(_logger).Refresh(_logger);
            if (Flags.GetFlags(_logger).LogLevelIsOverridden)
            {
                _logger.SetLogging(Flags.GetFlags(_logger).LogLevelOverride);
            }
            // From here on, an unhandled exception is logged, written to a minidump, and the dump
            // folder is trimmed.
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;
            CrashHandler.cleanupDumpDirectory(MaxDumps, MaxDumpAgeDays);

            _flagRefreshTimer = new ManagedTimer(FlagRefreshInterval);
            // Keeps refreshing every FlagRefreshInterval until OnStop stops the timer.
            _flagRefreshTimer.Elapsed += (sender, e) => Flags.GetFlags(_logger).Refresh(_logger);
            _flagRefreshTimer.Start();

            // The host opens before registration, so GetStatus can be called while asset sync and
            // DNS protection are still null, which it handles. The binding uses no security and
            // listens on the configured StatusMonitorAddress.
            string address = ConfigurationManager.AppSettings["StatusMonitorAddress"];
            _statusHost = new ServiceHost(typeof(StatusMonitorService));
            _statusHost.AddServiceEndpoint(typeof(IErcStatusDataMonitor), new NetTcpBinding(SecurityMode.None), address);
            _statusHost.Open();
            _logger.LogInfo("Status monitor listening on {0}", address);

            _transport = Transport.ConstructTransport(_logger, "Transport: ");

            TelemetryConfig telemetryConfig = TelemetryBeacon.LoadTelemetryConfig(_logger, _workingDirectory);
            BeaconConfig beaconConfig = ServiceBeacon.LoadBeaconConfig(_logger, _workingDirectory);
            // Both beacons take the logger's beacon directory and the same SendLogsInterval;
            // whether the probe beacon sends follows the telemetry config.
            _serviceBeacon = new ServiceBeacon(_logger, _workingDirectory, _logger.BeaconDirectory, _logger.GetBeaconAppender(),
                                               beaconConfig.WriteLogs, beaconConfig.SendLogs, beaconConfig.SendLogsInterval);
            _probeBeacon = new TelemetryBeacon(_logger, _workingDirectory, _logger.BeaconDirectory,
                                               telemetryConfig.ShouldSend, beaconConfig.SendLogsInterval);
            // The telemetry logger writes into the probe beacon's log directory. It is handed back
            // to that beacon before Reconfigure and StartLogging, so the first records,
            // TelemetryEnabled and ServiceUp, go through a configured logger.
            _telemetry = new TelemetryLogging(_probeBeacon.LogFileDirectory, '\v', _logger, 1572864L, 10485760L);
            _probeBeacon.SetTelemetryLogger(_telemetry);
            _telemetry.Reconfigure(telemetryConfig);
            _telemetry.StartLogging();
            _telemetry.Log(new TelemetryEnabledTelemetry(DnsRunState.Reserved).ToString());
            _telemetry.Log(new ServiceUpTelemetry().ToString());

            _restarter = new ServiceRestarter(_logger, ServiceName, _workingDirectory);
            if (Flags.GetFlags(_logger).RestartAfterMin > 0)
            {
                // One-shot timer: RestartAfterMin minutes converted to milliseconds (for example,
                // 120 gives 7,200,000 ms), after which TriggerRestart(true) runs once. The flag is
                // read only here.
                _restartTimer = new ManagedTimer(Flags.GetFlags(_logger).RestartAfterMin * 60000.0) { AutoReset = false };
                _restartTimer.Elapsed += (sender, e) => _restarter.TriggerRestart(true);
                _restartTimer.Start();
            }
            _migrator = new OrgMigrator(_logger, _workingDirectory, _restarter);
            _deviceKeyProvider = new ServiceDeviceKeyProvider();

            // Runs before any NIC object exists. The watcher is started before NicManager is
            // built, because NicManager takes it.
            DnsCryptProxy.KillAll(_logger);
            _networkAbstraction = new DefaultNetworkAbstraction(_logger);
            _nicWatcher = new NicWatcher(_logger, _networkAbstraction);
            _nicWatcher.SetTelemetryLogger(_telemetry);
            _nicWatcher.Start();
            _nicManager = new NicManager(_logger, _networkAbstraction, _nicWatcher, _workingDirectory, true, true, 20000, 2, true);

            _serviceWatcher = new ServiceWatcher(_logger);
            _serviceWatcher.Start();

            _registration = new DeviceRegistration(_logger, _workingDirectory, _transport, _migrator, _deviceKeyProvider, string.Empty, _restarter);
            // Subscribed before Start, so a registration that completes immediately still reaches
            // DeviceRegistrationCompleted.
            _registration.deviceRegistrationCompleted += DeviceRegistrationCompleted;
            _registration.Start();
        }

        private void DeviceRegistrationCompleted(OrgInfoData orgData, ConfigData configData)
        {
            // Without this check, a registration finishing after OnStop would start parts that
            // nothing stops.
            if (_stopped)
            {
                return;
            }
            _logger.LogInfo("Device registered: org {0}, device {1}", orgData.OrganizationId, configData.DeviceId);

            _assetSync = new AssetSync(_workingDirectory, _nicManager, _logger, _transport, _telemetry, _deviceKeyProvider,
                                       new ServiceRecoveryModifier(ServiceName), orgData, configData, string.Empty, true, _restarter, _registration);
            // The migrator receives the registration details once asset sync exists, and
            // PolicyReceived is the first policy handler attached.
            _migrator.ApplyRegistrationDetails(_assetSync, orgData, configData);
            _assetSync.NewPolicyOrProfileEvent += PolicyReceived;

            _serviceBeacon.SetOrgConfig(orgData, configData);
            _probeBeacon.SetOrgConfig(orgData, configData);
            // An event with an out parameter returns the value set by the last handler it calls,
            // so every handler assigns toOrg, here to null.
            _assetSync.NewPolicyOrProfileEvent += (SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newProfile, out OrgInfoData toOrg) =>
            {
                toOrg = null;
                _serviceBeacon.ApplyPolicyAndProfile(policy, profile, newProfile);
            };
            _assetSync.NewPolicyOrProfileEvent += (SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newProfile, out OrgInfoData toOrg) =>
            {
                toOrg = null;
                _probeBeacon.ApplyPolicyAndProfile(policy, profile, newProfile);
            };

            // The downloader starts before the upgrader that takes it, and is then given to asset
            // sync as its upgrade-ready source.
            _upgradeDownloader = new UpgradeDownloader(_logger, _assetSync, _transport, _workingDirectory);
            _upgradeDownloader.Start(orgData, configData);
            _upgrader = new ServiceUpgrader(_logger, _telemetry, _workingDirectory, _assetSync, _upgradeDownloader, false);
            _upgrader.Start(orgData, configData);
            _assetSync.SetUpgradeStatsProvider(_upgradeDownloader);

            // The timeout manager is started before DnsProtection, which takes it.
            var dnsTimeoutManager = new DnsTimeoutManagerDummy(_logger, _nicManager, _workingDirectory);
            dnsTimeoutManager.Start();
            _dnsProtection = new DnsProtection(_workingDirectory, _logger, _telemetry, _nicWatcher, _nicManager, _transport,
                                               dnsTimeoutManager, new DnsProbe(), _assetSync, orgData, configData, true, true);
            _dnsProtection.Start();

            // Create can return null, so IP protection is checked for null here, in OnStop and in
            // OnPowerEvent.
            _ipProtection = IpProtection.Create(_logger, _telemetry, _nicWatcher, _transport, _assetSync, _dnsProtection, _workingDirectory, orgData, configData, null);
            if (_ipProtection != null)
            {
                _ipProtection.Start();
            }

            // Started last, once every NewPolicyOrProfileEvent handler and every part that depends
            // on asset sync is in place, so the first policy reaches all of them.
            _assetSync.Start();
        }

        /// <summary>
        /// Writes a minidump on any unhandled exception and trims the folder to the same limits
        /// used at start.
        /// </summary>
        private void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _logger.LogFatal("Unhandled exception: {0}", e.ExceptionObject);
            CrashHandler.CreateMiniDump(DumpFolder);
            CrashHandler.cleanupDumpDirectory(MaxDumps, MaxDumpAgeDays);
        }

        /// <summary>
        /// A policy can change the stop and uninstall keys in the registry: read them again.
        /// </summary>
        private void PolicyReceived(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newProfile, out OrgInfoData toOrg)
        {
            toOrg = null;
            // Serializes the whole policy to JSON and logs it at info level.
            _logger.LogInfo("Policy received: {0}", new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(policy));
            Flags.GetFlags(_logger).Refresh(_logger);
        }

        /// <summary>
        /// Order matters. The status host is aborted first, without waiting on open calls. DNS
        /// protection stops before FinalRestoreNicDefaults, which runs while the NIC watcher and
        /// network abstraction still exist. ServiceDown is logged before telemetry stops and the
        /// beacons are disposed. The logger goes last because every step logs.
        /// </summary>
        protected override void OnStop()
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            _logger.LogInfo("Stopping ERC service");
            if (_statusHost != null)
            {
                _statusHost.Abort();
                _statusHost = null;
            }
            if (_ipProtection != null)
            {
                _ipProtection.Dispose();
            }
            if (_assetSync != null)
            {
                _assetSync.Stop();
            }
            if (_upgrader != null)
            {
                _upgrader.Stop();
                // The downloader and upgrader are created together, so the upgrader check covers
                // both.
                _upgradeDownloader.Stop();
            }
            if (_registration != null)
            {
                _registration.Stop();
                _registration = null;
            }
            if (_serviceWatcher != null)
            {
                _serviceWatcher.Stop();
            }
            if (_dnsProtection != null)
            {
                _dnsProtection.Stop();
                _dnsProtection.Dispose();
            }
            if (_nicManager != null)
            {
                _nicManager.FinalRestoreNicDefaults();
            }
            if (_nicWatcher != null)
            {
                _nicWatcher.Dispose();
            }
            if (_networkAbstraction != null)
            {
                _networkAbstraction.Dispose();
            }
            if (_telemetry != null)
            {
                _telemetry.Log(new ServiceDownTelemetry().ToString());
                _telemetry.StopLogging();
            }
            if (_probeBeacon != null)
            {
                _probeBeacon.Dispose();
                // Both beacons are created together in OnStart, so one null check covers them.
                _serviceBeacon.Dispose();
            }
            if (_restartTimer != null)
            {
                _restartTimer.Stop();
            }
            if (_flagRefreshTimer != null)
            {
                _flagRefreshTimer.Stop();
                _flagRefreshTimer = null;
            }
            _logger.LogInfo("***** ERC service stopped");
            _logger.MyDispose();
        }

        protected override void OnShutdown()
        {
            // A system shutdown runs the same teardown; _stopped makes it a no-op after a normal
            // stop.
            OnStop();
        }

        /// <summary>
        /// Suspend and resume go to IP protection and the telemetry (Windows sends ResumeAutomatic on
        /// every resume).
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (_ipProtection != null)
            {
                _ipProtection.OnPowerEvent(powerStatus);
            }
            // Only Suspend and ResumeAutomatic write telemetry; every other status reaches IP
            // protection alone. Returning true grants a QuerySuspend request.
            if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                _telemetry.Log(new SuspendTelemetry().ToString());
            }
            else if (powerStatus == PowerBroadcastStatus.ResumeAutomatic)
            {
                _telemetry.Log(new ResumeTelemetry().ToString());
            }
            return true;
        }

        /// <summary>
        /// Never null: what the running parts report, with empty ids before registration.
        /// </summary>
        public ErcStatusData GetStatus()
        {
            // The fields are copied to locals once, so each null check and the call after it use
            // the same object even if registration completes in the meantime.
            AssetSync assetSync = _assetSync;
            DnsProtection dnsProtection = _dnsProtection;
            // Until DNS protection exists, both families report DnsRunState.Reserved.
            return new ErcStatusData
            {
                deviceID = assetSync == null ? string.Empty : assetSync.DeviceID,
                orgID = assetSync == null ? string.Empty : assetSync.OrgID,
                dns4State = dnsProtection == null ? DnsRunState.Reserved : dnsProtection.GetStats4().runState,
                dns6State = dnsProtection == null ? DnsRunState.Reserved : dnsProtection.GetStats6().runState,
                ipProtectionStatus = IpProtection.GetIpListStatus(),
                version = VersionInfo.FullVersion
            };
        }

        /// <summary>
        /// Stops the service even where a stop key is required: the caller has checked the key.
        /// The stop closes the status host, so it comes a second later, after the reply to the
        /// call that asked for it.
        /// </summary>
        public void DoShutdown()
        {
            _logger.LogInfo("Shutdown requested through the status monitor");
            if (_shutdownTimer == null)
            {
                // One-shot timer: Stop runs once, a second after the first request.
                _shutdownTimer = new ManagedTimer(1000) { AutoReset = false };
                _shutdownTimer.Elapsed += (sender, e) => Stop();
                _shutdownTimer.Start();
            }
        }
    }
}
