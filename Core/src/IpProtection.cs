/*
 * Keeps a RAS VPN tunnel to the profile's VPN host dialed and drives native IP-layer filtering
 * through an IpBlocking context, reacting to policy, power, adapter and RAS state changes. Almost
 * all state changes run as tasks on one WorkThread: timer handlers, native callbacks and event
 * handlers only queue work, and the Scheduled* methods that check IsOnWorkThread refuse to run
 * elsewhere. ScheduledApplyPolicy decides whether blocking is enabled, installs default test
 * lists, starts the 15 minute list downloads and schedules the dial; a separate download thread
 * tries V3 then V1 and hands changed lists to ScheduledListDownloadCompleted. Dial results come
 * back through VpnConnectionCallback to ScheduledUpdateVpnState, with a watchdog and a squared
 * backoff around retries. Create builds the working instance or returns null, Start must run
 * before any dial, and Dispose stops the work thread before releasing the native context.
 */
#pragma warning disable CS0162

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using NETWORKLIST;

namespace Core
{
    ///
    /// The IpProtection object implements the client ip protection feature
    /// (specifically tunnel management and traffic blocking).  It makes generous
    /// use of the IpBlocking object for the actual traffic filtering logic.  This
    /// object is responsible for keeping tabs on network state changes and
    /// connection states and coordinating the ip blocking behavior to
    /// protect the client while they are off network.
    ///
    /// NOTE: Windows XP and Vista are explicitly not supported.
    ///
    public class IpProtection : IDisposable
    {
        /// <summary>
        /// Prefixes for the two LogWrapper instances: LogLabel for messages from this class,
        /// IpBlockingLogLabel for lines forwarded from the IpBlocking log callbacks, so both
        /// sources can be told apart in one log.
        /// </summary>
        public const string LogLabel = "IP Protection: ";
        public const string IpBlockingLogLabel = "IP BLOCKING: ";
        /// <summary>
        /// One name serves as the phonebook section written by SavePhonebook, the entry VPNDial
        /// dials, the adapter name or description looked for by GetLocalAddressData,
        /// GetInterfaceIndex, BackgroundApplyMTU and ScheduledSetUmbrellaLocation, and the
        /// interface named in the netsh commands, so changing it changes all of these together.
        /// </summary>
        public const string PhoneBookEntry = "Umbrella";
        /// <summary>
        /// GetDefaultIPLists and ScheduledListDownloadCompleted add these three single-address
        /// blocks to the grey list (and usually the curated list), so any grey list passed to
        /// SetAddressLists contains all three of them.
        /// </summary>
        public const string IpBlockTestCidr1 = "203.0.113.91/32"; // old designated test block
        public const string IpBlockTestCidr2 = "203.0.113.40/32"; // new designated test block
        public const string IpBlockTestCidr3 = "203.0.113.253/32"; // newer designated test block
        /// <summary>
        /// Milliseconds (180 000); when a policy apply brings a profile flagged as new,
        /// _newProfileTimeout is moved this far ahead, and both the dial at the end of
        /// ScheduledApplyPolicy and reconnects in ScheduledUpdateNetworkDetails wait until it has
        /// passed.
        /// </summary>
        private const double NewProfileDelay = 1000d * 60d * 3d; // 3 minutes
        private const double ProbeInterval = 1000d * 30d; // time between probe attempt cycles
        /// <summary>
        /// Period in milliseconds (900 000) of the auto-resetting _listDownloadTimer, whose handler
        /// starts one download thread per tick.
        /// </summary>
        private const double ListDownloadInterval = 1000d * 60d * 15d; // 15 minutes
        private const double ConnectionWatchTimeout = 1000d * 30d; // max time that the watch dog allows between vpn state changes

        /// <summary>
        /// File in the working directory that collects route strings reported through the
        /// route-injected callback; ScheduledLogRouteInjected appends to it, and
        /// ReadClientRouteInjections reads, deduplicates and rewrites it before its routes are
        /// merged into the curated list.
        /// </summary>
        private const string ClientInjectionsFileName = "client_routes.conf";
        /// <summary>
        /// The three custom_* files are read only when the UseCustomIpFilterLists flag is set, and
        /// then replace the server download on each download run.
        /// </summary>
        private const string CustomBlackListFileName = "custom_black.conf";
        private const string CustomGreyListFileName = "custom_grey.conf";
        private const string CustomCuratedListFileName = "custom_curated.conf";
        /// <summary>
        /// Static, so shared by all instances: the maintenance constructor and the finalizer of any
        /// instance set it to DateTime.MaxValue, which the code uses for no recorded success, and
        /// DownloadTunnelListsThreadProc sets it to the current time.
        /// </summary>
        private static DateTime _TimeLastSuccessfulAddresslistDownload;
        
        private readonly AssetSync _assetSync;
        private readonly IpTunnelListV3Downloader _iplistV3Downloader;
        private readonly IpTunnelListV2Downloader _iplistV2Downloader;
        private readonly IpTunnelListDownloader _blocklistDownloader;
        private readonly IpTunnelListDownloader _curatedlistDownloader;
        private readonly IpTunnelListDownloader _greylistDownloader;
        /// <summary>
        /// Shared by V3 and V1 to look up the sync host's server id, which only labels log messages
        /// and never gates the list download.
        /// </summary>
        private readonly IpfServerIdDownloader _serverIdDownloader;
        /// <summary>
        /// Receives netsh output lines through SetMTUOutputDataReceived while BackgroundApplyMTU
        /// waits for the process; it is cleared at the start of each run, so only output from the
        /// latest run is kept.
        /// </summary>
        private readonly List<string> _setMTUBuffer = new List<string>();
        /// <summary>
        /// Clamp range applied by BackgroundApplyMTU after any UmbrellaMTU flag override;
        /// DefaultUmbrellaMTU is the value requested when a new IPv4 tunnel index appears.
        /// </summary>
        private const int MTUMaxSize = 1350;
        private const int MTUMinSize = 68;
        private const int DefaultUmbrellaMTU = 960;

        /// <summary>
        /// Guards _listDownloadThread, which is created from timer callbacks and from the work
        /// thread and joined in Dispose, so two threads can never both see no live download and
        /// each start one.
        /// </summary>
        private readonly object _threadLock = new object();
        /// <summary>
        /// Guards the swap of _policy and _profile in ScheduledApplyPolicy, the copies of _policy
        /// taken by the download methods, and the snapshots returned by the public status getters.
        /// </summary>
        private readonly object _policyLock = new object();
        private readonly ManagedTimer _listDownloadTimer;
        private readonly LogWrapper _logger;
        private readonly LogWrapper _ipBlockingLogger;
        private readonly string _phonebookFilePath;
        private readonly TelemetryLogging _tlogger;
        private readonly string _workingDirectory;
        private readonly WorkThread _workThread;
        /// <summary>
        /// Routes from the last applied curated set; ScheduledLogRouteInjected skips any route
        /// already in here, so the client route file only gains routes that the lists did not
        /// already carry.
        /// </summary>
        private readonly HashSet<string> _injectedRoutes = new HashSet<string>();
        private readonly string _injectedRoutesFilePath;
        /// <summary>
        /// The callback delegates are created once in the constructor and held in fields, so the
        /// same instances given to IpBlocking.Initialize and VPNDial remain referenced for the
        /// object's lifetime instead of being collected while still registered.
        /// </summary>
        private readonly IpBlocking.LogFn _ipbLogError;
        private readonly IpBlocking.LogFn _ipbLogWarn;
        private readonly IpBlocking.LogFn _ipbLogInfo;
        private readonly IpBlocking.LogFn _ipbLogDebug;
        private readonly IpBlocking.LogFn _ipbLogTrace;
        private readonly IpBlocking.LogFn _ipbLogVerbose;
        private readonly IpBlocking.RouteInjectedNotificationFn _ipbRouteInjected;
        private readonly IpBlocking.TelemetryLogFn _ipbTelemetry;
        private readonly IpBlocking.ConnectionStateNotificationFN _vpnCallback;
        private const uint MaxRetryDelayMillis = 20u * 60u * 1000u; // 20 minutes
        /// <summary>
        /// Delay used by ScheduledUpdateNetworkDetails when an address change interrupts a dial
        /// that was still in progress; the log message there prints the minutes as the literals 3
        /// and 0, so it does not follow this value.
        /// </summary>
        private const uint ConnectionResetGateTimeMillis = 1000u * 60u * 3u; // 3 minutes
        /// <summary>
        /// Last tunnel interface index per family, uint.MaxValue meaning none; only
        /// ScheduledUpdateUmbrellaInterface writes them, and ScheduledListDownloadCompleted reads
        /// the IPv4 one to choose which protection state to report.
        /// </summary>
        private uint _umbrellaInterface4 = uint.MaxValue;
        private uint _umbrellaInterface6 = uint.MaxValue;
        /// <summary>
        /// Handle filled by IpBlocking.Initialize and passed to every IpBlocking call; it is
        /// volatile because Dispose zeroes it on the caller's thread while tasks on the work thread
        /// may still read it.
        /// </summary>
        private volatile IntPtr _context;
        /// <summary>
        /// Last RAS state known on the work thread; ScheduledStartConnect dials only from
        /// Disconnected, ScheduledDisconnectComplete and the enable branch force it back there, and
        /// ScheduledFilterApplyMonitor overwrites it from the polled RAS status.
        /// </summary>
        private IpBlocking.RASCONNSTATE _vpnState = IpBlocking.RASCONNSTATE.RASCS_Disconnected;
        /// <summary>
        /// Last non-null policy and profile; ScheduledApplyPolicy keeps the stored value when given
        /// null, so calls with null arguments simply reevaluate what is already stored.
        /// </summary>
        private SyncResponseData _policy;
        private RoamingDeviceProfileResponseData _profile;
        /// <summary>
        /// Starts at construction time, so the new-profile gate is already open until a profile
        /// flagged as new pushes it three minutes ahead.
        /// </summary>
        private DateTime _newProfileTimeout = DateTime.Now;
        /// <summary>
        /// Comma-joined address lists with a trailing comma, as built by GetLocalAddressData;
        /// ScheduledUpdateNetworkDetails first compares the IPv4 one as a whole string and then as
        /// a set.
        /// </summary>
        private string _localAddresses4 = String.Empty;
        private string _localAddresses6 = String.Empty;
        private uint _vpnError;
        /// <summary>
        /// Retry counter fed to DetermineConnectionRetryDelay; failed probes, watchdog timeouts and
        /// dial errors raise it, while a successful connect, each enable or disable, and a
        /// network-change interruption reset it to 0.
        /// </summary>
        private int _vpnErrorCount;
        /// <summary>
        /// MD5 of each custom list as last reported changed; an empty array doubles as the marker
        /// for a missing file, so when all three files are absent at the first read nothing counts
        /// as changed and nothing is applied.
        /// </summary>
        private byte[] _customBlackHash = new byte[] { };
        private byte[] _customGreyHash = new byte[] { };
        private byte[] _customCuratedHash = new byte[] { };
        /// <summary>
        /// Set once the first downloaded or custom lists are handled and not cleared anywhere in
        /// this class; until then each enable installs the default test lists, and the dial and
        /// interface code report partial or in-progress states accordingly.
        /// </summary>
        private volatile bool _ipListsApplied;
        /// <summary>
        /// Local address from the last RAS state callback, null after a hang-up; while connected,
        /// ScheduledUpdateNetworkDetails treats the network as lost when this address is empty or
        /// missing from the new IPv4 set.
        /// </summary>
        private string _vpnLocalAddress = String.Empty;
        private bool _delayedConnectScheduled;
        private bool _disposed;
        private bool _enabled;
        /// <summary>
        /// _stopping is set by Stop and never cleared, and ScheduledApplyPolicy requires it to be
        /// false before enabling, so after Stop blocking cannot turn on again; _started is set by
        /// Start and cleared by ScheduledShutdown and Dispose.
        /// </summary>
        private bool _stopping;
        private bool _started;
        private bool _sleeping;
        private bool _disconnecting;
        private DateTime _watchdogPreviousStateChangeTime = DateTime.Now;
        private readonly TunnelProbe _tunnelProbe;
        /// <summary>
        /// At most one download thread reference is held; it is replaced only when null or
        /// finished, under _threadLock.
        /// </summary>
        private Thread _listDownloadThread;
        private readonly ManagedTimer _connectionAttemptWatchdog;
        /// <summary>
        /// Source of adapter lists and change events; ScheduledApplyPolicy also hands it the
        /// profile's VPN hostname.
        /// </summary>
        private readonly NicWatcher _nicWatcher;
        private readonly IAnyConnectAPICallback _anyConnectCallback;
        private readonly OrgInfoData _orgInfo;
        private readonly ConfigData _config;
        /// <summary>
        /// Starts true and changes only in ScheduledApplyAnyConnectVpnState; while false,
        /// ScheduledApplyPolicy computes enableIpBlocking as false.
        /// </summary>
        private bool _anyConnectVpnIsDisconnected = true;
        private readonly IDnsProtectionResultsProvider _probeDiscoveryResultsProvider;
        /// <summary>
        /// _effectiveBundleId and _effectiveOrgId select what V3 downloads: they start as null and
        /// the OrgInfoData org id, DNS protection results replace both together, and policy only
        /// fills an empty bundle id.
        /// </summary>
        private readonly object _effectiveBundleLock = new object();
        private string _effectiveBundleId;
        private string _effectiveOrgId;
        private readonly object _injectedRoutesFilePathLockObj = new object();
        /// <summary>
        /// Public and static, so one value covers every instance: Create sets it on a BFE failure,
        /// the disable path in ScheduledApplyPolicy passes it through CleaningUpOldFilters, and the
        /// finalizer of any instance resets it to Disabled.
        /// </summary>
        public static ErcStatusData.IPProtectionStatus _iplStatus;
        private ErcStatusData.RASDIalVPNStatus _rasStatus;
        /// <summary>
        /// _filtersToApplyCount, _filtersApplied and _filtersInFirewall are refreshed from native
        /// status by ScheduledFilterApplyMonitor; all four counters are seeded from a persisted
        /// layer in the constructor and zeroed when blocking is turned off.
        /// </summary>
        private int _filtersToApplyCount;
        private int _filtersApplied;
        private int _filtersInCalranexFirewall;
        /// <summary>
        /// Mirrors _iplDownloadFailureCount only on success (0) or once the count passes 2, so a
        /// reader sees 0 through the first two failures, then 3, 4 and 5, and stays at 5 after
        /// that.
        /// </summary>
        private int _failuresSinceLastSuccessfulAddresslistDownload;
        private int _filtersInFirewall;
        /// <summary>
        /// Raw value from GetUmbrellaRasDialVPNStatus; ScheduledFilterApplyMonitor treats 1 as
        /// connected and any other value as not.
        /// </summary>
        private uint _rasDialVPNStatus;
        private bool _BlockEnabled;
        private int _iplDownloadFailureCount;
        private readonly string _netsh;

        private const int _IPLEHardLimit = 70000;

        /// <summary>
        /// Factory for the working instance: it returns null on Windows older than 6.1, when the
        /// ForceIpBlockOff flag is set, or when construction throws, so callers get either an
        /// initialized object or nothing.
        /// </summary>
        public static IpProtection Create(ILogging logger, TelemetryLogging telemetryLogger, NicWatcher nicWatcher, ITransport transport, AssetSync sync, IDnsProtectionResultsProvider probeDiscoveryResultsProvider, string workingDirectory, OrgInfoData orgInfo, ConfigData config, IAnyConnectAPICallback anyconnectCallback)
        {
            // IPRJ will not work on Vista; this code isn't in the constructor because
            // we wait till after checking Vista to explicitly refer to any IPRJ specific type
            int major = Environment.OSVersion.Version.Major;
            int minor = Environment.OSVersion.Version.Minor;
            // Windows 7 is version 6.1; anything older returns null so no IP blocking types are
            // touched.
            if (major < 6 || (major == 6 && minor < 1))
            {
                if (logger != null)
                {
                    logger.LogInfo("IP Blocking: this feature is not supported on this version of Windows");
                }
                return null;
            }
            // The force-off flag makes Create return null just like an unsupported OS.
            if (Flags.GetFlags(logger).ForceIpBlockOffIsSet)
            {
                if (logger != null)
                {
                    logger.LogInfo("IP Blocking: feature is forced off");
                }
                return null;
            }

            // The verbose setting is pushed to IpBlocking before the constructor runs, so logging
            // during Initialize already follows it.
            IpBlocking.SetIPLEVerboseOutput(Flags.GetFlags(logger).TurnOnIPLEVerboseOutput);

            try
            {
                // throwException is true here, so a failed IpBlocking.Initialize and a missing
                // netsh.exe both surface as FileNotFoundException and are caught below, which also
                // marks the status as waiting for BFE.
                return new IpProtection(logger, telemetryLogger, transport, nicWatcher, sync, probeDiscoveryResultsProvider, workingDirectory, orgInfo, config, anyconnectCallback, true);
            }
            catch (System.IO.FileNotFoundException)
            {
                // file not found -> basefilter doesn't exist.. this is ok it just cleanly means IP layer filtering is not supported on this system
                _iplStatus = ErcStatusData.IPProtectionStatus.WaitingForBFEToStart;
                // ignore
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.LogError("Exception during ip blocking init: {0}", e.Message);
                    logger.LogDebug("Exception Details: {0}", e);
                }
            }
            // Every failure path ends here, so null covers the flag, the OS check, missing
            // netsh.exe, native init failure and any other constructor exception alike.
            return null;
        }

        /// <summary>
        /// Maintenance constructor: it runs one cleanup or dump action against a zero context and,
        /// as a side effect, resets the shared last-download time to DateTime.MaxValue for every
        /// instance.
        /// </summary>
        public IpProtection(IProtectionConstructorEnum action)
        {
            IntPtr ctx = IntPtr.Zero;
            // This constructor runs only the chosen maintenance action with a zero context; the
            // rest of the object stays uninitialized.
            _TimeLastSuccessfulAddresslistDownload = DateTime.MaxValue;
            // Both cleanup actions pass true for disablePersistentLayers; the quiet variant
            // differs only in its last argument.
            bool disablePersistentLayers = true;

            switch (action)
            {
                case IProtectionConstructorEnum.CleanupCalranexLayersQuietly: IpBlocking.CleanupCalranexLayers(ctx, disablePersistentLayers, true); break;
                case IProtectionConstructorEnum.CleanupCalranexLayers: IpBlocking.CleanupCalranexLayers(ctx, disablePersistentLayers, false); break;
                case IProtectionConstructorEnum.DumpFilterLayersToHumanReadable: IpBlocking.DumpFilterLayersToHumanReadable(ctx); break;
                default: break;
            }
        }

        /// <summary>
        /// Actions for the maintenance constructor; ScheduledApplyPolicy uses
        /// CleanupCalranexLayersQuietly when blocking is turned off.
        /// </summary>
        public enum IProtectionConstructorEnum
        {
            CleanupCalranexLayers,
            DumpFilterLayersToHumanReadable,
            CleanupCalranexLayersQuietly,

        }

        /// <summary>
        /// Both fields it touches are static, so finalizing any instance, a discarded maintenance
        /// instance included, sets the status and last-download time seen by all instances.
        /// </summary>
        ~IpProtection()
        {
            _iplStatus = ErcStatusData.IPProtectionStatus.Disabled;
            _TimeLastSuccessfulAddresslistDownload = DateTime.MaxValue;
        }

        /// <summary>
        /// Wires the logging wrappers, native callbacks, downloaders and timers, initializes the
        /// native context with options taken from flags, seeds the status counters from any
        /// persisted filter layer and starts the work thread; nothing is dialed until Start and a
        /// policy apply.
        /// </summary>
        private IpProtection(ILogging logger, TelemetryLogging telemetryLogger, ITransport transport, NicWatcher nicWatcher, AssetSync sync, IDnsProtectionResultsProvider probeDiscoveryResultsProvider, string workingDirectory, OrgInfoData orgInfo, ConfigData config, IAnyConnectAPICallback anyConnectCallback, bool throwException)
        {
            _orgInfo = orgInfo;
            _config = config;
            _logger = new LogWrapper(logger, LogLabel);
            _ipBlockingLogger = new LogWrapper(logger, IpBlockingLogLabel);
            _anyConnectCallback = anyConnectCallback;
            _tlogger = telemetryLogger;
            _assetSync = sync;
            _nicWatcher = nicWatcher;
            _workingDirectory = workingDirectory;
            // rasphone.pbk in the working directory is the file SavePhonebook writes and VPNDial
            // is given.
            _phonebookFilePath = Path.Combine(_workingDirectory, "rasphone.pbk");
            _injectedRoutesFilePath = Path.Combine(_workingDirectory, ClientInjectionsFileName);
            _phonebookFilePath = Path.Combine(_workingDirectory, "rasphone.pbk");

            if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
            {
                _logger.LogDebug("OPI-1587: About to set _ipstatus - it is currently{0} - setting it to {1}", _iplStatus, ErcStatusData.IPProtectionStatus.Disabled);
            }


            _rasStatus = ErcStatusData.RASDIalVPNStatus.Disabled;
            _iplDownloadFailureCount = 0;
            _failuresSinceLastSuccessfulAddresslistDownload = _iplDownloadFailureCount;
            _ipbLogError = IpBlockingLogError;
            _ipbLogWarn = IpBlockingLogWarn;
            _ipbLogInfo = IpBlockingLogInfo;
            _ipbLogDebug = IpBlockingLogDebug;
            _ipbLogTrace = IpBlockingLogTrace;
            _ipbLogVerbose = IpBlockingLogVerbose;
            _ipbRouteInjected = IpBlockingRouteInjected;
            _ipbTelemetry = IpBlockingLogTelemetry;
            _vpnCallback = VpnConnectionCallback;
            _anyConnectVpnIsDisconnected = true;
            _effectiveBundleId = null;
            // _orgInfo is dereferenced here, so a null orgInfo throws and Create returns null; the
            // bundle id is left for policy or DNS results to fill.
            _effectiveOrgId = _orgInfo.OrganizationId;

            // Found as NicUtils finds it: in the system directory.
            string netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
            // netsh is required for DNS and MTU changes; without it construction fails with
            // FileNotFoundException, which Create treats as unsupported.
            if (!File.Exists(netsh))
            {
                _logger.LogWarn("netsh.exe not found; can not engage IP Protection");
                throw new FileNotFoundException("could not find netsh.exe", "netsh.exe");
            }
            _netsh = netsh;

            Transport ipTunnelByServerIdTransport = Transport.ConstructTransport(logger, "IP list v1 transport: ");
            // The V3 and V2 downloaders share one transport and the three V1 list downloaders and
            // the server id downloader share the other.
            Transport ipTunnelListV3Transport = Transport.ConstructTransport(logger, "IP list v2 transport: ");
            _iplistV3Downloader = new IpTunnelListV3Downloader(ipTunnelListV3Transport, _workingDirectory, "ip-tunnel-v2", logger, "IP tunnel downloader v3");
            _iplistV2Downloader = new IpTunnelListV2Downloader(ipTunnelListV3Transport, _workingDirectory, "ip-tunnel-v2", logger, "IP tunnel downloader v2");
            _blocklistDownloader = new IpTunnelListDownloader(ipTunnelByServerIdTransport, _workingDirectory, "ip-tunnel-black", logger, "IP blocklist downloader");
            _greylistDownloader = new IpTunnelListDownloader(ipTunnelByServerIdTransport, _workingDirectory, "ip-tunnel-grey", logger, "IP greylist downloader");
            _curatedlistDownloader = new IpTunnelListDownloader(ipTunnelByServerIdTransport, _workingDirectory, "ip-tunnel-curated", logger, "IP curatedlist downloader");
            _serverIdDownloader = new IpfServerIdDownloader(ipTunnelByServerIdTransport, logger);
            _tunnelProbe = new TunnelProbe(_logger, this);
            _listDownloadThread = null;
            // The list timer's handler starts a download thread itself, while the watchdog's
            // handler only queues a task, so only the watchdog check runs on the work thread.
            _listDownloadTimer = new ManagedTimer(ListDownloadInterval) { AutoReset = true };
            _listDownloadTimer.Elapsed += (sender, arguments) => ListDownloadTimerElapsed(sender, arguments);
            _connectionAttemptWatchdog = new ManagedTimer(ConnectionWatchTimeout) { AutoReset = true };
            _connectionAttemptWatchdog.Elapsed += (sender, arguments) => ConnectionWatchdogTimerElapsed(sender, arguments);
            // ctx receives the native handle from Initialize and is copied into _context below.
            IntPtr ctx = IntPtr.Zero;
            bool useTransactions = true;

            if (Flags.GetFlags(_logger).DisableIPLETransactions)
            {
                useTransactions = false;
            }

            bool caching = true;
            // The persistent-layer flag turns caching off.
            if (Flags.GetFlags(_logger).EnableIPLEPersistentLayer)
            {
                caching = false;
            }


            bool disableCrc32Optimization = false;
            if (Flags.GetFlags(_logger).DisableIPLECRC32Optimization)
            {
                disableCrc32Optimization = true;
            }

            bool filterdumpOnApply = false;
            if (Flags.GetFlags(_logger).IPLEDump)
            {
                filterdumpOnApply = true;
            }



            var workingDirectoryBuffer = new StringBuilder(workingDirectory);
            // DisableIPLECaching sets bfeManageOnly here and also triggers the layer cleanup right
            // after init, while the caching argument follows only the EnableIPLEPersistentLayer
            // flag; the two flags act independently.
            bool bfeManageOnly = false;

            if (Flags.GetFlags(_logger).DisableIPLECaching)
            {
                bfeManageOnly = true;
            }

            // A nonzero result throws when throwException is set, so the code below runs only
            // after a successful init in that case.
            if (IpBlocking.Initialize(_ipbRouteInjected, _ipbTelemetry, _ipbLogError, _ipbLogWarn, _ipbLogInfo, _ipbLogDebug, _ipbLogTrace, _ipbLogVerbose, ref ctx, bfeManageOnly, useTransactions, false, caching, disableCrc32Optimization, filterdumpOnApply, workingDirectoryBuffer) != 0)
            {
                if (throwException)
                {
                    throw new System.IO.FileNotFoundException("BFE");
                }
                _logger.LogError("failed to initialize");
            }

           // Enabled is set before the persisted-layer check below, which may replace it with
           // UsingPersistantLayerBlackList.
           _iplStatus = ErcStatusData.IPProtectionStatus.Enabled;
            _context = ctx;

            // With caching disabled, persistent layers left from an earlier run are removed at
            // startup.
            if (Flags.GetFlags(_logger.RawLogger).DisableIPLECaching)
            {
                // caching sits in the argument position the maintenance constructor names
                // disablePersistentLayers, so the EnableIPLEPersistentLayer flag decides that
                // argument for this cleanup.
                IpBlocking.CleanupCalranexLayers(ctx, caching, true);
            }
            else
            {


                // A nonzero count means a persisted blacklist layer is still installed; its filter
                // count seeds the reported status.
                uint persistedFilterCount = IpBlocking.VerifyLayerExists(_context);
                if (persistedFilterCount > 0)
                {
                    _iplStatus = ErcStatusData.IPProtectionStatus.UsingPersistantLayerBlackList;
                    _filtersInFirewall = (int)persistedFilterCount;

                    if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
                    {
                        logger.LogError("OPI-1587: setting _filtersToApplyCount from {0} to {1}", _filtersToApplyCount, persistedFilterCount);
                    }
                    _filtersToApplyCount = (int)persistedFilterCount;
                    _filtersApplied = (int)persistedFilterCount;
                    _filtersInCalranexFirewall = (int)persistedFilterCount;
                }
                else
                {
                    _iplStatus = ErcStatusData.IPProtectionStatus.Enabled;
                }
            }
            
            // The work thread is started before the policy event is subscribed, so an event raised
            // immediately already has a running queue to land in.
            _workThread = new WorkThread(logger, "IP Protection Work Thread");
            _workThread.Start();
            // Subscribed here and again in Start, so after Start the handler is attached twice and
            // each policy event queues two applies.
            _assetSync.NewPolicyOrProfileEvent += SetPolicyAndProfile;
            _probeDiscoveryResultsProvider = probeDiscoveryResultsProvider;
        }

        /// 
        /// Public function to get IPRJ test results
        /// 
        /// IP Layer Status Results
        public static ErcStatusData.IPProtectionStatus GetIpListStatus()
        {
            return _iplStatus;
        }
        
        /// 
        /// Public function to get IPL test results
        /// 
        /// IP Layer Status Results
        public ErcStatusData.RASDIalVPNStatus GetRASVPNStatus()
        {
            // These instance getters take _policyLock for a snapshot, so a caller can briefly wait
            // while ScheduledApplyPolicy holds it; GetIpListStatus reads its static field without
            // the lock.
            lock (_policyLock)
            {
                if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
                {
                    _logger.LogDebug("OPI - 1587: GetRASVPNStatus returning _rasStatus of {0}", _rasStatus);
                }
                return _rasStatus;
            }
        }

        public int GetFiltersInFirewall()
        {
            lock (_policyLock)
            {
                return _filtersInFirewall;
            }
        }
        
        public uint GetRasDialVPNStatus()
        {
            lock (_policyLock)
            {
                return _rasDialVPNStatus;
            }
        }

        public int GetFilterToApplyCount()
        {
            lock (_policyLock)
            {
                if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
                {
                    _logger.LogError("OPI - 1587: _filtersTotalCount is {0}", _filtersToApplyCount);
                }
                return _filtersToApplyCount;
            }
        }

        public int GetFailuresSinceLastSuccessfulAddresslistDownload()
        {
            lock (_policyLock)
            {
                return _failuresSinceLastSuccessfulAddresslistDownload;
            }
        }

        

        public int GetFiltersInCalranexFirewall()
        {
            lock (_policyLock)
            {
                return _filtersInCalranexFirewall;
            }
        }

        public DateTime GetTimeOfLastSuccessfulAddresslistDownload()
        {
            lock (_policyLock)
            {
                return _TimeLastSuccessfulAddresslistDownload;
            }
        }
        
        public int GetFiltersApplied()
        {
            lock (_policyLock)
            {
                return _filtersApplied;
            }
        }
        
        /// <summary>
        /// Handler for DNS protection results, attached in Start and detached in Stop. Only results
        /// carrying both an effective org id and a bundle id are used, and they replace the V3
        /// download identity as a pair under _effectiveBundleLock, so a DNS result never changes
        /// one without the other.
        /// </summary>
        private void DnsProtectionResultsOccurred(AddressFamily af, DnsProtectionStateMachine.NetworkDiscoveryResults results)
        {
            if (results == null)
            {
                return;
            }

            if (results != null &&
                !string.IsNullOrEmpty(results.effectiveOrgId) &&
                !string.IsNullOrEmpty(results.bundleId))
            {
                lock (_effectiveBundleLock)
                {
                    _effectiveOrgId = results.effectiveOrgId;
                    _effectiveBundleId = results.bundleId;
                }
            }
        }

        public void Start()
        {
            if (_disposed)
            {
                return;
            }
            _logger.LogDebug("start received, starting...");
            _started = true;
            // The last known policy and profile are applied at start so protection does not wait
            // for the next sync.
            _workThread.ScheduleTask(() => ScheduledApplyPolicy(_assetSync.lastResponseData, _assetSync.RoamingProfile, false), "apply policy");
            // The filter monitor re-queues itself after each pass while _stopping is false, so
            // this single task keeps status polling going for the life of the work thread.
            _workThread.ScheduleTask(() => ScheduledFilterApplyMonitor(), "monitor filter application");
            // DNS results update the effective bundle only between this subscription and the
            // removal in Stop.
            _probeDiscoveryResultsProvider.DnsProtectionResultsEvent += DnsProtectionResultsOccurred;
            _assetSync.NewPolicyOrProfileEvent += SetPolicyAndProfile;
            _iplStatus = ErcStatusData.IPProtectionStatus.Enabled;
        }

        public void Stop()
        {
            _assetSync.NewPolicyOrProfileEvent -= SetPolicyAndProfile;
            // _stopping is set before the shutdown task is queued, so download loops that check it
            // between fetches and ScheduledApplyPolicy's enable test already see it while earlier
            // tasks drain.
            _stopping = true;
            _logger.LogDebug("stop received, stopping...");
            // Shutdown runs as the work thread's final task, after tasks already queued.
            _workThread.Stop(() => ScheduledShutdown());
            _probeDiscoveryResultsProvider.DnsProtectionResultsEvent -= DnsProtectionResultsOccurred;
            // The status becomes Disabled at once, before the queued shutdown has actually run.
            _iplStatus = ErcStatusData.IPProtectionStatus.Disabled;
            _logger.LogDebug("stopped");
        }

        public bool IsStarted
        {
            get
            {
                return _started;
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _logger.LogInfo("disposing...");
            }
            // _started is cleared before Stop so RAS callbacks that arrive during teardown only
            // queue a hang-up rather than a state update.
            _started = false;
            Stop();
            // Stop already unsubscribed these; repeating -= on a detached handler has no effect.
            _probeDiscoveryResultsProvider.DnsProtectionResultsEvent -= DnsProtectionResultsOccurred;
            _assetSync.NewPolicyOrProfileEvent -= SetPolicyAndProfile;
            if (_nicWatcher != null)
            {
                _nicWatcher.AdapterChangeEvent -= AdapterChange_Callback;
            }
            // The probe and both timers are stopped from the calling thread, without waiting for
            // the work thread.
            if (_tunnelProbe.IsAlive)
            {
                _tunnelProbe.Stop();
            }
            if (_listDownloadTimer.Enabled)
            {
                _listDownloadTimer.Stop();
            }
            if (_connectionAttemptWatchdog.Enabled)
            {
                _connectionAttemptWatchdog.Stop();
            }
            // Join waits for the work thread to exit, so when it is still alive, the native
            // context below is uninitialized only after queued tasks, including
            // ScheduledShutdown's Disable and hang-up, have run.
            if (_workThread.IsAlive)
            {
                _logger.LogTrace("scheduling shutdown...");
                _workThread.Stop(ScheduledShutdown);
                _workThread.Join();
            }
            // The context is zeroed before uninitializing so work-thread code sees it cleared.
            if (IntPtr.Zero != _context)
            {
                IntPtr ctx = _context;
                _context = IntPtr.Zero;
                IpBlocking.Uninitialize(ref ctx);
            }
            // _threadLock makes this join exclusive with ListDownloadTimerElapsed and
            // ScheduledApplyPolicy, which create download threads under the same lock.
            lock (_threadLock)
            {
                if (_tunnelProbe.IsAlive)
                {
                    _tunnelProbe.Stop();
                }
                // The download thread is given 20 s to finish, then aborted and given 5 s more.
                if (_listDownloadThread != null && _listDownloadThread.IsAlive)
                {
                    // give em more time to die..
                    if (!_listDownloadThread.Join(20000))
                    {
                        // Thread.Abort is available on .NET Framework and throws
                        // ThreadAbortException into the download thread.
                        _listDownloadThread.Abort();
                        _listDownloadThread.Join(5000);
                    }
                    _listDownloadThread = null;
                }
            }
            if (!_disposed)
            {
                _logger.LogInfo("disposal complete");
            }
            // _disposed is set last, so a second Dispose call repeats the guarded teardown steps
            // but skips both log lines.
            _disposed = true;
        }

        public void OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // On resume the cached forwarding interfaces for IPv4 (2) and IPv6 (23) are reset to
            // all-ones before reconnecting.
            if (powerStatus == PowerBroadcastStatus.ResumeAutomatic || powerStatus == PowerBroadcastStatus.ResumeSuspend || powerStatus == PowerBroadcastStatus.ResumeCritical)
            {
                // flush route cache
                IpBlocking.SetForwardingInterface(_context, IpBlocking.AF_INET, UInt32.MaxValue);
                IpBlocking.SetForwardingInterface(_context, IpBlocking.AF_INET6, UInt32.MaxValue);
                
                _logger.LogInfo("wakeup (resetting routes) {0}", DateTime.Now);
                // The resume task itself waits 3 s more before dialing.
                _workThread.ScheduleTask(ScheduledResume, "handle resume");
            }
            else if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                // On Suspend the hang-up is queued ahead of other tasks; statuses other than
                // Suspend and the three resume values are ignored.
                _logger.LogInfo("sleep {0} - disconnecting (msg to follow)...", DateTime.Now);
                // The sleep task is queued with priority so the hang-up happens before the system
                // suspends.
                _workThread.ScheduleTask(ScheduledSleep, "handle sleep", true);
                // Logged right after queuing, so it can appear before the hang-up task has
                // actually run.
                _logger.LogInfo("sleep {0} - disconnected.", DateTime.Now);
            }
        }

        private void ScheduledSleep()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledSleep is not executing on the ip blocking work thread.");
                return;
            }
            // The sleep flag blocks any dial until ScheduledResume clears it.
            _sleeping = true;
            // No reconnect is requested here; ScheduledResume queues the dial after wake.
            ScheduledDisconnect(false);
        }

        private void ScheduledResume()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledResume is not executing on the ip blocking work thread.");
                return;
            }
            _sleeping = false;
            // The 3 s delay gives the network a moment to come back after wake.
            _workThread.ScheduleTask(() => ScheduledStartConnect(), "start connect", 3000);
        }

        private void ScheduledShutdown()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledShutdown is not executing on the ip blocking work thread.");
                return;
            }
            _logger.LogInfo("running scheduled shut down...");
            // Started and enabled are cleared first so late callbacks do not dial again during
            // shutdown.
            _started = false;
            _enabled = false;
            _listDownloadTimer.Stop();
            _tunnelProbe.Stop();
            // Both address families are reported, first through IpProtectionConnectionFailed with
            // false and then as NotProtected.
            if (_anyConnectCallback != null)
            {
                _logger.LogDebug("notifying AnyConnect of IP Protection halt");
                _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetwork, false);
                _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetworkV6, false);
                _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, AnyConnectIpProtectionState.NotProtected);
                _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetworkV6, AnyConnectIpProtectionState.NotProtected);
                _logger.LogDebug("notification complete");
            }
            _logger.LogDebug("disabling IP Protection");
            // Disable and VPNHangUp run on the context that Dispose later uninitializes, which is
            // why Dispose joins the work thread first.
            IpBlocking.Disable(_context, false);
            _logger.LogDebug("hanging up");
            IpBlocking.VPNHangUp(_context);
            _logger.LogDebug("hanging finished");
            // tunnelConnectedAt goes back to MaxValue, the same value ScheduledDisconnect writes,
            // while ScheduledUpdateVpnState sets it to the connect time.
            Metrics.RunLocked(() => {
                Metrics.tunnelConnectedAt = DateTime.MaxValue;
            });
            _logger.LogInfo("scheduled shutdown complete");
        }

        private void ListDownloadTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Ticks from any other timer are ignored; only _listDownloadTimer drives downloads.
            if (!ReferenceEquals(sender, _listDownloadTimer))
            {
                return;
            }
            lock (_threadLock)
            {
                if (!_disposed)
                {
                    // A timer tick while a download is still running is skipped rather than
                    // starting a second thread.
                    if (_listDownloadThread == null || !_listDownloadThread.IsAlive)
                    {
                        // A new Thread is a foreground thread by default, so a running download
                        // can keep the process alive until it returns or Dispose aborts it.
                        _listDownloadThread = new Thread(DownloadTunnelListsThreadProc);
                        _listDownloadThread.Start();
                    }
                }
            }
        }

        public void ApplyAnyConnectVpnStateDetails(AnyConnectVpnStateDetails details)
        {
            // Callable from any thread; the details object is captured and read later on the work
            // thread.
            _workThread.ScheduleTask(() => ScheduledApplyAnyConnectVpnState(details), "set AnyConnect VPN state");
        }

        private void ScheduledApplyAnyConnectVpnState(AnyConnectVpnStateDetails details)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledSetAnyConnectVpnState is not executing on the ip blocking work thread.");
                return;
            }
            // Only the IPv4 state decides whether AnyConnect counts as connected.
            bool anyConnectVpnIsDisconnected = details.IPv4.State == "disconnected";
            // A value equal to the stored one changes nothing, so repeated identical details do
            // not reapply policy.
            if (anyConnectVpnIsDisconnected != _anyConnectVpnIsDisconnected)
            {
                if (!_anyConnectVpnIsDisconnected)
                {
                    _logger.LogInfo("ScheduledSetAnyConnectVpnState - AnyConnect VPN is active; IP Protection will disable");
                }
                else if (_enabled)
                {
                    _logger.LogInfo("ScheduledSetAnyConnectVpnState - AnyConnect VPN is disconnected; IP Protection will enable");
                }
                else
                {
                    _logger.LogInfo("ScheduledSetAnyConnectVpnState - AnyConnect VPN is disconnected");
                }
                _anyConnectVpnIsDisconnected = anyConnectVpnIsDisconnected;
                // Policy is reapplied with the stored policy so the AnyConnect change enables or
                // disables blocking.
                ScheduledApplyPolicy(_policy, _profile, false);
            }
        }

        /// <summary>
        /// Reads the three custom list files from the working directory, leaving each output null
        /// when its file is missing. injected collects the curated file's lines plus the client
        /// route file's routes, and curated is returned as the file text followed by the client
        /// route text, so routes reported by the native side are applied with custom lists too.
        /// </summary>
        private void ReadCustomLists(out string black, out string grey, out string curated, out HashSet<string> injected)
        {
            string blackPath = Path.Combine(_workingDirectory, CustomBlackListFileName);
            string greyPath = Path.Combine(_workingDirectory, CustomGreyListFileName);
            string curatedPath = Path.Combine(_workingDirectory, CustomCuratedListFileName);

            black = null;
            grey = null;
            curated = null;
            injected = new HashSet<string>();

            if (File.Exists(blackPath))
            {
                black = File.ReadAllText(blackPath);
            }
            if (File.Exists(greyPath))
            {
                grey = File.ReadAllText(greyPath);
            }
            if (File.Exists(curatedPath))
            {
                curated = File.ReadAllText(curatedPath);
                // Splitting on '\n' keeps a trailing empty string and any '\r'; these entries go
                // into the set as they are.
                var newRoutes = curated.Split('\n');
                injected.UnionWith(newRoutes);
            }

            HashSet<string> clientRouteInjections;
            string clientInjections = ReadClientRouteInjections(out clientRouteInjections);
            injected.UnionWith(clientRouteInjections);
            // An empty or missing curated file makes the client route text the whole curated list;
            // e.g. routes r1 and r2 give "r1\nr2\n".
            if (String.IsNullOrEmpty(curated))
            {
                curated = clientInjections;
            }
            else
            {
                // A newline is inserted only when needed so the last curated route and the first
                // injected route stay on separate lines.
                if (!curated.EndsWith("\n"))
                {
                    curated = curated + "\n" + clientInjections;
                }
                else
                {
                    curated = curated + clientInjections;
                }
            }
        }

        /// <summary>
        /// Returns the client route file's distinct non-empty lines joined by '\n' plus one
        /// trailing '\n', and fills injectedRoutes with the same lines. Line order follows the
        /// HashSet's enumeration, not the file. With no file or a failed read the set is empty and
        /// the text is just "\n", which is still written back, so the file exists after the first
        /// call.
        /// </summary>
        private string ReadClientRouteInjections(out HashSet<string> injectedRoutes)
        {
            injectedRoutes = new HashSet<string>();
            // The lock makes this read-and-rewrite exclusive with ScheduledLogRouteInjected's
            // appends, so a route cannot be appended between the read and the write and then be
            // overwritten.
            lock (_injectedRoutesFilePathLockObj)
            {
                if (File.Exists(_injectedRoutesFilePath))
                {
                    try
                    {
                        string[] newRoutes = File.ReadAllLines(_injectedRoutesFilePath);
                        injectedRoutes.UnionWith(newRoutes);
                        // A trailing newline yields an empty line; it is removed so it is not
                        // taken as a route.
                        injectedRoutes.Remove(String.Empty);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("Failed to read from {0}: {1}", _injectedRoutesFilePath, e);
                    }
                }
                // The file is rewritten right after reading, which drops blank and duplicate lines
                // and always ends it with one newline.
                StringBuilder clientInjectionList = new StringBuilder(String.Join("\n", injectedRoutes.ToArray()));
                clientInjectionList.Append("\n");
                string ret = clientInjectionList.ToString();
                try
                {
                    File.WriteAllText(_injectedRoutesFilePath, ret);
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to write to {0}: {1}", _injectedRoutesFilePath, e);
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns true only when at least one custom list changed since the previous call, storing
        /// the new hashes so the same content is not applied again; a disposed instance returns
        /// false with empty outputs.
        /// </summary>
        private bool ReadCustomTunnelLists(out string black, out string grey, out string curated, out HashSet<string> injected)
        {
            black = string.Empty;
            grey = string.Empty;
            curated = string.Empty;
            injected = new HashSet<string>();

            if (_disposed)
            {
                return false;
            }
            _logger.LogInfo("using custom lists");
            // These out values overwrite the empty strings set above, which therefore survive only
            // on the disposed path.
            ReadCustomLists(out black, out grey, out curated, out injected);
            MyMD5 md5 = new MyMD5();
            // A missing file hashes as an empty array, distinct from the hash of an empty file, so
            // deleting a file counts as a change.
            byte[] newBlackHash = black == null ? new byte[] { } : md5.ComputeHash(Encoding.UTF8.GetBytes(black));
            byte[] newGreyHash = grey == null ? new byte[] { } : md5.ComputeHash(Encoding.UTF8.GetBytes(grey));
            byte[] newCuratedHash = curated == null ? new byte[] { } : md5.ComputeHash(Encoding.UTF8.GetBytes(curated));
            // Custom lists are applied only when at least one of the three hashes changed since
            // the last read.
            if (!newBlackHash.SequenceEqual(_customBlackHash) ||
                !newGreyHash.SequenceEqual(_customGreyHash) ||
                !newCuratedHash.SequenceEqual(_customCuratedHash))
            {
                _customBlackHash = newBlackHash;
                _customGreyHash = newGreyHash;
                _customCuratedHash = newCuratedHash;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the download thread: tries V3, falls back to V1, and maintains the failure
        /// counters. It returns true when either version brought new data or when V1 found every
        /// list unchanged, and false otherwise; the caller tells the two true cases apart through
        /// notModified.
        /// </summary>
        private bool DownloadTunnelLists(out string black, out string grey, out string curated, out HashSet<string> injected, out bool notModified)
        {
            notModified = false;
            SyncResponseData localPolicy;
            // Only the reference is copied under the lock; its IpSyncHost is read afterwards.
            lock (_policyLock) {
                localPolicy = _policy;
            }

            // _policy is read without a null check; this path is reached only after a policy was
            // applied.
            if (String.IsNullOrEmpty(localPolicy.IpSyncHost))
            {
                // The "empty" strings are not applied: a false return means the caller skips
                // notification.
                black = "empty";
                grey = "empty";
                curated = "empty";
                injected = new HashSet<string>();
                _logger.LogDebug("DownloadTunnelLists returning due to uninitialized syncHost");
                return false;
            }

            _logger.LogDebug("Trying DownloadTunnelListsV3...");
            bool newData;

            // V3 is tried first; V1 runs only when V3 fails, or when it succeeds without new data.
            if (DownloadTunnelListsV3(out black, out grey, out curated, out injected, out newData, out notModified))
            {
                // A V3 success resets the counter even when the run then falls through to V1 for
                // lack of new data.
                _iplDownloadFailureCount = 0;
                _failuresSinceLastSuccessfulAddresslistDownload = _iplDownloadFailureCount;
                lock (_policyLock) {
                    if (newData)
                    {
                        if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
                        {
                            _logger.LogDebug("OPI - 1587: DownloadTunnelLists got newData ...  _ipstatus - it is currently{0} - setting it to {1}", _iplStatus, ErcStatusData.IPProtectionStatus.FullListDownloaded);
                        }
                        _iplStatus = ErcStatusData.IPProtectionStatus.FullListDownloaded;
                        return newData;
                    }
                }
            }
            else
            {
                // if we are shutting down don't bother with V1
                if (_stopping)
                {
                    _logger.LogDebug("stopping; aborting list downloads");
                    return false;
                }

                // V3 failures and incomplete V1 runs share this counter, so one cycle can raise it
                // by two: e.g. from 0, a failed V3 makes 1 and a V1 run with one list missing
                // makes 2. A V3 that declines for want of a bundle or org id counts as a failure
                // too. Neither branch below changes _iplStatus.
                _iplDownloadFailureCount++;
                if (_iplDownloadFailureCount > 5)
                {
                    _logger.LogWarn("failed to download ip list more than 5 times (v3), raising error; list is old.");
                    
                    if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
                    {
                        _logger.LogDebug("OPI - 1587: DownloadTunnelLists _iplDownloadFailureCount > 5 ...  _ipstatus - it is currently{0} - setting it to {1}", _iplStatus, ErcStatusData.IPProtectionStatus.Error);
                    }
                    // The counter is held at 5 so the over-5 branch repeats on each later failure
                    // without growing.
                    _iplDownloadFailureCount = 5;
                    _failuresSinceLastSuccessfulAddresslistDownload = _iplDownloadFailureCount;
                   
                }
                else if (_iplDownloadFailureCount > 2)
                {
                    _logger.LogDebug("failed to download ip list more than twice (v3), raising warning");
                    
                    if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
                    {
                        _logger.LogDebug("OPI - 1587: DownloadTunnelLists _iplDownloadFailureCount > 2 ...  _ipstatus - it is currently{0} - setting it to {1}", _iplStatus, ErcStatusData.IPProtectionStatus.Warning);
                    }
                    _failuresSinceLastSuccessfulAddresslistDownload = _iplDownloadFailureCount;

                }
            }
            _logger.LogDebug("DownloadTunnelListsV3 failed, falling back to DownloadTunnelListsV1");

            // Reached after any V3 failure and after a V3 success without new data; a V1 call that
            // returns false leaves the counter unchanged.
            if (DownloadTunnelListsV1(out black, out grey, out curated, out injected, out newData, out notModified))
            {
                _iplDownloadFailureCount = 0;
                _failuresSinceLastSuccessfulAddresslistDownload = _iplDownloadFailureCount;
                if (newData)
                {
                    if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
                    {
                        _logger.LogDebug("OPI - 1587: DownloadTunnelListsV3 newData ...  _ipstatus - it is currently{0} - setting it to {1}", _iplStatus, ErcStatusData.IPProtectionStatus.FullListDownloaded);
                    }
                    _iplStatus = ErcStatusData.IPProtectionStatus.FullListDownloaded;
                    return newData;
                }
                // A V1 success without new data is a success when every list answered unchanged,
                // and a failure when a list could not be fetched.
                if (notModified)
                {
                    return true;
                }
                // Here V1 answered but at least one list could not be fetched, e.g. the grey
                // download failed while black and curated were unchanged.
                _iplDownloadFailureCount++;
                if (_iplDownloadFailureCount > 5)
                {
                    _logger.LogWarn("failed to download ip list more than 5 times (v1), raising error; list is old.");
                    if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
                    {
                        _logger.LogDebug("OPI-1587: DownloadTunnelListsV3 _iplDownloadFailureCount > 5 ...  _ipstatus - it is currently{0} - setting it to {1}", _iplStatus, ErcStatusData.IPProtectionStatus.Error);
                    }
                    _iplDownloadFailureCount = 5;
                    _failuresSinceLastSuccessfulAddresslistDownload = _iplDownloadFailureCount;
                    
                }
                else if (_iplDownloadFailureCount > 2)
                {
                    _logger.LogDebug("failed to download ip list more than twice (v1), raising warning");
                    if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
                    {
                        _logger.LogDebug("OPI-1587: DownloadTunnelListsV3 (2) _iplDownloadFailureCount > 5 ...  _ipstatus - it is currently{0} - setting it to {1}", _iplStatus, ErcStatusData.IPProtectionStatus.Warning);
                    }
                    _failuresSinceLastSuccessfulAddresslistDownload = _iplDownloadFailureCount;
                    
                }

            }
            // A V1 exception, a missing sync host, or stopping between fetches ends here as well.
            return false;
        }

        /// <summary>
        /// Looks up the sync host's server id, then fetches all three lists in one conditional
        /// request keyed by effective org id, device id and effective bundle. On new data, or on a
        /// failed request with data held from before, it appends the client route text to curated
        /// and returns the union of those routes and the curated lines as injected; exceptions are
        /// logged and yield false.
        /// </summary>
        private bool DownloadTunnelListsV3(out string black, out string grey, out string curated, out HashSet<string> injected, out bool newData, out bool notModified)
        {
            black = string.Empty;
            grey = string.Empty;
            curated = string.Empty;
            injected = new HashSet<string>();
            newData = false;
            notModified = false;
            string effectiveBundle;
            string effectiveOrgId;

            lock (_effectiveBundleLock)
            {
                effectiveBundle = _effectiveBundleId;
                effectiveOrgId = _effectiveOrgId;
            }
            // V3 needs both bundle and org id; without them the caller falls back to V1.
            if (String.IsNullOrEmpty(effectiveBundle) || String.IsNullOrEmpty(effectiveOrgId))
            {
                return false;
            }

            // serverId starts as "unknown" so the catch message has a value even when the download
            // throws before filling it.
            string serverId = "unknown";
            try
            {
                string syncHost;
                ushort port = 0; // "default port" from IpSyncResource
                lock (_policyLock) {
                    syncHost = _policy.IpSyncHost;
                }

                if (String.IsNullOrEmpty(syncHost))
                {
                    _logger.LogDebug("DownloadTunnelListsV3 returning false due to unintialized syncHost");
                    return false;
                }

                // Passed to the downloader so it can check _stopping while it works.
                IpTunnelListV3Downloader.StoppingCheckCallback stoppingCheckFn = () => _stopping;

                bool aliasChangedServerIds;
                string canonicalName;
                // The server id lookup only feeds log messages; its failure does not stop the list
                // download.
                if (!_serverIdDownloader.Download(syncHost, port, out canonicalName, out aliasChangedServerIds))
                {
                    _logger.LogInfo("failed to get serverid for {0}", syncHost);
                }
                else
                {
                    if (aliasChangedServerIds)
                    {
                        _logger.LogInfo("{0} seems to map to {1}", syncHost, canonicalName);
                    }
                }

                if (!_iplistV3Downloader.Download(syncHost, port, effectiveOrgId, _config.DeviceId, effectiveBundle, stoppingCheckFn, out serverId, out black, out grey, out curated, out newData, out notModified))
                {
                    _logger.LogInfo("couldn't ConditionalGet download ip tunnel list version 2; we tried to get the tunnel list from {0}; possibly {1}", syncHost, canonicalName);
                    // A failed conditional get is tolerated when data from an earlier load exists;
                    // the returned lists then come from the downloader.
                    if (!_iplistV3Downloader.HasData)
                    {
                        _logger.LogDebug("download failed and we don't have data from a previous load.");
                        return false;
                    }
                }

                if (_stopping)
                {
                    _logger.LogDebug("stopping, aborting list download");
                    return false;
                }

                if (_disposed)
                {
                    _logger.LogDebug("We are disposed!! return false");
                    return false;
                }

                // A not-modified reply returns before client routes are merged; the caller then
                // skips applying.
                if (notModified)
                {
                    if (!_iplistV3Downloader.HasData)
                    {
                        _logger.LogDebug("server responded that nothing changed and we don't have data from a previous load.");
                        black = "";
                        return true;
                    }
                    _logger.LogDebug("server responded that nothing changed and we have data from a previous load.");
                    return true;
                }

                if (newData)
                {
                    if (String.IsNullOrEmpty(serverId))
                    {
                        serverId = "<unknown>";
                    }
                    _logger.LogInfo("updated ip tunnel lists from {0} ({1})", syncHost, serverId);
                }

                // Client routes are merged only on this path, not on the not-modified return
                // above.
                HashSet<string> clientRouteInjections;
                string clientInjections = ReadClientRouteInjections(out clientRouteInjections);
                injected.UnionWith(clientRouteInjections);
                if (String.IsNullOrEmpty(curated))
                {
                    curated = clientInjections;
                }
                else
                {
                    if (!curated.EndsWith("\n"))
                    {
                        curated = curated + "\n" + clientInjections;
                    }
                    else
                    {
                        curated = curated + clientInjections;
                    }
                }
                // ListAsSet parses the merged text, so injected ends up holding the downloaded
                // curated routes as well as the client routes.
                injected.UnionWith(IpTunnelListV3Downloader.ListAsSet(curated));
                _logger.LogDebug("DownloadTunnelListsV3 returning true");
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError("exception while downloading lists from {0}: {1}", serverId, e);
            }
            _logger.LogDebug("DownloadTunnelListsV3 returning false");
            return false;
        }

        private bool DownloadTunnelListsV2(out string black, out string grey, out string curated, out HashSet<string> injected, out bool newData)
        {
            black = string.Empty;
            grey = string.Empty;
            curated = string.Empty;
            injected = new HashSet<string>();
            newData = false;
            string serverId = "unknown";
            try
            {
                SyncResponseData syncData = null;
                lock (_policyLock)
                {
                    syncData = _policy;
                }

                if (String.IsNullOrEmpty(syncData.IpSyncHost))
                {
                    return false;
                }
                ushort port = 0; // "default port" from IpSyncResource
                string canonicalName;
                bool aliasChangedServerIds;

                if (!_serverIdDownloader.Download(syncData.IpSyncHost, port, out canonicalName, out aliasChangedServerIds))
                {
                    _logger.LogInfo("failed to get serverid for {0}", syncData.IpSyncHost);
                }
                else
                {
                    if (aliasChangedServerIds)
                    {
                        _logger.LogInfo("{0} seems to map to {1}", syncData.IpSyncHost, canonicalName);
                    }
                }

                if (!_iplistV2Downloader.Download(syncData.IpSyncHost, port, _config.DeviceId, syncData.BundleId, out serverId, out black, out grey, out curated, out newData))
                {
                    _logger.LogInfo("couldn't download ip tunnel list version 2; we tried to get the tunnel list from {0}; possibly {1}", syncData.IpSyncHost, canonicalName);
                    if (!_iplistV2Downloader.HasData)
                    {
                        return false;
                    }
                }
                if (_disposed)
                {
                    _logger.LogDebug("DownloadTunnelListsV2 is disposed, returning false");
                    return false;
                }
                if (newData)
                {
                    if (String.IsNullOrEmpty(serverId))
                    {
                        serverId = "<unknown>";
                    }
                    _logger.LogInfo("updated ip tunnel lists from {0} ({1})", syncData.IpSyncHost, serverId);
                }

                HashSet<string> clientRouteInjections;
                string clientInjections = ReadClientRouteInjections(out clientRouteInjections);
                injected.UnionWith(clientRouteInjections);
                if (String.IsNullOrEmpty(curated))
                {
                    curated = clientInjections;
                }
                else
                {
                    if (!curated.EndsWith("\n"))
                    {
                        curated = curated + "\n" + clientInjections;
                    }
                    else
                    {
                        curated = curated + clientInjections;
                    }
                }
                injected.UnionWith(IpTunnelListV2Downloader.ListAsSet(curated));
                _logger.LogDebug("DownloadTunnelListsV2 returning true");
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError("exception while downloading lists from {0}: {1}", serverId, e);
            }
            _logger.LogDebug("DownloadTunnelListsV2 returning false");
            return false;
        }

        /// <summary>
        /// Fetches the black, grey and curated lists one after another through the three V1
        /// downloaders. A single list failing does not fail the call: it returns true with
        /// downloaded false, so notModified stays false and the caller counts a failure. Stopping
        /// or disposal between fetches, a missing sync host, or an exception return false.
        /// </summary>
        private bool DownloadTunnelListsV1(out string black, out string grey, out string curated, out HashSet<string> injected, out bool newData, out bool notModified)
        {
            black = string.Empty;
            grey = string.Empty;
            curated = string.Empty;
            injected = new HashSet<string>();
            newData = false;
            notModified = false;
            string serverId = "unknown";
            try
            {
                IpTunnelListDownloader.StoppingCheckCallback stoppingCheckFn = () => { return _stopping; };

                string syncHost;
                ushort port = 0; // "default port" from IpSyncResource
                lock (_policyLock)
                {
                    syncHost = _policy.IpSyncHost;
                }

                if (String.IsNullOrEmpty(syncHost))
                {
                    return false;
                }   

                bool blackModified, greyModified, curatedModified;
                bool downloaded = true;

                // The server id is fetched inside its own try, so an exception there falls back to
                // the last known id instead of aborting the list downloads.
                try {
                    bool didAliasChange;
                    this._serverIdDownloader.Download(syncHost, port, out serverId, out didAliasChange);
                    if (String.IsNullOrEmpty(serverId)) {
                        serverId = "unknown";
                    }
                    if (didAliasChange) {
                        _logger.LogDebug("{0} appears to be {1}", syncHost, serverId);
                    }
                } catch (Exception ex) {
                    _logger.LogError("Exception while retrieving serverid: {0}", ex);
                    if (this._serverIdDownloader.HasData) {
                        serverId = this._serverIdDownloader.ServerId;
                    } else {
                        serverId = "unknown";
                    }
                    _logger.LogDebug("last known serverid is {0}", serverId);
                }

                // Stopping is checked between each list fetch so shutdown is not held up by
                // remaining downloads.
                if (_stopping || _disposed)
                {
                    return false;
                }
                // A failed list only clears downloaded; the remaining lists are still fetched.
                if (!_blocklistDownloader.Download(syncHost, port, _config.DeviceId, stoppingCheckFn, out black, out blackModified))
                {
                    _logger.LogInfo("couldn't download new black list from {0}", serverId);
                    downloaded = false;
                }
                if (_stopping || _disposed)
                {
                    return false;
                }
                if (!_greylistDownloader.Download(syncHost, port, _config.DeviceId, stoppingCheckFn, out grey, out greyModified))
                {
                    _logger.LogInfo("couldn't download new grey list from {0}", serverId);
                    downloaded = false;
                }
                if (_stopping || _disposed)
                {
                    return false;
                }
                if (!_curatedlistDownloader.Download(syncHost, port, _config.DeviceId, stoppingCheckFn, out curated, out curatedModified))
                {
                    _logger.LogInfo("couldn't download new curated list from {0}", serverId);
                    downloaded = false;
                }
                if (_stopping || _disposed)
                {
                    return false;
                }

                HashSet<string> clientRouteInjections;
                string clientInjections = ReadClientRouteInjections(out clientRouteInjections);
                injected.Clear();
                injected.UnionWith(clientRouteInjections);
                if (String.IsNullOrEmpty(curated))
                {
                    curated = clientInjections;
                }
                else
                {
                    if (!curated.EndsWith("\n"))
                    {
                        curated = curated + "\n" + clientInjections;
                    }
                    else
                    {
                        curated = curated + clientInjections;
                    }
                }
                // Injected routes come from the downloader's own curated set, not the merged
                // string.
                injected.UnionWith(this._curatedlistDownloader.ListAsSet());

                // e.g. only grey changed: newData true and notModified false; all three fetched
                // and unchanged: newData false and notModified true; one failed and none changed:
                // both false.
                newData = blackModified || greyModified || curatedModified;
                notModified = downloaded && !newData;
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError("exception while downloading lists from {0}: {1}", serverId, e);
            }
            return false;
        }

        /// <summary>
        /// Body of each download thread started by the list timer or by ScheduledApplyPolicy. It
        /// gathers lists off the work thread, from custom files or from the server, and queues
        /// ScheduledListDownloadCompleted only when there is something new to apply.
        /// </summary>
        private void DownloadTunnelListsThreadProc(object arg)
        {
            if (_stopping)
            {
                return;
            }
            if (_disposed)
            {
                return;
            }
            // notify decides whether anything is applied; it stays false for failures and for
            // not-modified results.
            bool notify = false;
            string black = null;
            string grey = null;
            string curated = null;
            HashSet<string> injected = null;
            bool notModified = false;

            // The custom-list flag replaces downloading entirely; success time and failure counts
            // are then not updated.
            if (Flags.GetFlags(_logger.RawLogger).UseCustomIpFilterLists)
            {
                // Customer and staging use custom lists for IP filtering.
                notify = ReadCustomTunnelLists(out black, out grey, out curated, out injected);
                _logger.LogDebug("DownloadTunnelLists skipped - using Custom Filter Lists");
            }

            else if (DownloadTunnelLists(out black, out grey, out curated, out injected, out notModified))
            {
                // good
                _TimeLastSuccessfulAddresslistDownload = DateTime.Now;

                if (notModified)
                {
                    _logger.LogDebug("DownloadTunnelLists succeeded - not Modified so no data");
                }
                else
                {
                    _logger.LogDebug("DownloadTunnelLists succeeded - Modified so actual data");
                    notify = true;
                }
            }
            else
            {
                // fail
                _logger.LogDebug("DownloadTunnelLists failed");
                notify = false;
            }

            // Results are applied on the work thread only when something changed and the object is
            // not disposed.
            if (notify && !_disposed)
            {
                // The strings and the route set are captured by the lambda and handed to the work
                // thread as they are.
                _workThread.ScheduleTask(() => ScheduledListDownloadCompleted(black, grey, curated, injected), "ip list download complete");
            }
        }

        /// <summary>
        /// Compares managed thread ids; the Scheduled* methods that call it log an error and return
        /// when reached from a timer, callback or download thread.
        /// </summary>
        private bool IsOnWorkThread()
        {
            return Thread.CurrentThread.ManagedThreadId == _workThread.WorkThreadId;
        }

        /// <summary>
        /// Public entry for a failed tunnel probe; it only queues the handler so the disconnect and
        /// retry logic runs on the work thread.
        /// </summary>
        public void TunnelProbeFailed()
        {
            _workThread.ScheduleTask(() => ScheduledHandleFailedTunnelProbe(), "handle failed tunnel probe");
        }

        private void ScheduledHandleFailedTunnelProbe()
        {
            try
            {
                _vpnErrorCount++;
                // Each failed probe raises the error count, so repeated failures back off up to
                // the 20 minute cap.
                double delay = DetermineConnectionRetryDelay(_vpnErrorCount);
                _logger.LogInfo("probe failed; disconnecting.  Will reconnect in {0} milliseconds", delay);
                _tunnelProbe.Stop();
                // Both tasks go on the work queue: the hang-up runs first, the reconnect after the
                // delay.
                _workThread.ScheduleTask(() => ScheduledDisconnect(false), "disconnect");
                // The reconnect is queued directly rather than through ScheduleDelayedConnect, so
                // it neither checks nor sets _delayedConnectScheduled.
                _workThread.ScheduleTask(() => ScheduledStartConnect(), "start connect", delay);
            }
            catch (Exception e)
            {
                _logger.LogError("unexpected exception: {0}", e);
            }
        }

        private void ScheduledDelayedConnect()
        {
            try
            {
                _logger.LogTrace("calling StartConnect " );
                ScheduledStartConnect();
            }
            finally
            {
                _delayedConnectScheduled = false;
            }
        }

        private void ScheduleDelayedConnect(uint timeoutMillis)
        {
            // At most one delayed connect is pending; the flag is cleared in
            // ScheduledDelayedConnect's finally block even when the connect throws.
            if (_delayedConnectScheduled)
            {
                return;
            }
            // e.g. once a 40 000 ms backoff retry is queued, any other request through here,
            // including the 5 s retry while disconnecting, returns without queuing until that
            // retry runs.
            _workThread.ScheduleTask(ScheduledDelayedConnect, "delayed connect", timeoutMillis);
            _delayedConnectScheduled = true;
        }

        private void ScheduledStartConnect()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledStartConnect is not executing on the ip blocking work thread.");
                return;
            }
            // The checks run in this order; each failing one returns after a log line, and only
            // the disconnecting case below queues a retry.
            if (!_enabled)
            {
                _logger.LogInfo("IP blocking not enabled; will not connect to {0}", PhoneBookEntry);
                return;
            }
            if (_sleeping)
            {
                _logger.LogInfo("system is going to sleep, will not attempt to connect");
                return;
            }
            // Only a fully disconnected state may dial; ScheduledDisconnectComplete is what resets
            // _vpnState to Disconnected.
            if (_vpnState != IpBlocking.RASCONNSTATE.RASCS_Disconnected)
            {
                _logger.LogDebug("current state is {0}; will not attempt to connect", _vpnState);
                return;
            }
            if (!_started)
            {
                _logger.LogDebug("shutting down; connection attempt aborted");
                return;
            }
            // A hang-up is still being processed, so the dial is retried after 5 s instead of
            // racing it.
            if (_disconnecting)
            {
                _logger.LogDebug("we are currently disconnecting; will delay connection attempt by 5 sec");
                ScheduleDelayedConnect(5000);
                return;
            }
            uint umbrella4, umbrella6;
            bool calranexAnyConnectFound;
            string localAddresses4, localAddresses6;
            // The address strings stored below become the baseline that
            // ScheduledUpdateNetworkDetails compares later adapter scans against.
            GetLocalAddressData(
                out umbrella4,
                out umbrella6,
                out localAddresses4,
                out localAddresses6,
                out calranexAnyConnectFound);

            _localAddresses4 = localAddresses4;
            _localAddresses6 = localAddresses6;
            // An active AnyConnect adapter blocks dialing, and list downloads stop until a later
            // policy apply restarts them.
            if (calranexAnyConnectFound)
            {
                _logger.LogInfo("found an incompatible VPN, connect aborted");
                _listDownloadTimer.Stop();
                return;
            }
            _logger.LogInfo("initiating {0} connection", PhoneBookEntry);
            string profilePassword = String.Empty;
            using (var crypter = new SimpleAES())
            {
                // The profile secret is stored encrypted and decrypted only for the dial call.
                profilePassword = crypter.DecryptString(_profile.Secret);
            }
            // Before the dial, IPv4 is reported as PartialProtection when lists are already
            // applied and as InProgress otherwise; IPv6 is not reported here.
            if (_anyConnectCallback != null)
            {
                _logger.LogDebug("notifying AnyConnect of ip protection connection attempt");
                if (_ipListsApplied)
                {
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, AnyConnectIpProtectionState.PartialProtection);
                }
                else
                {
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, AnyConnectIpProtectionState.InProgress);
                }
                _logger.LogDebug("notification complete");
            }
            // The device id is upper-cased for the dial credentials.
            IpBlocking.VPNDial(_context, this._phonebookFilePath, PhoneBookEntry, _profile.VpnHostname, this._config.DeviceId.ToUpperInvariant(), profilePassword, _vpnCallback, IntPtr.Zero);

            
            // List downloads run on their 15 minute timer only after a dial has been tried.
            if (!_listDownloadTimer.Enabled)
            {
                _listDownloadTimer.Start();
            }
            // The watchdog measures from this dial attempt until the first state callback.
            _watchdogPreviousStateChangeTime = DateTime.Now;
            _logger.LogDebug("starting connection watchdog");
            _connectionAttemptWatchdog.Start();
            Metrics.RunLocked(() => {
                Metrics.connectionAttempts++;
            });
        }

        /// <summary>
        /// Runs on the timer's thread, so it only queues the check that reads _vpnState on the work
        /// thread.
        /// </summary>
        private void ConnectionWatchdogTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _workThread.ScheduleTask(ScheduledConnectionWatchdogTask, "connection watchdog");
        }

        private void ScheduledConnectionWatchdogTask()
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledConnectionWatchdogTask is not executing on the ip blocking work thread.");
                return;
            }
            // While connected the watchdog keeps ticking but does nothing; a tick stops it only
            // when the state is Disconnected.
            if (_vpnState == IpBlocking.RASCONNSTATE.RASCS_Connected)
            {
                return;
            }
            // A disconnected state means the attempt ended on its own, so the watchdog stops
            // itself.
            if (_vpnState == IpBlocking.RASCONNSTATE.RASCS_Disconnected && _connectionAttemptWatchdog.Enabled)
            {
                _logger.LogDebug("connection state is {0}; stopping connection watchdog", _vpnState);
                _connectionAttemptWatchdog.Stop();
                return;
            }
            // e.g. dial at 0 s and last callback at 5 s: the 30 s tick measures about 25 000 ms
            // and waits, the 60 s tick measures about 55 000 ms and aborts.
            double deltaT = DateTime.Now.Subtract(_watchdogPreviousStateChangeTime).TotalMilliseconds;
            _logger.LogInfo("watchdog test interval is {0}; timeout is {1}", deltaT, ConnectionWatchTimeout);
            // Aborts when no state change arrived within 30 s of the last one; the timer period is
            // also 30 s, so an attempt is cut after 30 to 60 s.
            if (deltaT > ConnectionWatchTimeout)
            {
                _logger.LogError("It has taken too long to connect; aborting connection attempt");
                // The hang-up runs inline, but its completion is queued, so _vpnState stays at the
                // stalled state until ScheduledDisconnectComplete runs.
                ScheduledDisconnect(false);
                if (_anyConnectCallback != null)
                {
                    _logger.LogDebug("notifying AnyConnect of ip protection connection timeout");
                    _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetwork, true);
                }
                // The retry counter is raised only when no delayed connect is pending, so one
                // stall counts once.
                if (!_delayedConnectScheduled)
                {
                    _vpnErrorCount++;
                    uint delay = DetermineConnectionRetryDelay(_vpnErrorCount);
                    _logger.LogInfo("will attempt to reconnect in {0} ms...", delay);
                    ScheduleDelayedConnect(delay);
                }
            }
        }

        /// <summary>
        /// Hangs up the tunnel on the work thread and queues ScheduledDisconnectComplete, which
        /// resets _vpnState and, when reconnect is true, dials again.
        /// </summary>
        private void ScheduledDisconnect(bool reconnect)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledDisconnect is not executing on the ip blocking work thread.");
                return;
            }
            _logger.LogInfo("disconnecting {0} connection", PhoneBookEntry);
            // The local address is nulled so network-change checks treat the tunnel as having no
            // address until the next connect.
            _vpnLocalAddress = null;
            _disconnecting = true;
            _tunnelProbe.Stop();
            _logger.LogInfo("about to call hangup");
            IpBlocking.VPNHangUp(_context);
            _logger.LogInfo("after hangup");
            
            Metrics.RunLocked(() => {
                Metrics.tunnelConnectedAt = DateTime.MaxValue;
            });
            // Completion is queued, not run inline, so _disconnecting stays true until tasks
            // already queued behind the hang-up have run.
            _workThread.ScheduleTask(() => ScheduledDisconnectComplete(reconnect), "disconnect complete");
        }

        private void ScheduledDisconnectComplete(bool reconnect)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledDisconnectComplete is not executing on the ip blocking work thread.");
                return;
            }
            _logger.LogDebug("disconnect complete");
            _disconnecting = false;
            // The state is forced to Disconnected here because the hang-up does not report a final
            // callback through this path.
            _vpnState = IpBlocking.RASCONNSTATE.RASCS_Disconnected;
            // The reconnect passes through all of ScheduledStartConnect's checks, so it is dropped
            // when blocking was disabled or the instance stopped in the meantime.
            if (reconnect)
            {
                _logger.LogDebug("reconnect requested");
                _logger.LogTrace("calling StartConnect");
                ScheduledStartConnect();
            }
        }

        /// <summary>
        /// Handler for new policy or profile events; it never requests an org migration, since
        /// toOrgMigration is always null, and defers all work to the queue so the event source does
        /// not wait on this class.
        /// </summary>
        public void SetPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newProfile, out OrgInfoData toOrgMigration)
        {
            toOrgMigration = null;
            _workThread.ScheduleTask(() => ScheduledApplyPolicy(policy, profile, newProfile), "apply policy");
        }

        /// <summary>
        /// Reevaluates protection on the work thread: stores the newest policy and profile, derives
        /// enableIpBlocking, switches between the enabled and disabled states, installs default
        /// lists and starts downloads on enable, and schedules a dial when enabled and
        /// disconnected. It runs from tasks queued by Start and SetPolicyAndProfile and directly
        /// from ScheduledApplyAnyConnectVpnState.
        /// </summary>
        private void ScheduledApplyPolicy(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newProfile)
        {
            _logger.LogDebug("ScheduledApplyPolicycalled");
            // _disposed is checked before the thread guard, so a task left in the queue after
            // disposal returns without logging an error.
            if (_disposed)
            {
                return;
            }
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledApplyPolicy is not executing on the ip blocking work thread.");
                return;
            }
            _logger.LogDebug("ScheduledApplyPolicy 2");
            lock (_policyLock)
            {
                if (policy != null)
                {
                    _policy = policy;
                }
                if (profile != null)
                {
                    _profile = profile;
                    if (newProfile)
                    {
                        // e.g. a new profile applied at time t gives _newProfileTimeout t + 180
                        // 000 ms, so the dial at the end of this method is delayed until then.
                        _newProfileTimeout = DateTime.Now.AddMilliseconds(NewProfileDelay);
                    }
                }
            }
            // The phonebook is rewritten on every policy apply that has a hostname, even before
            // the checks below.
            if ((_profile != null) && (!String.IsNullOrEmpty(_profile.VpnHostname)))
            {
                _nicWatcher.VPNHostname = _profile.VpnHostname;
                this.SavePhonebook(_profile.VpnHostname);
            }
            // Without any policy yet, the phonebook may already have been written above, but
            // nothing else happens.
            if (_policy == null)
            {
                return;
            }
            // IP blocking runs only when policy enables filtering, the kill switch is 0, the
            // AnyConnect VPN is disconnected and the object is not stopping.
            bool enableIpBlocking =
                _policy.IpFilteringEnabled &&
                _policy.IpKillSwitch == 0 &&
                _anyConnectVpnIsDisconnected &&
                !_stopping;

            // Disabling clears the reported counters, hangs up with reconnect requested, and then
            // wipes the persistent filter layers.
            if (!enableIpBlocking && _iplStatus != ErcStatusData.IPProtectionStatus.Disabled)
            {
                _logger.LogDebug("turning off IP layer enforcement...");
                
                _iplStatus = ErcStatusData.IPProtectionStatus.Disabled;
                _TimeLastSuccessfulAddresslistDownload = DateTime.MaxValue;

                _filtersInFirewall = 0;
                _filtersToApplyCount = 0;
                _filtersApplied = 0;
                _filtersInCalranexFirewall = 0;
                
                ScheduledDisconnect(true);
                IpProtection cleanup = null;
                // Loops until the cleanup constructor returns, which it always does, so in
                // practice this runs the quiet layer cleanup once unless stopping is already set.
                while (cleanup == null && !_stopping)
                {
                    _iplStatus = ErcStatusData.IPProtectionStatus.CleaningUpOldFilters;
                    _TimeLastSuccessfulAddresslistDownload = DateTime.MaxValue;

                    _logger.LogTrace("BFE persistent layers turned off - Cleaning up any existing persistent BFE layers");

                    // This instance only runs CleanupCalranexLayers with a zero context and is
                    // discarded; it does not touch this object's own context or state.
                    cleanup = new IpProtection(IProtectionConstructorEnum.CleanupCalranexLayersQuietly);

                    _logger.LogTrace("Done cleaning up any existing persistent BFE layers");
                }
                cleanup = null;
                _iplStatus = ErcStatusData.IPProtectionStatus.Disabled;

            }


            // From here on the method needs a started instance and a profile with both hostname
            // and secret; the disable block above runs regardless of these.
            if (!_started)
            {
                return;
            }
            if (_policy == null || _profile == null)
            {
                return;
            }
            if (String.IsNullOrEmpty(_profile.VpnHostname) || String.IsNullOrEmpty(_profile.Secret))
            {
                return;
            }
            lock (_effectiveBundleLock)
            {
                // The bundle id from policy is only a fallback; one learned from DNS protection
                // results is never overwritten here.
                if (String.IsNullOrEmpty(_effectiveBundleId) && !String.IsNullOrEmpty(_policy.BundleId))
                {
                    _effectiveBundleId = _policy.BundleId;
                }
            }

            if (!enableIpBlocking && _listDownloadTimer.Enabled)
            {
                _listDownloadTimer.Stop();
            }
            // A new profile carries new credentials, so a live or dialing tunnel is dropped and
            // redialed.
            if (newProfile && _enabled && enableIpBlocking && (_vpnState != IpBlocking.RASCONNSTATE.RASCS_Disconnected))
            {
                // we need to reset the connection to use the new credentials
                _logger.LogDebug("new roaming profile found; resetting ip blocking to use new credentials");
                ScheduledDisconnect(true);
            }
            else if (_enabled && !enableIpBlocking)
            {
                // This branch runs once per enabled period because it clears _enabled: it stops
                // downloads, the probe and adapter events, tells the callback both families are
                // unprotected, disables native blocking and hangs up without reconnecting.
                _logger.LogInfo("disabling ip blocking");
                _listDownloadTimer.Stop();
                _tunnelProbe.Stop();
                // The unsubscribe pairs with the += in the enable branch, so each enable and
                // disable cycle leaves the adapter handler attached at most once.
                _nicWatcher.AdapterChangeEvent -= AdapterChange_Callback;
                if (_anyConnectCallback != null)
                {
                    _logger.LogDebug("notifying AnyConnect that ip protection is disabled");
                    _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetwork, false);
                    _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetworkV6, false);
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, AnyConnectIpProtectionState.NotProtected);
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetworkV6, AnyConnectIpProtectionState.NotProtected);
                    _logger.LogDebug("notification complete");
                }
                IpBlocking.Disable(_context, false);
                _logger.LogTrace("calling Disconnect");
                ScheduledDisconnect(false);
                _vpnError = 0;
                // ReSharper disable once RedundantAssignment
                _vpnErrorCount = 0;
                _enabled = false;
                Metrics.RunLocked(() => {
                    Metrics.ipBlockingEnabledAt = DateTime.MaxValue;
                    Metrics.connectionAttempts = 0;
                    Metrics.connectionErrors = 0;
                });
            }
            else if (!_enabled && enableIpBlocking)
            {
                // Enabling starts from a clean state: the RAS state forced to Disconnected, retry
                // counter and error zeroed, and the enable time recorded, so the dial check at the
                // end of this method can run.
                _logger.LogInfo("enabling ip blocking");
                _vpnState = IpBlocking.RASCONNSTATE.RASCS_Disconnected;
                // ReSharper disable once RedundantAssignment
                _vpnErrorCount = 0;
                _vpnError = 0;
                _enabled = true;
                Metrics.RunLocked(() => {
                    Metrics.ipBlockingEnabledAt = DateTime.Now;
                });

                // When the tunnel adapter already exists, enforcement is bound to its index;
                // otherwise all-ones means no forwarding interface.
                int index = GetInterfaceIndex(PhoneBookEntry);

                if (index != -1)
                {
                    uint tunnelInterface = (uint)index;
                    IpBlocking.Enable(_context, tunnelInterface, tunnelInterface, false);
                    // The DNS removal and probe start mirror ScheduledUpdateVpnState's Connected
                    // path, covering a tunnel adapter that already exists when blocking is
                    // enabled.
                    RemoveTunnelDns();
                    if (!_tunnelProbe.IsAlive)
                    {
                        _logger.LogInfo("starting tunnel probe");
                        _tunnelProbe.Start();
                    }
                }
                else 
                {
                    IpBlocking.Enable(_context, UInt32.MaxValue, UInt32.MaxValue, false);
                    _tunnelProbe.Stop();
                }
                
                // Until downloaded lists are applied, only the built-in test blocks are installed
                // so filtering has a base from the start.
                if (!_ipListsApplied)
                {
                    _logger.LogInfo("applying default IP lists");

                    string black = "";
                    string grey = "";
                    string curated = "";
                    GetDefaultIPLists(out black, out grey, out curated);

                    // Nine IPLE tuning flags are read here and passed to
                    // SetIPLEFilterBlockConstraints in this order: block size with its lower and
                    // upper limits, intermezzo with its limits, CPU upper and lower bounds, and
                    // the reset-before-apply switch.
                    int _IPLEMaximumFilterBlockProcessingSize = Flags.GetFlags(_logger).IPLEMaximumFilterBlockProcessingSize;
                    int _IPLEMaximumFilterBlockProcessingSizeLowerLimit = Flags.GetFlags(_logger).IPLEMaximumFilterBlockProcessingSizeLowerLimit;
                    int _IPLEMaximumFilterBlockProcessingSizeUpperLimit = Flags.GetFlags(_logger).IPLEMaximumFilterBlockProcessingSizeUpperLimit;

                    int _IPLEFilterBlockIntermezzo = Flags.GetFlags(_logger).IPLEFilterBlockIntermezzo;
                    int _IPLEFilterBlockIntermezzoLowerLimit = Flags.GetFlags(_logger).IPLEFilterBlockIntermezzoLowerLimit;
                    int _IPLEFilterBlockIntermezzoUpperLimit = Flags.GetFlags(_logger).IPLEFilterBlockIntermezzoUpperLimit;

                    int _IPLEFilterBlockCPUUsageUpperBound = Flags.GetFlags(_logger).IPLEFilterBlockCPUUsageUpperBound;
                    int _IPLEFilterBlockCPUUsageLowerBound = Flags.GetFlags(_logger).IPLEFilterBlockCPUUsageLowerBound;
                    bool _IPLEResetToBaseBeforeEveryListApply = Flags.GetFlags(_logger).IPLEResetToBaseBeforeEveryListApply;

                    IpBlocking.SetIPLEFilterBlockConstraints(_context, _IPLEMaximumFilterBlockProcessingSize, _IPLEMaximumFilterBlockProcessingSizeLowerLimit, _IPLEMaximumFilterBlockProcessingSizeUpperLimit,
                    _IPLEFilterBlockIntermezzo, _IPLEFilterBlockIntermezzoLowerLimit, _IPLEFilterBlockIntermezzoUpperLimit,
                    _IPLEFilterBlockCPUUsageUpperBound, _IPLEFilterBlockCPUUsageLowerBound, _IPLEResetToBaseBeforeEveryListApply);

                    IntPtr computedFilterBlockSize = IntPtr.Zero;
                    IntPtr computedIntermezzo = IntPtr.Zero;

                    // The native side may adjust the block size and intermezzo within their
                    // limits; the computed values are read back but used only locally.
                    IpBlocking.GetIPLEFilterBlockComputedResults(_context, ref computedFilterBlockSize, ref computedIntermezzo);

                    _IPLEMaximumFilterBlockProcessingSize = (int)computedFilterBlockSize;
                    _IPLEFilterBlockIntermezzo = (int)computedIntermezzo;


                    int hardLimit = Flags.GetFlags(_logger).IPLEHardLimit;
                    // Any configured value other than -1 is replaced by the built-in 70000 limit;
                    // only -1 is passed through as is.
                    if (hardLimit != -1)
                    {
                        hardLimit = _IPLEHardLimit;
                    }
                    // This default apply passes true in the argument position where
                    // ScheduledListDownloadCompleted passes false; the fourth list argument is
                    // null in both calls.
                    IpBlocking.SetAddressLists(_context, black, grey, null, curated, true, hardLimit);
                }
                // When the timer was not yet running, one download starts right away instead of
                // waiting 15 minutes for the first tick.
                if (!_listDownloadTimer.Enabled)
                {
                    _listDownloadTimer.Start();
                    lock (_threadLock)
                    {
                        // Only one download thread runs at a time; a live thread is left alone.
                        if (_listDownloadThread == null || !_listDownloadThread.IsAlive)
                        {
                            _listDownloadThread = new Thread(DownloadTunnelListsThreadProc);
                            _listDownloadThread.Start();
                        }
                    }
                }
                _nicWatcher.AdapterChangeEvent += AdapterChange_Callback;
            }
            // A fresh profile is given NewProfileDelay, 3 minutes, before the first dial; e.g. 90
            // s after creation the dial waits about 90 s more.
            if (_enabled && _vpnState == IpBlocking.RASCONNSTATE.RASCS_Disconnected)
            {
                var timeRemaining = _newProfileTimeout.Subtract(DateTime.Now);
                var remainder = timeRemaining.TotalMilliseconds;
                if (remainder > 0)
                {
                    _logger.LogInfo("{0} profile has been newly created; connection attempt will be delayed by {1} milliseconds", PhoneBookEntry, (uint)remainder);
                    ScheduleDelayedConnect((uint)remainder);
                }
                else if (!_delayedConnectScheduled)
                {
                    // A pending delayed connect is left alone rather than adding an immediate
                    // dial, so a backoff retry keeps its delay.
                    _workThread.ScheduleTask(() => ScheduledStartConnect(), "start connect");
                }
            }
            _logger.LogDebug("ScheduledApplyPolicy exiting");
        }

        /// <summary>
        /// Scans the adapters reported by _nicWatcher once. Up adapters other than the tunnel add
        /// their addresses as comma-terminated lists per family, and one whose description contains
        /// "anyconnect" sets the flag; the adapter named or described as PhoneBookEntry supplies
        /// the tunnel index for the family of its first address. Indexes stay uint.MaxValue when no
        /// tunnel is found, and an exception inside one adapter is logged and skips the rest of
        /// that adapter.
        /// </summary>
        private void GetLocalAddressData(out uint umbrella4Index, out uint umbrella6Index, out string localAddresses4, out string localAddresses6, out bool calranexAnyConnectFound)
        {
            using (new ContextLog(_logger, "IPProtection.GetLocalAddressData"))
            {
                INetworkInterface[] ignoredNics;
                INetworkInterface[] nics = _nicWatcher.GetNics(out ignoredNics);
                umbrella4Index = UInt32.MaxValue;
                umbrella6Index = UInt32.MaxValue;
                StringBuilder ipv4 = new StringBuilder();
                StringBuilder ipv6 = new StringBuilder();
                calranexAnyConnectFound = false;
                foreach (INetworkInterface nic in nics)
                {
                    IIPInterfaceProperties ip = nic.GetIPProperties();
                    // Every adapter except the tunnel contributes local addresses; only the tunnel
                    // contributes interface indexes.
                    if (nic.Name != PhoneBookEntry && nic.Description != PhoneBookEntry)
                    {
                        try
                        {
                            // Down adapters, loopback and tunnel-type adapters, and adapters
                            // without unicast addresses add nothing and cannot set the
                            // incompatible-VPN flag.
                            if ((nic.OperationalStatus == OperationalStatus.Up)
                                && (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                                && (nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                                && (ip.UnicastAddresses.Count > 0))
                            {
                                string description = nic.Description.ToLowerInvariant();
                                // Any up adapter whose description contains "anyconnect" counts as
                                // the incompatible VPN.
                                if (description.Contains("anyconnect"))
                                {
                                    _logger.LogTrace("found an active Calranex AnyConnect connection");
                                    calranexAnyConnectFound = true;
                                }
                                foreach (UnicastIPAddressInformation ipaddr in ip.UnicastAddresses)
                                {
                                    string address = ipaddr.Address.ToString();
                                    if (ipaddr.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        // IPv4 link-local addresses are left out so self-assigned
                                        // addresses do not count as connectivity.
                                        if (!address.StartsWith("169.254."))
                                        {
                                            ipv4.Append(address).Append(',');
                                        }
                                    }
                                    if (ipaddr.Address.AddressFamily == AddressFamily.InterNetworkV6)
                                    {
                                        // IPv6 addresses are all collected, link-local ones
                                        // included.
                                        ipv6.Append(address).Append(',');
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.LogWarn("unexpected exception during IpProtection.GetLocalAddressData when looking at nic '{0}': {1}", nic.Name, e);
                        }
                        // This skips the tunnel branch below for every adapter that is not the
                        // tunnel.
                        continue;
                    }
                    try
                    {
                        IIPInterfaceProperties tunnelIp = nic.GetIPProperties();
                        foreach (UnicastIPAddressInformation ipaddr in tunnelIp.UnicastAddresses)
                        {
                            if (ipaddr.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                uint index = UInt32.MaxValue;
                                // uint.MaxValue is kept when the adapter does not support the
                                // family.
                                if (nic.Supports(NetworkInterfaceComponent.IPv4))
                                {
                                    index = (uint)tunnelIp.GetIPv4Properties().Index;
                                }
                                umbrella4Index = index;
                                // Only the first address decides the index; a tunnel whose first
                                // address is IPv4 never reports an IPv6 index here.
                                break;
                            }
                            if (ipaddr.Address.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                uint index = UInt32.MaxValue;
                                if (nic.Supports(NetworkInterfaceComponent.IPv6))
                                {
                                    index = (uint)tunnelIp.GetIPv6Properties().Index;
                                }
                                umbrella6Index = index;
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarn("unexpected exception during IpProtection.GetLocalAddressData when extracting ip information: {0}", e);
                    }
                }
                localAddresses4 = ipv4.ToString();
                localAddresses6 = ipv6.ToString();
            }
        }

        /// <summary>
        /// Runs on the watcher's thread: the adapter scan happens here, outside the work queue, and
        /// only its results are passed to the work thread.
        /// </summary>
        private void AdapterChange_Callback()
        {
            uint umbrella4, umbrella6;
            bool foundAnyConnect;
            string ipv4, ipv6;
            GetLocalAddressData(
                out umbrella4,
                out umbrella6,
                out ipv4,
                out ipv6,
                out foundAnyConnect);
            
            _workThread.ScheduleTask(() => ScheduledUpdateNetworkDetails(umbrella4, umbrella6, ipv4, ipv6, foundAnyConnect), "update network details");
        }

        /// <summary>
        /// Compares a fresh adapter scan with the stored tunnel indexes and IPv4 addresses and
        /// decides whether to hang up, redial, or wait for the reset gate.
        /// </summary>
        private void ScheduledUpdateNetworkDetails(uint umbrella4, uint umbrella6, string addresses4, string addresses6, bool foundCalranexAnyConnect)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledUpdateNetworkDetails is not executing on the ip blocking work thread.");
                return;
            }
            bool wasNonEmptyInterface = false;
            // Index changes are pushed first, so forwarding and reported state follow the scan
            // even when no reconnect follows.
            if (umbrella4 != _umbrellaInterface4)
            {
                uint oldUmbrellaIndex4 = _umbrellaInterface4;
                _logger.LogInfo("IPv4 {0} interface changed to {1}", PhoneBookEntry, umbrella4);
                _logger.LogTrace("calling UpdateUmbrellaInterface");
                ScheduledUpdateUmbrellaInterface(IpBlocking.AF_INET, umbrella4);
                // True when the tunnel had a real IPv4 index before and it changed, which forces a
                // reset even if addresses match.
                wasNonEmptyInterface = oldUmbrellaIndex4 != UInt32.MaxValue && oldUmbrellaIndex4 != _umbrellaInterface4;
            }
            if (umbrella6 != _umbrellaInterface6)
            {
                _logger.LogInfo("IPv6 {0} interface changed to {1}", PhoneBookEntry, umbrella6);
                _logger.LogTrace("calling UpdateUmbrellaInterface");
                ScheduledUpdateUmbrellaInterface(IpBlocking.AF_INET6, umbrella6);
            }
            // IPv6 addresses are stored without any comparison.
            _localAddresses6 = addresses6;
            // IPv6 changes alone never trigger a reconnect; only IPv4 changes or the tunnel
            // vanishing do.
            if (addresses4 == _localAddresses4 && !wasNonEmptyInterface)
            {
                return;
            }
            HashSet<string> a4 = new HashSet<string>(addresses4.Split(','));
            HashSet<string> o4 = new HashSet<string>(_localAddresses4.Split(','));
            a4.Remove(String.Empty);
            o4.Remove(String.Empty);
            string oldLocalAddresses4 = _localAddresses4;
            _localAddresses4 = addresses4;
            bool wasConnected = false;
            bool temporarilyDisconnect = false;
            if (_vpnState == IpBlocking.RASCONNSTATE.RASCS_Connected)
            {
                if (foundCalranexAnyConnect)
                {
                    _logger.LogInfo("found an incompatible VPN; disconnecting the {0} connection", PhoneBookEntry);
                    ScheduledDisconnect(false);
                    _listDownloadTimer.Stop();
                    return;
                }
                wasConnected = true;
                if (wasNonEmptyInterface)
                {
                    _logger.LogInfo("the {0} interface seems to have disappeared; resetting the connection...", PhoneBookEntry);
                    temporarilyDisconnect = true;
                }
                else if (a4.Count > o4.Count)
                {
                    // More IPv4 addresses than before means another adapter came up; e.g. old {A}
                    // and new {A, B} reset the tunnel even though A is still present.
                    _logger.LogInfo("a new interface came up; resetting the {0} connection...", PhoneBookEntry);
                    _logger.LogInfo("prev: [{0}], new: [{1}]", oldLocalAddresses4, addresses4);
                    temporarilyDisconnect = true;
                }
                else if (String.IsNullOrEmpty(_vpnLocalAddress) || !a4.Contains(_vpnLocalAddress) || (a4.Count != o4.Count))
                {
                    // Fewer addresses, or a missing or unknown local address, count as a lost
                    // network; e.g. old {A, B} and new {A, C} with local address A keep the
                    // tunnel, since the count matches and A is present.
                    _logger.LogInfo("lost network connection; disconnecting {0}...", PhoneBookEntry);
                    temporarilyDisconnect = true;
                }
            }
            else
            {
                // Any state other than Connected and Disconnected means a dial is in progress, and
                // any IPv4 change resets it.
                if (_vpnState != IpBlocking.RASCONNSTATE.RASCS_Disconnected)
                {
                    _logger.LogInfo("IP addresses changed while connecting; resetting connection...", PhoneBookEntry);
                    temporarilyDisconnect = true;
                }
            }
            // Reconnects only while enabled, allowed by policy, with at least one IPv4 address and
            // after the new-profile delay.
            bool reconnect = (_enabled &&
                                _policy != null &&
                                _policy.IpFilteringEnabled &&
                                _policy.IpKillSwitch == 0 &&
                                !String.IsNullOrEmpty(addresses4) &&
                                0 >= _newProfileTimeout.Subtract(DateTime.Now).TotalMilliseconds);
            if (temporarilyDisconnect)
            {
                _logger.LogTrace("calling Disconnect");
                if (reconnect)
                {
                    _logger.LogInfo("will attempt to re-establish {0} connection after network change", PhoneBookEntry);
                }
                ScheduledDisconnect(reconnect);
            }
            else if (!wasConnected && reconnect)
            {
                _vpnErrorCount = 0;
                _logger.LogInfo("connection attempt to {0} interrupted due to network change; scheduling reconnect attempt in {1}:{2:D2} min", PhoneBookEntry, 3, 0);
                // A dial cut off by a network change waits the full 3 minute gate and starts
                // retries from zero.
                ScheduleDelayedConnect(ConnectionResetGateTimeMillis);
            }
        }
        private static uint DetermineConnectionRetryDelay(int errorCount)
        {
            // Retry delay grows with the square of the error count, in milliseconds: 10 000 × n².
            // One error waits 10 s, two wait 40 s, five wait 250 s, and from 11 errors on (1 210
            // 000 ms) the 20 minute cap of 1 200 000 ms applies. A very large count can overflow
            // the int product before the cast, so the cap only protects the ordinary range.
            uint x = (uint)(1000 * 10 * errorCount * errorCount);
            if (MaxRetryDelayMillis < x)
            {
                x = MaxRetryDelayMillis;
            }
            return x;
        }

        /// <summary>
        /// Maps a RAS or EAP error code to fixed text for the log and telemetry when RAS gave no
        /// message; unlisted codes return null.
        /// </summary>
        private static string LookupEAPErrorCode(uint error)
        {
            string ret = null;
            switch (error)
            {
                case 691: ret = "The remote connection was denied because the user name and password combination you provided is not recognized, or the selected authentication protocol is not permitted on the remote access server"; break;
                case 13801: ret = "IKE authentication credentials rejected"; break;
                case 13806: ret = "IKE failed to find valid machine certificate. Contact your Network Security Administrator about installing a valid certificate in the appropriate Certificate Store"; break;
                case 13868: ret = "Policy Match Error"; break;
                case 2151809042: ret = "Host of third party method not responding and was restarted"; break;
                case 2151809044: ret = "Authenticator failed authentication after peer identity submission"; break;
                case 2151809043: ret = "EAP can not communicate with Auarantine Enforcement Client on a Network Access Protection enabled client"; break;
                case 2151809040: ret = "Can not access certificate store"; break;
                case 2151809041: ret = "Requested EAP method not installed"; break;
                case 2151809045: ret = "Authentication failure"; break;
                case 2151809046: ret = "Client and server are using incompatible EAP types"; break;
                case 2151809047: ret = "Method invalid packet"; break;
                case 2151809048: ret = "Invalid packet"; break;
                case 2151809049: ret = "Configuration schema validation failed"; break;
                case 2151809050: ret = "EAP method does not support single sign on"; break;
                case 2151809056: ret = "Requested operation not supported by EAP method"; break;
                case 2151809280: ret = "User certificate not found"; break;
                case 2151809281: ret = "User certificate does not have proper extended key usage (EKU) set"; break;
                case 2151809282: ret = "User certificate expired"; break;
                case 2151809283: ret = "User certificate revoked"; break;
                case 2151809284: ret = "Unknown error with user certificate"; break;
                case 2151809285: ret = "User certificate rejected"; break;
                case 1078067472: ret = "EAP failure after identity exchange; possibly a user account error"; break;
                case 2151809297: ret = "User credentials rejected"; break;
                case 2151809298: ret = "User name and/or password rejected"; break;
                case 2151809299: ret = "No smart card reader found"; break;
                case 2151809536: ret = "Server certificate not found"; break;
                case 2151809537: ret = "Server certificate does not have proper extended key useage (EKU) set"; break;
                case 2151809538: ret = "Server certificate expired"; break;
                case 2151809539: ret = "Server certificate revoked"; break;
                case 2151809540: ret = "Unkonwn error with server certificate"; break;
                case 2151809792: ret = "Root certificate not found (for user certificate validation)"; break;
                case 2151809793: ret = "Root certificate for network is invalid (for user certificate validation)"; break;
                case 2151809794: ret = "Root certificate expired (for user certificate validation)"; break;
                case 2151810048: ret = "Root certificate not found (for server certificate validation)"; break;
                case 2151810049: ret = "Server root certificate for network is invalid"; break;
                case 2151810054: ret = "Certificate on server does not specify server name"; break;
                default: break;
            }
            return ret;
        }

        /// <summary>
        /// Finds the first IPv4-capable adapter whose description equals the name, ignoring case,
        /// and returns its IPv4 index, or -1 when none matches. It queries the system directly
        /// rather than through _nicWatcher and ignores operational status.
        /// </summary>
        private static int GetInterfaceIndex(string adapterName)
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                if (adapter.Supports(NetworkInterfaceComponent.IPv4) && adapter.Description.Equals(adapterName, StringComparison.OrdinalIgnoreCase))
                {
                    IPv4InterfaceProperties properties = adapter.GetIPProperties().GetIPv4Properties();
                    if (properties != null)
                    {
                        return properties.Index;
                    }
                }
            }
            return -1;
        }

        private void RemoveTunnelDns()
        {
            // The loopback DNS server on the tunnel interface is removed so name lookups do not go
            // through the tunnel adapter.
            string arguments = String.Format("interface ipv4 delete dnsserver \"{0}\" 127.0.0.1", PhoneBookEntry);
            _logger.LogDebug("Removing DNS settings from {0} interface", PhoneBookEntry);
            _logger.LogTrace("cmd: {0} {1}", _netsh, arguments);
            ProcessManager.LaunchProcess(_netsh, arguments);
        }

        /// <summary>
        /// Applies one queued RAS callback: it stores state, error and local address, then takes
        /// one of three paths. A nonzero error hangs up and schedules a backoff retry, Connected
        /// binds enforcement to the tunnel index and starts the probe, and other states are only
        /// logged.
        /// </summary>
        private void ScheduledUpdateVpnState(IpBlocking.RASCONNSTATE state, string localAddress, string remoteAddress, uint err, uint extendedError, string server, string errorMessage)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledUpdateVpnState is not executing on the ip blocking work thread.");
                return;
            }
            // Any callback, even the ignored 183 case, counts as progress for the connection
            // watchdog.
            _watchdogPreviousStateChangeTime = DateTime.Now;
            // Error 183 on OpenPort means a dial is already running; the state is left unchanged
            // so the earlier attempt continues.
            if (state == IpBlocking.RASCONNSTATE.RASCS_OpenPort && 183u == err)
            {
                _logger.LogInfo("connection already in progress");
                return;
            }
            // These are stored before branching, so on an error _vpnState holds the failing state
            // until the queued disconnect completion resets it.
            _vpnState = state;
            _vpnError = err;
            _vpnLocalAddress = localAddress;
            AddressFamily af = AddressFamily.InterNetwork;
            IPAddress ipaddr;
            // The failure report uses the remote address family when it parses, otherwise IPv4.
            if (IPAddress.TryParse(remoteAddress, out ipaddr))
            {
                af = ipaddr.AddressFamily;
            }
            if (err != 0)
            {
                if (errorMessage != null)
                {
                    errorMessage = errorMessage.Trim();
                }
                if (String.IsNullOrEmpty(errorMessage))
                {
                    // The lookup table is used only when RAS supplied no message text; unknown
                    // codes leave the message null.
                    errorMessage = LookupEAPErrorCode(err);
                }
                if (_anyConnectCallback != null)
                {
                    _logger.LogDebug("notifying AnyConnect of ip protection connection failure");
                    _anyConnectCallback.IpProtectionConnectionFailed(af, true);
                }
                // record typed message
                _tlogger.Log(new HermesConnectErrorTelemetry(_profile.VpnHostname, err).ToString(String.Format("state {0}; err {1}; extended {2}; err msg: '{3}'", state, err, extendedError, errorMessage)));
                _logger.LogError("error connecting to {0} in state {1}; err {2}-{3}: {4}", server, (uint)state, err, extendedError, errorMessage);
                _logger.LogTrace("calling Disconnect");
                // The hang-up requests no reconnect; the retry comes only from the delayed connect
                // below.
                ScheduledDisconnect(false);
                // A retry is queued only while enabled and only if none is pending, so repeated
                // errors do not stack retries.
                if (_enabled && !_delayedConnectScheduled)
                {
                    _vpnErrorCount++;
                    uint delay = DetermineConnectionRetryDelay(_vpnErrorCount);
                    _logger.LogInfo("will re-attempt connection in {0} milliseconds", delay);
                    ScheduleDelayedConnect(delay);
                }
                Metrics.RunLocked(() => {
                    Metrics.connectionErrors++;
                });
                // The network location UI is restored on every error, undoing any suppression
                // applied at ApplySettings.
                NetworkLocation.RestoreNetworkLocationUI(_logger.RawLogger);
            }
            else if (state == IpBlocking.RASCONNSTATE.RASCS_Connected)
            {
                _watchdogPreviousStateChangeTime = DateTime.Now;
                _vpnErrorCount = 0;
                _logger.LogDebug("connection state changed to {0}", state);
                _logger.LogInfo("Connected to {0} ({1}) via local address {2}", server, remoteAddress, localAddress);
                Metrics.RunLocked(() => {
                    Metrics.tunnelConnectedAt = DateTime.Now;
                });
                // An index of -1 means no adapter matches by description yet, so enforcement is
                // not rebound here, while the DNS removal below still runs.
                int index = GetInterfaceIndex(PhoneBookEntry);
                
                if (index != -1)
                {
                    uint tunnelInterface = (uint)index;
                    IpBlocking.Enable(_context, tunnelInterface, tunnelInterface, false);
                    if (!_tunnelProbe.IsAlive)
                    {
                        _logger.LogInfo("starting tunnel probe");
                        _tunnelProbe.Start();
                    }
                }
                RemoveTunnelDns();
                // The probe start below only matters when the one above did not run, e.g. index -1
                // with lists already applied.
                if (_ipListsApplied)
                {
                    _logger.LogInfo("IP Protection is ready");

                    if (!_tunnelProbe.IsAlive)
                    {
                        _tunnelProbe.Start();
                        _logger.LogInfo("starting probe timer");
                    }
                }
            }
            else
            {
                _logger.LogDebug("connection state changed to {0}", state);
                // Network location UI is suppressed while the tunnel applies settings and restored
                // on failure or in ScheduledSetUmbrellaLocation.
                if (state == IpBlocking.RASCONNSTATE.RASCS_ApplySettings)
                {
                    NetworkLocation.SuppressShowNetworkLocationUI(_logger.RawLogger);
                }
            }
        }

        /// <summary>
        /// Runs on the background queue: applies the flag override and clamp, checks that an
        /// adapter named PhoneBookEntry exists, and runs netsh to set that IPv4 subinterface's MTU
        /// persistently, returning true only when netsh exits with 0.
        /// </summary>
        private bool BackgroundApplyMTU(uint mtu)
        {
            using (new ContextLog(_logger, "IPProtection.BackgroundApplyMTU"))
            {
                try
                {
                    // A nonzero MTU flag overrides the caller's value; the result is then clamped
                    // to 68..1350, so 960 passes unchanged and 1500 becomes 1350.
                    uint overMTU = Flags.GetFlags(_logger).UmbrellaMTU;
                    if (overMTU != 0u) // 0 == use mtu param
                    {
                        mtu = overMTU;
                    }

                    if (mtu < MTUMinSize)
                    {
                        mtu = MTUMinSize;
                    }

                    if (mtu > MTUMaxSize)
                    {
                        mtu = MTUMaxSize;
                    }

                    INetworkInterface[] ignoredNics;
                    INetworkInterface[] nics = _nicWatcher.GetNics(out ignoredNics);
                    // The tunnel must match by Name here, not Description; when it is absent
                    // nothing runs and false is returned.
                    bool found = false;
                    foreach (INetworkInterface nic in nics)
                    {
                        if (nic.Name == PhoneBookEntry)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        _logger.LogDebug("{0} interface not found; tunnel mtu will not be updated", PhoneBookEntry);
                        return false;
                    }
                    _setMTUBuffer.Clear();
                    Process p = new Process
                    {
                        StartInfo = {
                            Arguments = String.Format("interface ipv4 set subinterface \"{0}\" mtu={1} store=persistent", PhoneBookEntry, mtu),
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            FileName = _netsh
                        }, EnableRaisingEvents = true };
                    p.OutputDataReceived += SetMTUOutputDataReceived;
                    _logger.LogDebug("applying mtu of {0} to {1}...", mtu, PhoneBookEntry);
                    if (p.Start())
                    {
                        p.BeginOutputReadLine();
                        // WaitForExit without a timeout blocks this background task until netsh
                        // ends.
                        p.WaitForExit();
                        if (p.ExitCode == 0)
                        {
                            _logger.LogInfo("mtu for {0} was set to {1}", PhoneBookEntry, mtu);
                        }
                        else
                        {
                            string extraOutput = String.Empty;
                            if (_setMTUBuffer.Count > 0)
                            {
                                // Only the first line of netsh output is reported on failure.
                                extraOutput = "; result: " + _setMTUBuffer[0];
                            }
                            _logger.LogError("failed to set mtu of {0}{1}", PhoneBookEntry, extraOutput);
                        }
                        return p.ExitCode == 0;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("exception when setting {0} mtu: {1}", PhoneBookEntry, e);
                }
                return false;
            }
        }

        /// <summary>
        /// Appends each output line; the end of the stream is also reported as a null Data value,
        /// which is appended too.
        /// </summary>
        private void SetMTUOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            _setMTUBuffer.Add(e.Data);
        }

        /// <summary>
        /// Delegate given to VPNDial; it may run on any thread, so it only converts signum to
        /// RASCONNSTATE and queues ScheduledUpdateVpnState with all details.
        /// </summary>
        private void VpnConnectionCallback(IntPtr userdata, uint signum, string dialedNumber, string localAddress, string remoteAddress, uint error, uint extendedError, string errorString)
        {
            IpBlocking.RASCONNSTATE state = (IpBlocking.RASCONNSTATE)signum;
            // Callbacks after shutdown began only queue a hang-up so a late dial does not leave a
            // live tunnel.
            if (!_started)
            {
                _logger.LogDebug("shutting down; aborting connection attempt (scheduling disconnect)");
                _workThread.ScheduleTask(() => ScheduledDisconnect(false), "disconnect");
                return;
            }
            // dialedNumber is passed on as the server name that the state handler logs.
            _workThread.ScheduleTask(() => ScheduledUpdateVpnState(state, localAddress, remoteAddress, error, extendedError, dialedNumber, errorString), "update vpn state");
        }

        /// <summary>
        /// Builds the lists installed before any download: black empty, grey and curated identical.
        /// grey becomes IpBlockTestCidr3, then "\n" and the three blocks one per line, so the third
        /// block appears twice.
        /// </summary>
        private void GetDefaultIPLists(out string black, out string grey, out string curated)
        {
            // default filters
            string testBlocks = string.Format("\n{0}\n{1}\n{2}\n", IpBlockTestCidr1, IpBlockTestCidr2, IpBlockTestCidr3);
            black = "";
            grey = IpBlockTestCidr3 + testBlocks;
            curated = grey;

        }

        /// <summary>
        /// Applies lists handed over by the download thread: ensures the test blocks are present,
        /// replaces the remembered curated routes, installs the lists unless the native CRC32 check
        /// finds them already present, and reports the resulting protection level through the
        /// callback.
        /// </summary>
        private void ScheduledListDownloadCompleted(string black, string grey, string curated, HashSet<string> curatedRoutes)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledListDownloadCompleted is not executing on the ip blocking work thread.");
                return;
            }
            // Lists arriving after Stop, before Start, or while blocking is disabled are dropped,
            // and _ipListsApplied stays as it was.
            if (_stopping || !_started)
            {
                return;
            }
            if (!_enabled)
            {
                return;
            }
            // The third test block is always made present in curated; an empty curated list
            // becomes that single entry.
            if (String.IsNullOrEmpty(curated))
            {
                curated = IpBlockTestCidr3 + "\n";
            }
            else if (!curatedRoutes.Contains(IpBlockTestCidr3))
            {
                if (!curated.EndsWith("\n"))
                {
                    curated = curated + "\n" + IpBlockTestCidr3 + "\n";
                }
                else {
                    curated = curated + IpBlockTestCidr3 + "\n";
                }
            }
            // curatedRoutes replaces _injectedRoutes wholesale, so routes from earlier lists stop
            // suppressing file writes in ScheduledLogRouteInjected.
            if (curatedRoutes != null)
            {
                this._injectedRoutes.Clear();
                this._injectedRoutes.UnionWith(curatedRoutes);
            }
            // Decided before the test blocks are appended, so it reflects only whether real black
            // or grey data arrived.
            bool isNonEmptyList = !String.IsNullOrEmpty(black) || !String.IsNullOrEmpty(grey);
            // Unlike GetDefaultIPLists, this text has no leading newline and lists each block
            // once.
            string testBlocks = string.Format("{0}\n{1}\n{2}\n", IpBlockTestCidr1, IpBlockTestCidr2, IpBlockTestCidr3);
            if (String.IsNullOrEmpty(grey))
            {
                grey = testBlocks;
            }
            else
            {
                // Appending happens when any block is missing, so blocks already present get a
                // second copy; e.g. grey holding only IpBlockTestCidr3 ends with all three
                // appended after it.
                if (!grey.Contains(IpBlockTestCidr1) || !grey.Contains(IpBlockTestCidr2) || !grey.Contains(IpBlockTestCidr3))
                {
                    if (!grey.EndsWith("\n"))
                    {
                        grey = grey + "\n" + testBlocks;

                    }
                    else {
                        grey += testBlocks;

                    }
                }
            }
            if (String.IsNullOrEmpty(curated))
            {
                curated = testBlocks;
            }
            else
            {
                // The third check tests the grey list, not the curated list, so the curated append
                // depends on grey containing the third test block.
                if (!curated.Contains(IpBlockTestCidr1) || !curated.Contains(IpBlockTestCidr2) || !grey.Contains(IpBlockTestCidr3))
                {
                    if (!curated.EndsWith("\n"))
                    {
                        curated = curated + "\n" + testBlocks;
                    }
                    else {
                        curated += testBlocks;
                    }
                }
            }
            _logger.LogDebug("applying IP lists");
            bool shouldApply = true;
            // When the CRC32 optimization is on and the sublayer lookup returns 0, the lists are
            // taken as already present and the full apply is skipped.
            if ((!Flags.GetFlags(_logger).DisableIPLECRC32Optimization) &&
                ( IpBlocking.SelectOrCreateSublayer(_context, black, grey, null, curated)) == 0u)
            {
                shouldApply = false;
            }

            if (shouldApply)
            {
                int hardLimit = Flags.GetFlags(_logger).IPLEHardLimit;
                // Same rule as the default-list apply: -1 passes through, anything else becomes
                // the 70000 hard limit.
                if (hardLimit != -1)
                {
                    hardLimit = _IPLEHardLimit;
                }
                IpBlocking.SetAddressLists(_context, black, grey, null, curated, false, hardLimit);
            }

            // The ready message is logged once, on the first apply while already connected.
            if (!_ipListsApplied && _vpnState == IpBlocking.RASCONNSTATE.RASCS_Connected)
            {
                _logger.LogInfo("IP Protection is ready");
            }
            // Set even when the CRC32 check skipped the apply, since the lists are then taken as
            // installed.
            _ipListsApplied = true;
            if (_umbrellaInterface4 != UInt32.MaxValue)
            {
                // With the IPv4 tunnel interface up, the state is Protected only when real lists
                // arrived, otherwise InProgress.
                AnyConnectIpProtectionState state = AnyConnectIpProtectionState.InProgress;
                if (isNonEmptyList)
                {
                    state = AnyConnectIpProtectionState.Protected;
                    if (_anyConnectCallback != null) {
                        _logger.LogDebug("notifying AnyConnect that ip protection lists have been applied, and that ip protection is fully engaged");
                    }
                }
                else if (_anyConnectCallback != null) {
                    _logger.LogDebug("notifying AnyConnect that the umbrella interface is up, but no ip protection lists have been downloaded just yet");
                }
                if (_anyConnectCallback != null)
                {
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, state);
                    _logger.LogDebug("notification complete");
                }
            }
            else if (isNonEmptyList && _anyConnectCallback != null)
            {
                // With no IPv4 tunnel index, only real black or grey data is reported, as
                // PartialProtection; otherwise this apply sends nothing.
                _logger.LogDebug("notifying AnyConnect that ip protection lists have been applied, and that there is partial ip protection");
                _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, AnyConnectIpProtectionState.PartialProtection);
                _logger.LogDebug("notification complete");
            }
        }
        
        /// <summary>
        /// Records a new tunnel index for one family and reports the resulting state: NotProtected
        /// while disabled, InProgress or Protected (lists applied) when the index is real,
        /// PartialProtection when it went away but lists remain, else NotProtected. A new real IPv4
        /// index also queues the MTU change, and a new real index of either family queues the
        /// network location task.
        /// </summary>
        private void ScheduledUpdateUmbrellaInterface(uint af_family, uint interfaceIndex)
        {
            if (!IsOnWorkThread())
            {
                _logger.LogError("ScheduledUpdateUmbrellaInterface is not executing on the ip blocking work thread.");
                return;
            }
            bool queueMTUSet = false;
            if (IpBlocking.AF_INET == af_family)
            {
                // An unchanged index is ignored so AnyConnect is not told again and the MTU is not
                // reapplied.
                if (_umbrellaInterface4 == interfaceIndex)
                {
                    // if we are here, there is a programming error, most likely in the logic used to detect network changes
                    // previously, we had to robustly handle this case with more checks and repeats of these calls on the IPRJ work thread
                    // to avoid a dead lock of sorts related to the IPRJ lock.  since IPRJ no longer uses locks, we can probably
                    // afford to drop some of this repeated calling and extra queue checking code...
                    // but, for now, the code falls back to
                    // very safely degrade and try again later hoping the race conditions don't happen the second time around...
                    return;
                }
                _umbrellaInterface4 = interfaceIndex;
                queueMTUSet = interfaceIndex != UInt32.MaxValue;
                AnyConnectIpProtectionState state = AnyConnectIpProtectionState.NotProtected;
                if (_enabled)
                {
                    if (UInt32.MaxValue != interfaceIndex)
                    {
                        if (_anyConnectCallback != null)
                        {
                            // A real index first sends IpProtectionConnectionFailed with false for
                            // IPv4, then the state below.
                            _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetwork, false);
                        }
                        state = AnyConnectIpProtectionState.InProgress;
                        if (_ipListsApplied)
                        {
                            if (_anyConnectCallback != null)
                            {
                                _logger.LogDebug("notifying AnyConnect that ip protection interface is up, and that ip protection is fully engaged");
                            }
                            state = AnyConnectIpProtectionState.Protected;
                        }
                        else
                        {
                            if (_anyConnectCallback != null)
                            {
                                _logger.LogDebug("notifying AnyConnect that ip protection interface is up");
                            }
                        }
                    }
                    else if (_ipListsApplied)
                    {
                        state = AnyConnectIpProtectionState.PartialProtection;
                        if (_anyConnectCallback != null) {
                            _logger.LogDebug("notifying AnyConnect that ip protection interface is down, but that ip protection is still partially available");
                        }
                    }
                }
                else
                {
                    if (_anyConnectCallback != null)
                    {
                        _logger.LogDebug("notifying AnyConnect that ip protection interface went down, and that ip protection is unavailable");
                    }
                }
                if (_anyConnectCallback != null)
                {
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetwork, state);
                    _logger.LogDebug("notification complete");
                }
                if (queueMTUSet)
                {
                    // The MTU change runs netsh and waits, so it goes to the background queue
                    // instead of blocking the work thread.
                    _workThread.ScheduleBackgroundTask(() => BackgroundApplyMTU(DefaultUmbrellaMTU), "apply tunnel mtu");
                }
            }
            if (IpBlocking.AF_INET6 == af_family)
            {
                if (_umbrellaInterface6 == interfaceIndex)
                {
                    // if we are here, there is a programming error, most likely in the logic used to detect network changes
                    // previously, we had to robustly handle this case with more checks and repeats of these calls on the IPRJ work thread
                    // to avoid a dead lock of sorts related to the IPRJ lock.  since IPRJ no longer uses locks, we can probably
                    // afford to drop some of this repeated calling and extra queue checking code...
                    // but, for now, the code falls back to
                    // very safely degrade and try again later hoping the race conditions don't happen the second time around...
                    return;
                }
                _umbrellaInterface6 = interfaceIndex;
                queueMTUSet = interfaceIndex != UInt32.MaxValue;
                AnyConnectIpProtectionState state = AnyConnectIpProtectionState.NotProtected;
                if (_enabled)
                {
                    if (UInt32.MaxValue != interfaceIndex)
                    {
                        state = AnyConnectIpProtectionState.InProgress;
                        if (_anyConnectCallback != null)
                        {
                            _anyConnectCallback.IpProtectionConnectionFailed(AddressFamily.InterNetworkV6, false);
                        }
                        if (_ipListsApplied)
                        {
                            if (_anyConnectCallback != null)
                            {
                                _logger.LogDebug("notifying AnyConnect that ip protection interface is up, and that ip protection is fully engaged");
                            }
                            state = AnyConnectIpProtectionState.Protected;
                        }
                        else
                        {
                            if (_anyConnectCallback != null)
                            {
                                _logger.LogDebug("notifying AnyConnect that ip protection interface is up");
                            }
                        }
                    }
                    else if (_ipListsApplied)
                    {
                        state = AnyConnectIpProtectionState.PartialProtection;
                        if (_anyConnectCallback != null)
                        {
                            _logger.LogDebug("notifying AnyConnect that ip protection interface is down, but that ip protection is still partially available");
                        }
                    }
                }
                else
                {
                    if (_anyConnectCallback != null)
                    {
                        _logger.LogDebug("notifying AnyConnect that ip protection interface went down, and that ip protection is unavailable");
                    }
                }
                if (_anyConnectCallback != null)
                {
                    _anyConnectCallback.IpProtectionStateChanged(AddressFamily.InterNetworkV6, state);
                    _logger.LogDebug("notification complete");
                }
            }
            // The forwarding interface is set for the given family every time, including all-ones
            // when the tunnel went away.
            IpBlocking.SetForwardingInterface(_context, af_family, interfaceIndex);
            if (queueMTUSet)
            {
                // Marking the tunnel as a public network is retried every 2 s while the adapter
                // exists.
                _workThread.ScheduleTask(ScheduledSetUmbrellaLocation, "set tunnel network location");
            }
        }

        /// <summary>
        /// Tries to mark the tunnel network as public. The network location UI is restored when
        /// that succeeds or when no adapter named PhoneBookEntry remains; only failure with the
        /// adapter present leads to another attempt.
        /// </summary>
        private void ScheduledSetUmbrellaLocation()
        {
            using (new ContextLog(_logger, "IPProtection.ScheduledSetUmbrellaLocation"))
            {
                if (!IsOnWorkThread())
                {
                    _logger.LogError("ScheduledSetUmbrellaLocation is not executing on the ip blocking work thread.");
                    return;
                }
                if (NetworkLocation.SetLocation(_logger.RawLogger, IpProtection.PhoneBookEntry, NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_PUBLIC))
                {
                    _logger.LogDebug("network location for {0} set successfully", IpProtection.PhoneBookEntry);
                    NetworkLocation.RestoreNetworkLocationUI(_logger.RawLogger);
                    return;
                }
                _logger.LogDebug("failed to set network location for {0}", IpProtection.PhoneBookEntry);
                INetworkInterface[] ignoredNics;
                INetworkInterface[] nics = _nicWatcher.GetNics(out ignoredNics);
                foreach (var nic in nics)
                {
                    if (IpProtection.PhoneBookEntry == nic.Name)
                    {
                        _workThread.ScheduleTask(ScheduledSetUmbrellaLocation, "set tunnel network location", 2000);
                        return;
                    }
                }
                _logger.LogDebug("{0} interface is no longer available", IpProtection.PhoneBookEntry);
                NetworkLocation.RestoreNetworkLocationUI(_logger.RawLogger);
            }
        }

        /// <summary>
        /// Writes the phonebook that VPNDial uses from a fixed template; ScheduledApplyPolicy calls
        /// it on every apply whose profile has a hostname, so the file is recreated each time.
        /// </summary>
        private void SavePhonebook(string vpnHostname)
        {
            if (String.IsNullOrEmpty(vpnHostname))
            {
                return;
            }

            // The template text is written as is apart from the two placeholders; its leading
            // newline means the file starts with an empty line.
            const string PbkStr = @"
[PHONEBOOK_ENTRY_NAME]
Encoding=1
PBVersion=3
Type=2
AutoLogon=0
UseRasCredentials=1
LowDateTime=1970811056
HighDateTime=30374564
DialParamsUID=6495937
Guid=31EECAAC476D754EAC55A0123279B02E
VpnStrategy=7
ExcludedProtocols=11
LcpExtensions=1
DataEncryption=256
SwCompression=0
NegotiateMultilinkAlways=0
SkipDoubleDialDialog=0
DialMode=0
OverridePref=15
RedialAttempts=0
RedialSeconds=0
IdleDisconnectSeconds=0
RedialOnLinkFailure=0
CallbackMode=0
CustomDialDll=
CustomDialFunc=
CustomRasDialDll=
ForceSecureCompartment=0
DisableIKENameEkuCheck=0
AuthenticateServer=0
ShareMsFilePrint=0
BindMsNetClient=0
SharedPhoneNumbers=0
GlobalDeviceSettings=0
PrerequisiteEntry=
PrerequisitePbk=
PreferredPort=VPN24-0
PreferredDevice=WAN Miniport (IKEv2)
PreferredBps=0
PreferredHwFlow=1
PreferredProtocol=1
PreferredCompression=1
PreferredSpeaker=1
PreferredMdmProtocol=0
PreviewUserPw=0
PreviewDomain=0
PreviewPhoneNumber=0
ShowDialingProgress=0
ShowMonitorIconInTaskBar=1
CustomAuthKey=26
AuthRestrictions=128
IpPrioritizeRemote=0
IpInterfaceMetric=500
IpHeaderCompression=0
IpAddress=0.0.0.0
IpDnsAddress=0.0.0.0
IpDns2Address=0.0.0.0
IpWinsAddress=0.0.0.0
IpWins2Address=0.0.0.0
IpAssign=1
IpNameAssign=1
IpDnsFlags=0
IpNBTFlags=0
TcpWindowSize=0
UseFlags=2
IpSecFlags=0
IpDnsSuffix=
Ipv6Assign=1
Ipv6Address=::
Ipv6PrefixLength=0
Ipv6PrioritizeRemote=0
Ipv6InterfaceMetric=0
Ipv6NameAssign=1
Ipv6DnsAddress=::
Ipv6Dns2Address=::
Ipv6Prefix=0000000000000000
Ipv6InterfaceId=0000000000000000
DisableClassBasedDefaultRoute=1
DisableMobility=1
NetworkOutageTime=1800
ProvisionType=0
PreSharedKey=
CacheCredentials=1
NumCustomPolicy=0
NumEku=0
UseMachineRootCert=0
NumServers=0
NumRoutes=0
NumNrptRules=0
AutoTiggerCapable=0
NumAppIds=0
NumClassicAppIds=0
DisableDefaultDnsSuffixes=0
NumTrustedNetworks=0
NumDnsSearchSuffixes=0
PowershellCreatedProfile=0
ProxyFlags=0
ProxySettingsModified=0
ProvisioningAuthority=
AuthTypeOTP=0

NETCOMPONENTS=
ms_msclient=0
ms_server=0

MEDIA=rastapi
Port=VPN24-0
Device=WAN Miniport (IKEv2)

DEVICE=rastapi
PhoneNumber=UMBRELLA_VPN_HOSTNAME
AreaCode=
CountryCode=0
CountryID=0
UseDialingRules=0
Comment=
FriendlyName=
LastSelectedPhone=0
PromoteAlternates=0
TryNextAlternateOnFail=1
";
            // Both placeholders are replaced as plain text, so the section header and the
            // PhoneNumber line take these values.
            string pbkResult = PbkStr.Replace("PHONEBOOK_ENTRY_NAME", IpProtection.PhoneBookEntry);
            pbkResult = pbkResult.Replace("UMBRELLA_VPN_HOSTNAME", vpnHostname);
            // The phonebook is written in the system default code page, matching Encoding=1 in the
            // template.
            File.WriteAllText(this._phonebookFilePath, pbkResult, Encoding.Default);
        }

        /// <summary>
        /// These six methods forward native log lines to _ipBlockingLogger at the matching level.
        /// </summary>
        private void IpBlockingLogError(string logline)
        {
            this._ipBlockingLogger.LogError(logline);
        }

        private void IpBlockingLogWarn(string logline)
        {
            this._ipBlockingLogger.LogWarn(logline);
        }

        private void IpBlockingLogInfo(string logline)
        {
            this._ipBlockingLogger.LogInfo(logline);
        }

        private void IpBlockingLogDebug(string logline)
        {
            this._ipBlockingLogger.LogDebug(logline);
        }

        private void IpBlockingLogTrace(string logline)
        {
            this._ipBlockingLogger.LogTrace(logline);
        }

        private void IpBlockingLogVerbose(string logline)
        {
            this._ipBlockingLogger.LogVerbose(logline);
        }

        private void IpBlockingRouteInjected(string route)
        {
            // The native side appends a newline; trimming keeps the text equal to entries in the
            // route set.
            route = route.Trim(); // remove \n
            // As a callback given to IpBlocking.Initialize it may run on any thread, so the file
            // write is queued to the work thread.
            this._workThread.ScheduleTask(() => this.ScheduledLogRouteInjected(route), "log injected route");
        }

        /// <summary>
        /// Polls native filter and RAS status, sleeping one second per pass, and aligns this
        /// object's status fields and enforcement binding with it: with the RAS status at 1 it
        /// marks the tunnel connected and binds enforcement to the tunnel index, otherwise it marks
        /// disconnected and, when enforcement is still bound, releases it and queues a dial.
        /// </summary>
        private void ScheduledFilterApplyMonitor()
        {
            IntPtr filtersToApplyCount = new IntPtr();
            IntPtr filtersApplied = new IntPtr();
            IntPtr filtersInFirewall = new IntPtr();
            IntPtr forwardingInterfaceIndex4 = new IntPtr();
            IntPtr forwardingInterfaceIndex6 = new IntPtr();
            IntPtr BlockEnabled = new IntPtr();

            IpBlocking.GetIPLEFilterApplyStatus(_context, ref filtersToApplyCount, ref filtersApplied, ref filtersInFirewall, ref forwardingInterfaceIndex4, ref forwardingInterfaceIndex6, ref BlockEnabled);

            // Int32.MaxValue in the firewall count is taken as no valid reading, and the three
            // counters keep their previous values.
            if ((int)filtersInFirewall != Int32.MaxValue)
            {
                if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
                {
                    _logger.LogError("OPI-1587: ScheduledFilterApplyMonitor setting _filtersToApplyCount from {0} to {1}", _filtersToApplyCount, filtersToApplyCount);
                }
                _filtersToApplyCount = (int)filtersToApplyCount;

                _filtersApplied = (int)filtersApplied;

                _filtersInFirewall = (int)filtersInFirewall;
            }
            int forwardingIndex4 = (int)forwardingInterfaceIndex4;

            int forwardingIndex6 = (int)forwardingInterfaceIndex6;
            _BlockEnabled = ((int)BlockEnabled) == 0 ? false : true;

            _rasDialVPNStatus = IpBlocking.GetUmbrellaRasDialVPNStatus(_context);

            if (Flags.GetFlags(_logger).TurnOnIPLEVerboseOutput)
            {
                _logger.LogInfo("OPI-1587: _rasDialVPNStatus {0}", _rasDialVPNStatus);
            }
            // With status 1 but no adapter matching by description, neither _vpnState nor
            // _rasStatus changes in this pass.
            if (_rasDialVPNStatus == 1)
            {
                int index = GetInterfaceIndex(PhoneBookEntry);
                if (index != -1)
                {
                    
                    _vpnState = IpBlocking.RASCONNSTATE.RASCS_Connected;

                    _rasStatus = ErcStatusData.RASDIalVPNStatus.Connected;
                }
                if (forwardingIndex4 == -1 || forwardingIndex6 == -1)
                {
                    if (index != -1)
                    {
                        uint tunnelInterface = (uint)index;
                        _logger.LogInfo("RasDial VPN found - starting full protection");
                        IpBlocking.Enable(_context, tunnelInterface, tunnelInterface, false);
                        _tunnelProbe.Stop();
                    }
                }
            }
            // Any value other than 1 forces Disconnected on each pass; when both forwarding
            // indexes are set, enforcement goes to all-ones, the probe starts and a dial is queued
            // for ScheduledStartConnect to gate.
            if (_rasDialVPNStatus != 1)
            {
                _rasStatus = ErcStatusData.RASDIalVPNStatus.DisConnected;
                _vpnState = IpBlocking.RASCONNSTATE.RASCS_Disconnected;
                if (forwardingIndex4 != -1 && forwardingIndex6 != -1)
                {
                    _logger.LogInfo("RasDial VPN connection lost - shutting down full protection");

                    IpBlocking.Enable(_context, UInt32.MaxValue , UInt32.MaxValue, false);
                    _tunnelProbe.Start();
                    _workThread.ScheduleTask(() => ScheduledStartConnect(), "start connect");
                }
            }

            // The monitor sleeps on the work thread itself, so every other scheduled task waits up
            // to a second behind each monitor pass.
            Thread.Sleep(1000);
            if (!_stopping) {
                // Two follow-up monitor tasks are queued per pass while not stopping; the second
                // uses the extra scheduling flags.
                _workThread.ScheduleTask(() => ScheduledFilterApplyMonitor(), "monitor filter application");
                _workThread.ScheduleTask(() => ScheduledFilterApplyMonitor(), "monitor filter application", false, true);
            }
        }

        private void ScheduledLogRouteInjected(string route)
        {
            // Routes already known from the last applied lists are not written again; the file is
            // shared with ReadClientRouteInjections under the same lock.
            if (this._injectedRoutes.Contains(route))
            {
                return;
            }
            lock (this._injectedRoutesFilePathLockObj)
            {
                // File.AppendAllText also creates a missing file, so both branches write the same
                // single line.
                if (!File.Exists(this._injectedRoutesFilePath))
                {
                    File.WriteAllText(this._injectedRoutesFilePath, route + "\n");
                }
                else
                {
                    File.AppendAllText(this._injectedRoutesFilePath, route + "\n");
                }
            }
        }

        private void IpBlockingLogTelemetry(string logline)
        {

        }

    }
}
