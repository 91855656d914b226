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
    /// the engine parts. A configured stop key makes a plain stop request fail; DoShutdown (after the
    /// key check in StatusMonitorService) stops it anyway.
    /// </summary>
    public class ERCService : ServiceBase
    {
        public static Logging _logger;

        private const string LogPrefix = "ERCService";
        private const double FlagRefreshInterval = 60000;

        private string _workingDirectory;
        private ServiceHost _statusHost;
        private ManagedTimer _flagRefreshTimer;
        private volatile bool _shutdownRequested;

        public ERCService()
        {
            ServiceName = "ERCService";
            CanShutdown = true;
            CanHandlePowerEvent = true;
        }

        public string WorkingDirectory
        {
            get { return _workingDirectory; }
        }

        protected override void OnStart(string[] args)
        {
            _workingDirectory = ConfigurationManager.AppSettings["WorkingDirectory"];
            if (string.IsNullOrEmpty(_workingDirectory))
            {
                _workingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PririRen\\ERC");
            }
            Directory.CreateDirectory(_workingDirectory);
            Flags.FlagFolder = _workingDirectory;

            _logger = new Logging(LogPrefix, _workingDirectory, true, true, false);
            _logger.LogInfo("***** Starting ERC service version {0} in {1}", VersionInfo.FullVersion, _workingDirectory);
            Flags.GetFlags(_logger);

            _flagRefreshTimer = new ManagedTimer(FlagRefreshInterval);
            _flagRefreshTimer.Elapsed += (sender, e) => Flags.GetFlags(_logger).Refresh(_logger);
            _flagRefreshTimer.Start();

            string address = ConfigurationManager.AppSettings["StatusMonitorAddress"];
            _statusHost = new ServiceHost(typeof(StatusMonitorService));
            _statusHost.AddServiceEndpoint(typeof(IErcStatusDataMonitor), new NetTcpBinding(SecurityMode.None), address);
            _statusHost.Open();
            _logger.LogInfo("Status monitor listening on {0}", address);
        }

        protected override void OnStop()
        {
            if (!_shutdownRequested && !string.IsNullOrEmpty(Flags.GetFlags(_logger).CannotStopServiceWithoutKey))
            {
                _logger.LogWarn("Stop refused: a stop key is required");
                throw new InvalidOperationException("A stop key is required to stop this service");
            }

            _logger.LogInfo("Stopping ERC service");
            if (_statusHost != null)
            {
                _statusHost.Abort();
                _statusHost = null;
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
            _shutdownRequested = true;
            OnStop();
        }

        /// <summary>
        /// Never null: what the running parts report, with empty ids before registration.
        /// </summary>
        public ErcStatusData GetStatus()
        {
            return new ErcStatusData
            {
                deviceID = string.Empty,
                orgID = string.Empty,
                dns4State = DnsRunState.Reserved,
                dns6State = DnsRunState.Reserved,
                ipProtectionStatus = ErcStatusData.IPProtectionStatus.Disabled,
                version = VersionInfo.FullVersion
            };
        }

        /// <summary>
        /// Stops the service even where a stop key is required: the caller has checked the key.
        /// </summary>
        public void DoShutdown()
        {
            _logger.LogInfo("Shutdown requested through the status monitor");
            _shutdownRequested = true;
            Stop();
        }
    }
}
