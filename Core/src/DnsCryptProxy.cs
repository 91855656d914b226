/*
 * Runs and supervises one local DNS proxy child process per address family, and builds the
 * configuration it is launched with. BuildExecutionParameters gathers the launch values, and
 * through GenerateResolvConfContent the per-adapter fallback resolvers. Start turns these into
 * config and resolver files, launches the program and waits for its pid file. ShouldRestart
 * compares a new parameter set's Settings lines with those of the running launch. Each instance
 * serializes its mutating calls on its own lock, while two static collections are shared by all
 * instances and guarded by locking the collection itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Core
{
    /// <summary>
    /// The local DNS proxy of one address family: the program dnscrypt-proxy.exe beside Core.dll,
    /// listening on Localhost port 53. Start writes to the working directory the fallback resolver
    /// files (dnscrypt-proxy-4|6-N.resolv.conf, one per adapter) and the config file
    /// dnscrypt-proxy-4|6.conf ("key=value" lines, see ExecutionParameters.Settings), then runs the
    /// program with the config file's path as its only argument. The program writes its process id
    /// to dnscrypt-proxy-4|6.pid once it listens; that file is how Start knows it is up and how
    /// KillAll finds proxies left by an earlier run.
    /// The cloud resolver candidates are the addresses of resolver_candidates.flag (those of this
    /// family, else all), else the debug or dogfood resolver flag (IPv4), else the built-in address.
    /// </summary>
    public class DnsCryptProxy : IDnsCryptProxy
    {
        public const string ProgramName = "dnscrypt-proxy";
        private const string DefaultResolver4 = "208.67.222.222";
        private const string DefaultResolver6 = "2620:119:53::53";
        private const int StartTimeoutMillis = 10000;
        private const int StopTimeoutMillis = 5000;

        /// <summary>
        /// This holds every working directory any instance was given in this process, so KillAll
        /// can search them for pid files. It only ever grows.
        /// </summary>
        private static readonly HashSet<string> s_workingDirectories = new HashSet<string>();
        /// <summary>
        /// Shared across instances and calls, so a pass whose vetted results are invalid keeps
        /// filtering by the last valid set; it is read and written only under its own lock.
        /// </summary>
        private static readonly Dictionary<AddressFamily, HashSet<IPAddress>> s_answered = new Dictionary<AddressFamily, HashSet<IPAddress>>();

        private readonly ILogging _logger;
        private readonly string _workingDirectory;
        private readonly AddressFamily _addressFamily;
        /// <summary>
        /// This lock serializes Start, Stop, ShouldRestart and ClearLaunch. The property getters
        /// don't take it; they copy a field into a local so each check and use see the same object.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Set only after Start has seen a matching pid file, and null again after Stop.
        /// </summary>
        private Process _process;
        /// <summary>
        /// The parameters and Settings lines of the last successful Start. ClearLaunch nulls both
        /// while the process keeps running, which makes ShouldRestart report a restart and State
        /// report Unknown.
        /// </summary>
        private ExecutionParameters _launched;
        private List<string> _launchedSettings;

        public DnsCryptProxy(ILogging logger, string workingDirectory, AddressFamily af)
        {
            _logger = logger;
            _workingDirectory = workingDirectory;
            _addressFamily = af;
            // The static set is shared by all instances, so it is locked before it is changed.
            lock (s_workingDirectories)
            {
                s_workingDirectories.Add(workingDirectory);
            }
        }

        public ProxyState State
        {
            get
            {
                ExecutionParameters launched = _launched;
                // Unknown whenever the process is gone or the launch was cleared, even though
                // parameters were once recorded.
                return IsRunning && launched != null ? launched.proxyState : ProxyState.Unknown;
            }
        }

        public bool IsRunning
        {
            get
            {
                // The field is read once into a local, so a concurrent Stop setting it to null
                // between the null check and HasExited cannot cause a null dereference.
                Process process = _process;
                return process != null && !process.HasExited;
            }
        }

        public int PID
        {
            get
            {
                Process process = _process;
                // 0 stands for no live process.
                return process != null && !process.HasExited ? process.Id : 0;
            }
        }

        public string Localhost
        {
            get { return _addressFamily == AddressFamily.InterNetworkV6 ? "::1" : "127.0.0.1"; }
        }

        public string AldedexResolver
        {
            get
            {
                ExecutionParameters launched = _launched;
                // Empty rather than null before any successful Start and after ClearLaunch.
                return launched == null ? string.Empty : launched.targetResolver;
            }
        }

        public string[] AldedexResolverPrimaryCandidates
        {
            get
            {
                Flags flags = Flags.GetFlags(_logger);
                List<string> configured = flags.ResolverCandidates;
                if (configured != null && configured.Count > 0)
                {
                    string[] ofFamily = configured.Where(a => IPAddress.Parse(a).AddressFamily == _addressFamily).ToArray();
                    return ofFamily.Length > 0 ? ofFamily : configured.ToArray();
                }
                // The debug flag wins over the dogfood flag. Either one applies only to IPv4, so
                // the IPv6 proxy falls through to its built-in default.
                string forced = flags.UseDebugResolver ?? flags.UseDogfoodResolver;
                if (forced != null && _addressFamily == AddressFamily.InterNetwork)
                {
                    return new[] { forced };
                }
                return new[] { _addressFamily == AddressFamily.InterNetworkV6 ? DefaultResolver6 : DefaultResolver4 };
            }
        }

        public string[] AldedexResolverSecondaryCandidates
        {
            // Always an empty array, never null.
            get { return new string[0]; }
        }

        private string FamilyTag
        {
            get { return _addressFamily == AddressFamily.InterNetworkV6 ? "6" : "4"; }
        }

        private string PidFile
        {
            // The file is named per family, so the IPv4 and IPv6 proxies that share a working
            // directory never overwrite each other's pid file.
            get { return Path.Combine(_workingDirectory, ProgramName + "-" + FamilyTag + ".pid"); }
        }

        public bool ShouldRestart(ExecutionParameters parameters, out string restartMessage)
        {
            lock (_lock)
            {
                // A proxy that died, or whose launch was cleared, always needs a restart, whatever
                // the new parameters are.
                if (!IsRunning || _launchedSettings == null)
                {
                    restartMessage = ProgramName + " is not running";
                    return true;
                }
                List<string> settings = parameters.Settings(_logger);
                // Takes the symmetric difference of the two line sets and reduces it to the keys
                // before '=', so line order and repeats don't matter. Example: running with
                // timeout=2 and allow=a, new parameters with timeout=5 and allow=a give "changed:
                // timeout". Every Settings line contains '=', so IndexOf always finds it.
                var changed = settings.Except(_launchedSettings).Concat(_launchedSettings.Except(settings))
                    .Select(s => s.Substring(0, s.IndexOf('='))).Distinct().ToArray();
                restartMessage = changed.Length == 0 ? string.Empty : "changed: " + string.Join(", ", changed);
                return changed.Length > 0;
            }
        }

        public bool Start(ExecutionParameters parameters)
        {
            lock (_lock)
            {
                // Any previous process is stopped first, so a failed Start leaves no proxy
                // running. The earlier launch's parameters stay recorded, yet State reads Unknown
                // because IsRunning is false.
                Stop();
                // CodeBase: where Core.dll was loaded from, also when it runs from a shadow copy.
                string program = Path.Combine(Path.GetDirectoryName(new Uri(typeof(DnsCryptProxy).Assembly.CodeBase).LocalPath), ProgramName + ".exe");
                if (!File.Exists(program))
                {
                    _logger.LogError("can not start {0}: {1} not found", ProgramName, program);
                    return false;
                }
                try
                {
                    Directory.CreateDirectory(_workingDirectory);
                    // Removes this family's resolver files from an earlier launch, so a shorter
                    // adapter list leaves no stale numbered file behind.
                    DeleteAllResolvConfFiles(_workingDirectory, _addressFamily, _logger);
                    // The settings are computed once, then both written and remembered, so
                    // ShouldRestart compares against exactly what was launched. The file-path
                    // lines added below are not part of that comparison.
                    List<string> settings = parameters.Settings(_logger);
                    var config = new List<string>(settings);
                    for (int i = 0; i < parameters.resolvConfContent.Count; i++)
                    {
                        ResolvConfBits bits = parameters.resolvConfContent[i];
                        // The path is stored back into the caller's parameters object. Files are
                        // numbered by list position: the third entry of the IPv4 proxy goes to
                        // dnscrypt-proxy-4-2.resolv.conf.
                        bits.path = Path.Combine(_workingDirectory, string.Format("{0}-{1}-{2}.resolv.conf", ProgramName, FamilyTag, i));
                        File.WriteAllText(bits.path, NicDetails.ToResolveConf(bits.resolvers, bits.nicName));
                        config.Add("resolv_conf=" + bits.path);
                    }
                    config.Add("pid_file=" + PidFile);
                    config.Add("log_file=" + Path.Combine(_workingDirectory, ProgramName + "-" + FamilyTag + ".log"));
                    string configFile = Path.Combine(_workingDirectory, ProgramName + "-" + FamilyTag + ".conf");
                    File.WriteAllLines(configFile, config);

                    // The config path is quoted so a working directory containing spaces still
                    // arrives as one argument.
                    var startInfo = new ProcessStartInfo(program, "\"" + configFile + "\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = _workingDirectory
                    };
                    Process process = Process.Start(startInfo);
                    // A wall-clock deadline: the loop polls every 100 ms for at most 10 seconds,
                    // and stops early if the process exits.
                    DateTime deadline = DateTime.Now.AddMilliseconds(StartTimeoutMillis);
                    while (!process.HasExited && DateTime.Now < deadline)
                    {
                        // The pid file must name this very process. A leftover file with another
                        // id, or one not yet fully written, keeps the loop waiting.
                        if (File.Exists(PidFile) && File.ReadAllText(PidFile).Trim() == process.Id.ToString())
                        {
                            _process = process;
                            _launched = parameters;
                            _launchedSettings = settings;
                            _logger.LogInfo("{0} started (pid {1}) on [{2}]:53, resolver {3} ({4})", ProgramName, process.Id, Localhost, parameters.targetResolver, parameters.proxyState);
                            return true;
                        }
                        Thread.Sleep(100);
                    }
                    _logger.LogError("{0} did not come up (pid {1}, {2})", ProgramName, process.Id, process.HasExited ? "exited with " + process.ExitCode : "not listening");
                    // On timeout or early exit the process is killed and its pid file removed.
                    // Start then returns false without recording the launch.
                    Kill(_logger, process);
                    TryDelete(PidFile);
                }
                catch (Exception e)
                {
                    // Any failure writing the files or starting the process is logged and reported
                    // as false rather than thrown.
                    _logger.LogError("failed to start {0}: {1}", ProgramName, e);
                }
                return false;
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_process != null)
                {
                    Kill(_logger, _process);
                    _process = null;
                }
                // The pid file is deleted even when no process was tracked.
                TryDelete(PidFile);
            }
        }

        public void ClearLaunch()
        {
            lock (_lock)
            {
                // Forgets the launch without stopping the process, so State turns Unknown and the
                // next ShouldRestart asks for a restart.
                _launched = null;
                _launchedSettings = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Stops every proxy left running: those named ProgramName, and those whose pid files lie in
        /// the flag folder or in a working directory a proxy of this process was given. A pid file
        /// older than the process of that id belongs to an earlier process and is only deleted.
        /// </summary>
        public static void KillAll(ILogging logger = null)
        {
            // First pass: every process with the program's name is stopped, whether or not this
            // process started it.
            foreach (Process process in Process.GetProcessesByName(ProgramName))
            {
                Kill(logger, process);
            }
            var folders = new HashSet<string> { Flags.FlagFolder };
            lock (s_workingDirectories)
            {
                folders.UnionWith(s_workingDirectories);
            }
            foreach (string folder in folders.Where(Directory.Exists))
            {
                foreach (string pidFile in Directory.GetFiles(folder, ProgramName + "-*.pid"))
                {
                    try
                    {
                        int pid;
                        if (int.TryParse(File.ReadAllText(pidFile).Trim(), out pid))
                        {
                            // Throws ArgumentException when no process has that id any more; that
                            // case is caught below and the file is still deleted.
                            Process process = Process.GetProcessById(pid);
                            if (process.StartTime <= File.GetLastWriteTime(pidFile))
                            {
                                Kill(logger, process);
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        // no process of that id any more
                    }
                    catch (InvalidOperationException)
                    {
                        // it exited meanwhile
                    }
                    // Reached after either catch as well, so a stale pid file is removed once its
                    // process is gone.
                    TryDelete(pidFile);
                }
            }
        }

        /// <summary>
        /// Deletes the proxy's resolver files of the family (Unspecified: of both) in the folder.
        /// </summary>
        public static void DeleteAllResolvConfFiles(string workingDirectory, AddressFamily af, ILogging logger)
        {
            if (!Directory.Exists(workingDirectory))
            {
                return;
            }
            // Any family other than IPv4 or IPv6 uses the wildcard pattern
            // dnscrypt-proxy-*-*.resolv.conf, which matches the files of both families.
            string tag = af == AddressFamily.InterNetwork ? "4" : af == AddressFamily.InterNetworkV6 ? "6" : "*";
            foreach (string file in Directory.GetFiles(workingDirectory, ProgramName + "-" + tag + "-*.resolv.conf"))
            {
                // Only files that were actually deleted are logged; failures are skipped silently.
                if (TryDelete(file) && logger != null)
                {
                    logger.LogVerbose("deleted {0}", file);
                }
            }
        }

        /// <summary>
        /// Collects a launch's values into an ExecutionParameters. Null strings and lists become
        /// empty ones, and the allowlists are copied, so later changes by the caller don't reach
        /// the launch. From proxy only the listen address is taken. nicManager must not be null. A
        /// null dnsTimeoutManager leaves the timeout at 0, which Settings turns into 2 seconds.
        /// </summary>
        public static ExecutionParameters BuildExecutionParameters(ILogging logger, INicManager nicManager, IDnsTimeoutManager dnsTimeoutManager, AddressFamily af,
            string targetResolver, string deviceId, string organizationId, string userADGuid, string userUPN, string userSAMName, string lanIp,
            ProxyState proxyState, List<string> allowlistLines, bool noAutoSuffix, bool noNXDOMAIN, bool useLegacyBindingOrder,
            List<string> requiredResolvers, List<string> excludedResolvers, List<string> additionalAllowlistEntries, IDnsCryptProxy proxy,
            bool quickProtection, bool useVettedResolvers, bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets)
        {
            Flags flags = Flags.GetFlags(logger);
            HashSet<string> backupResolvers;
            List<INetworkInterface> backupResolverInterfaces;
            // verboseLogging is on with the deep-logging flag, or with an overridden log level
            // comparing at or above LogType.DEBUG.
            var parameters = new ExecutionParameters
            {
                localhost = proxy.Localhost,
                targetResolver = targetResolver ?? string.Empty,
                proxyState = proxyState,
                deviceId = deviceId ?? string.Empty,
                organizationId = organizationId ?? string.Empty,
                userADGuid = userADGuid ?? string.Empty,
                userUPN = userUPN ?? string.Empty,
                userSAMName = userSAMName ?? string.Empty,
                lanIp = lanIp ?? string.Empty,
                noAutoSuffix = noAutoSuffix,
                noNXDOMAIN = noNXDOMAIN,
                useLegacyBindingOrder = useLegacyBindingOrder,
                dnsTimeoutSeconds = dnsTimeoutManager == null ? 0 : dnsTimeoutManager.SpecifiedDnsTimeout,
                verboseLogging = flags.DCP_DeepLoggingOverride || (flags.DCP_LogLevelIsOverridden && flags.DCP_LogLevelOverride >= LogType.DEBUG),
                allowlistLines = new List<string>(allowlistLines ?? new List<string>()),
                additionalAllowlistEntries = new List<string>(additionalAllowlistEntries ?? new List<string>()),
                resolvConfContent = GenerateResolvConfContent(logger, nicManager, af, requiredResolvers, excludedResolvers, out backupResolvers, out backupResolverInterfaces,
                    quickProtection, useVettedResolvers, vettedResolversValid, vettedResolvers, vettedResponsePackets)
            };
            // Suffixes are fetched only for the adapters that contributed fallback resolvers. With
            // noAutoSuffix the list stays empty, and BuildProxyAllowlist would ignore it anyway.
            if (!noAutoSuffix)
            {
                parameters.dnsSuffixes = nicManager.GetUnifiedDnsSuffixList(backupResolverInterfaces, af) ?? new List<string>();
            }
            return parameters;
        }

        /// <summary>
        /// The fallback resolvers, one entry per active adapter of the family: the adapter's
        /// resolvers from its stored defaults (only those that answered in the family's last probe whose
        /// vetted results were valid, so the list stays the same through passes without valid results),
        /// without excluded and loopback proxy addresses; the required (VPN) resolvers come
        /// first as an entry of their own.
        /// </summary>
        public static List<ResolvConfBits> GenerateResolvConfContent(ILogging logger, INicManager nicManager, AddressFamily af,
            List<string> requiredResolvers, List<string> excludedResolvers, out HashSet<string> backupResolvers,
            out List<INetworkInterface> backupResolverInterfaces, bool quickProtection, bool useVettedResolvers,
            bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets)
        {
            var content = new List<ResolvConfBits>();
            backupResolvers = new HashSet<string>();
            backupResolverInterfaces = new List<INetworkInterface>();
            // Stays null, meaning no filtering by probe results, when vetting is off or this
            // family has never had a valid probe.
            HashSet<IPAddress> answered = null;
            if (useVettedResolvers)
            {
                lock (s_answered)
                {
                    if (vettedResolversValid && vettedResolvers != null && vettedResponsePackets != null)
                    {
                        // vettedResolvers and vettedResponsePackets are parallel; a resolver
                        // counts as answering when the packet at its index is non-null. Example:
                        // resolvers [A, B, C] with packets [p, null] keep only A, because C has no
                        // packet at all.
                        s_answered[af] = new HashSet<IPAddress>(vettedResolvers.Where((r, i) => i < vettedResponsePackets.Length && vettedResponsePackets[i] != null));
                    }
                    s_answered.TryGetValue(af, out answered);
                }
            }
            var excluded = new HashSet<string>(excludedResolvers ?? new List<string>()) { "127.0.0.1", "::1" };
            // A resolver is usable when it parses as an address of this family and is not
            // excluded. Malformed entries are dropped, not thrown on.
            Func<string, bool> usable = r =>
            {
                IPAddress address;
                return IPAddress.TryParse(r, out address) && address.AddressFamily == af && !excluded.Contains(r);
            };

            // Required resolvers are deduplicated; the adapter lists below are not.
            string[] required = (requiredResolvers ?? new List<string>()).Where(usable).Distinct().ToArray();
            if (required.Length > 0)
            {
                content.Add(new ResolvConfBits { nicId = "required", nicName = "required resolvers", resolvers = required });
            }
            List<string> ignoredNicIds;
            INetworkInterface[] ignoredNics;
            // Fetched once so each active adapter can be matched to its interface object by Id. A
            // null result counts as no interfaces.
            INetworkInterface[] nics = nicManager.GetAllNics(out ignoredNics) ?? new INetworkInterface[0];
            foreach (string nicId in nicManager.GetActiveNicIds(af, out ignoredNicIds))
            {
                NicDetails details = nicManager.GetNicDefaults(af, nicId);
                if (details == null)
                {
                    // An adapter without stored defaults, or left with no usable resolver, gets no
                    // entry, so later entries move up and take lower file numbers.
                    continue;
                }
                string[] resolvers = details.GetBackupResolverDnsList()
                    .Where(r => usable(r) && (answered == null || answered.Contains(IPAddress.Parse(r)))).ToArray();
                if (resolvers.Length == 0)
                {
                    continue;
                }
                content.Add(new ResolvConfBits { nicId = nicId, nicName = details.name, resolvers = resolvers });
                backupResolvers.UnionWith(resolvers);
                backupResolverInterfaces.AddRange(nics.Where(n => n.Id == nicId));
            }
            // The out set also contains the required resolvers, added after the loop. Start writes
            // only the returned content.
            backupResolvers.UnionWith(required);
            logger.LogVerbose("{0} fallback resolvers for {1}: [{2}]", ProgramName, af, string.Join(", ", backupResolvers));
            return content;
        }

        private static void Kill(ILogging logger, Process process)
        {
            try
            {
                // Exceptions such as access denied, or the process exiting in between, are logged
                // as warnings and never thrown, so Stop and KillAll carry on.
                if (!process.HasExited)
                {
                    process.Kill();
                    // Waits up to 5 seconds; the stop message is logged even if the process has
                    // not exited by then.
                    process.WaitForExit(StopTimeoutMillis);
                    if (logger != null)
                    {
                        logger.LogInfo("stopped {0} (pid {1})", ProgramName, process.Id);
                    }
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.LogWarn("could not stop {0} (pid {1}): {2}", ProgramName, process.Id, e.Message);
                }
            }
        }

        /// <summary>
        /// Returns true only when the file existed and was deleted. I/O and permission errors are
        /// swallowed and give false.
        /// </summary>
        private static bool TryDelete(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                    return true;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return false;
        }

        /// <summary>
        /// One launch's configuration. Settings gives it as the "key=value" lines of the config file;
        /// ShouldRestart compares those lines.
        /// </summary>
        public class ExecutionParameters
        {
            /// <summary>
            /// Defaults to the IPv4 loopback; BuildExecutionParameters overwrites it with the
            /// proxy's own address.
            /// </summary>
            public string localhost = "127.0.0.1";
            public string targetResolver = string.Empty;
            /// <summary>
            /// Chooses resolver_port in Settings: 443 for Encrypted, 53 for every other state.
            /// </summary>
            public ProxyState proxyState;
            public string deviceId = string.Empty;
            public string organizationId = string.Empty;
            public string userADGuid = string.Empty;
            public string userUPN = string.Empty;
            public string userSAMName = string.Empty;
            public string lanIp = string.Empty;
            public bool noAutoSuffix;
            public bool noNXDOMAIN;
            public bool useLegacyBindingOrder;
            public int dnsTimeoutSeconds;
            public bool verboseLogging;
            public List<string> allowlistLines = new List<string>();
            public List<string> additionalAllowlistEntries = new List<string>();
            /// <summary>
            /// Filled only by BuildExecutionParameters, and only when noAutoSuffix is false.
            /// </summary>
            public List<string> dnsSuffixes = new List<string>();
            /// <summary>
            /// Order matters: Start numbers the files by position, and Settings emits the fallback
            /// lines in this order.
            /// </summary>
            public List<ResolvConfBits> resolvConfContent = new List<ResolvConfBits>();

            /// <summary>
            /// The names the proxy sends to the fallback resolvers (and the host leaves alone): the
            /// policy allowlist, the VPN's entries and, unless noAutoSuffix, the adapters' DNS
            /// suffixes; trimmed, lower case, without trailing dots, blanks, comments and repeats.
            /// </summary>
            public List<string> BuildProxyAllowlist(ILogging logger)
            {
                var names = new List<string>();
                foreach (string line in allowlistLines.Concat(additionalAllowlistEntries).Concat(noAutoSuffix ? new List<string>() : dnsSuffixes))
                {
                    // Example: "  Corp.Example.COM. " becomes "corp.example.com", and "# note" is
                    // dropped. A null line counts as blank. Only lines starting with '#' after
                    // trimming are treated as comments.
                    string name = (line ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
                    // names.Contains is a linear scan, and the first occurrence keeps its
                    // position.
                    if (name.Length > 0 && !name.StartsWith("#") && !names.Contains(name))
                    {
                        names.Add(name);
                    }
                }
                logger.LogVerbose("{0} allowlist: [{1}]", ProgramName, string.Join(", ", names));
                return names;
            }

            /// <summary>
            /// The launch as config lines. The proxy uses listen, port, resolver,
            /// resolver_port, device_id, timeout, verbose and allow; the others describe the launch.
            /// </summary>
            public List<string> Settings(ILogging logger)
            {
                // The fixed lines come first, each key once. The allow and fallback lines after
                // them may repeat keys, and ShouldRestart compares all lines as a set. A timeout
                // of 0 or less is written as 2.
                var lines = new List<string>
                {
                    "listen=" + localhost,
                    "port=53",
                    "resolver=" + targetResolver,
                    "resolver_port=" + (proxyState == ProxyState.Encrypted ? 443 : 53),
                    "mode=" + proxyState,
                    "device_id=" + deviceId,
                    "org_id=" + organizationId,
                    "user_guid=" + userADGuid,
                    "user_upn=" + userUPN,
                    "user_sam=" + userSAMName,
                    "lan_ip=" + lanIp,
                    "no_nxdomain=" + (noNXDOMAIN ? 1 : 0),
                    "legacy_binding_order=" + (useLegacyBindingOrder ? 1 : 0),
                    "timeout=" + (dnsTimeoutSeconds > 0 ? dnsTimeoutSeconds : 2),
                    "verbose=" + (verboseLogging ? 1 : 0)
                };
                lines.AddRange(BuildProxyAllowlist(logger).Select(name => "allow=" + name));
                lines.AddRange(resolvConfContent.Select(bits => "fallback=" + bits.nicId + " " + string.Join(",", bits.resolvers)));
                return lines;
            }
        }

        /// <summary>
        /// One fallback resolver file: the resolvers of one adapter (or the required ones).
        /// </summary>
        public class ResolvConfBits
        {
            /// <summary>
            /// "required" for the required-resolver entry; otherwise the adapter id that is matched
            /// against interface Ids.
            /// </summary>
            public string nicId = string.Empty;
            public string nicName = string.Empty;
            /// <summary>
            /// Never empty in the entries that GenerateResolvConfContent produces.
            /// </summary>
            public string[] resolvers = new string[0];

            /// <summary>
            /// Where Start wrote the file.
            /// </summary>
            public string path;
        }
    }
}
