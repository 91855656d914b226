/*
 * Keeps the default DNS settings of each network adapter, keyed by NIC id, for IPv4 and IPv6, in
 * two cache pairs: a standard pair restored from disk and written back, and a pulse pair kept only
 * in memory while the watcher reports pulse on for that family. The constructor restores the
 * standard caches from PersistedNicDefaults.json and its .mirror copy, preferring the newer
 * readable file, then subscribes to adapter-change events and runs a first UpdateNicCache.
 * UpdateNicCache merges live adapter details into the active cache, replacing or clearing DNS
 * values that point at localhost, queues a snapshot while pulse is off and calls
 * WritePendingChanges, which writes the mirror and then the main file. Cache and transient-set
 * access happens under NicWatcher.NicStateSyncObject, and the write queue has its own lock;
 * wherever both are held, the state lock is the outer one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;

using System.ServiceModel;
using System.ServiceModel.Syndication;

namespace Core
{
    /// <summary>
    /// Stores/caches NicDetails for all the equipment on the computer.
    /// 
    /// This implementation is thread-safe.  The lock can be found
    /// for other code using:
    ///
    ///     NicWatcher.NicStateSyncObject
    /// </summary>
    public class NicDefaultsStore : IDisposable
    {
        /// <summary>
        /// Monitors Windows network state (and others) so that we can behave correctly
        /// based on nic configuration
        /// </summary>
        readonly private INicWatcher _nicWatcher;
        /// <summary>
        /// Logger used by every instance method; the static loaders pass null to
        /// ReadNicDetailsFromDisk instead, which is why that method checks its logger for null.
        /// </summary>
        readonly private ILogging _logger;
        /// <summary>
        /// Standard IPv4 cache keyed by NIC id, restored from disk and refreshed by UpdateNicCache
        /// while IPv4 pulse is off; it is null when the store was built without IPv4 support.
        /// </summary>
        readonly private Dictionary<string, NicDetails> _cached4;
        /// <summary>
        /// Standard IPv6 cache with the same key scheme and lifecycle as _cached4; it is null when
        /// the store was built without IPv6 support.
        /// </summary>
        readonly private Dictionary<string, NicDetails> _cached6;

        /// <summary>
        /// Pulse caches, used instead of the standard ones while pulse is on for that family; they
        /// are never read from or written to disk, and are seeded from the standard cache when
        /// pulse turns on.
        /// </summary>
        readonly private Dictionary<string, NicDetails> _pulseCached4;
        readonly private Dictionary<string, NicDetails> _pulseCached6;


        /// <summary>
        /// DNS addresses recorded by UpdateNicCache when an adapter lists them alongside localhost
        /// while redirection is not active; they are also restored from disk. These fields are not
        /// readonly because the constructor may swap in the sets read from the mirror file.
        /// </summary>
        private HashSet<string> _transientDnsAddresses4 = new HashSet<string>();
        private HashSet<string> _transientDnsAddresses6 = new HashSet<string>();

        /// <summary>
        /// Pulse counterparts of the transient sets, filled only by UpdateNicCache while pulse is
        /// on for the family and never restored from disk.
        /// </summary>
        private HashSet<string> _pulseTransientDnsAddresses4 = new HashSet<string>();
        private HashSet<string> _pulseTransientDnsAddresses6 = new HashSet<string>();

        /// <summary>
        /// Full path of the main JSON file; the mirror copy is this path with ".mirror" appended,
        /// built the same way in the constructor, DestroyOldPersistentFile and WritePendingChanges.
        /// </summary>
        readonly string _persistedNicFilePath;
        /// <summary>
        /// Snapshots waiting to be written; access is guarded by locking the queue itself, and each
        /// WritePendingChanges call takes at most one snapshot from its head.
        /// </summary>
        readonly Queue<PersistedNicDefaults> _pendingWritesToDisk = new Queue<PersistedNicDefaults>();
        /// <summary>
        /// Network abstraction passed to NicUtils.BuildActiveNicDetails and used to read gateways
        /// and set DNS when pre-pulse settings are put back.
        /// </summary>
        readonly private INetworkAbstraction _net;

        /// <summary>
        /// Pulse state recorded at the end of the last completed UpdateNicCache, compared with the
        /// watcher's current flags to spot the off-to-on change that seeds the pulse caches.
        /// </summary>
        private bool _pulseIsActive4 = false;
        private bool _pulseIsActive6 = false;


        /// <summary>
        /// Signature for handlers of NicDefaultsChangedEvent, which takes no arguments; handlers
        /// re-read the store to see what changed.
        /// </summary>
        public delegate void NicDefaultsChangedEventDelegate();
        /// <summary>
        /// Raised by UpdateNicCache only after it changed a cache or transient set, outside the
        /// state lock, one handler at a time.
        /// </summary>
        public event NicDefaultsChangedEventDelegate NicDefaultsChangedEvent;

        /// <summary>
        /// Builds the caches for the supported families, restores them from the main file or its
        /// mirror, and, when a watcher is given, subscribes to its adapter changes and fills the
        /// caches from the live adapters.
        /// </summary>
        public NicDefaultsStore(ILogging logger, String workingDirectory, INetworkAbstraction net, INicWatcher nicWatcher, bool supportIPv4, bool supportIPv6)
        {
            _logger = logger;
            _nicWatcher = nicWatcher;
            _net = net;

            _pulseIsActive4 = false;
            _pulseIsActive6 = false;

            // A null cache marks an unsupported family; restore and update steps skip it, and the
            // getters then return empty results for that family.
            _cached4 = supportIPv4 ? new Dictionary<string, NicDetails>() : null;
            _cached6 = supportIPv6 ? new Dictionary<string, NicDetails>() : null;

            _pulseCached4 = supportIPv4 ? new Dictionary<string, NicDetails>() : null;
            _pulseCached6 = supportIPv6 ? new Dictionary<string, NicDetails>() : null;


            // Only the directory is configurable; the file name is fixed, and
            // LoadDefaultsV4/LoadDefaultsV6 build the same path from their directory argument.
            _persistedNicFilePath = Path.Combine(workingDirectory, "PersistedNicDefaults.json");

            // The state lock is taken before the queue lock, the same order UpdateNicCache and
            // UpdateNicDefaultsOnDisk use when they hold both; the first UpdateNicCache below
            // takes both again on this thread, which the reentrant monitor permits.
            lock (NicWatcher.NicStateSyncObject)
            {

                 var restoredDetails4 = new Dictionary<string, NicDetails>();
                 var restoredDetails6 = new Dictionary<string, NicDetails>();

                 lock (_pendingWritesToDisk)
                 {

                    // MinValue makes a file that could not be stamped compare as older than any
                    // real write time.
                    System.DateTime tstampMain = new System.DateTime(System.DateTime.MinValue.Ticks);
                    string rawContentsMain = string.Empty;
                    // The main file is read straight into the instance transient sets, so a read
                    // that fails partway can leave entries there; the branches below replace or
                    // clear them whenever the main read reports failure.
                    bool okMain = ReadNicDetailsFromDisk(_persistedNicFilePath, ref this._transientDnsAddresses4, ref this._transientDnsAddresses6, ref restoredDetails4, ref restoredDetails6, logger, ref tstampMain, ref rawContentsMain);

                     // Same mirror path that WritePendingChanges writes, built here from the
                     // directory rather than by appending to _persistedNicFilePath.
                     string persistedNicFilePathMirror = Path.Combine(workingDirectory, "PersistedNicDefaults.json.mirror");

                     HashSet<string> transientDnsAddresses4Mirror = new HashSet<string>();
                     HashSet<string> transientDnsAddresses6Mirror = new HashSet<string>();
                     var restoredDetails4Mirror = new Dictionary<string, NicDetails>();
                     var restoredDetails6Mirror = new Dictionary<string, NicDetails>();
                     System.DateTime tstampMirror = new System.DateTime(System.DateTime.MinValue.Ticks);
                     string rawContentsMirror = string.Empty;
                     // The mirror goes into separate locals so both results and both raw texts can
                     // be compared before either is kept.
                     bool okMirror = ReadNicDetailsFromDisk(persistedNicFilePathMirror, ref transientDnsAddresses4Mirror, ref transientDnsAddresses6Mirror, ref restoredDetails4Mirror, ref restoredDetails6Mirror, logger, ref tstampMirror, ref rawContentsMirror);



                    // A choice is needed only when both files parsed and their texts differ;
                    // identical texts leave the main file's values in place with nothing logged.
                    if (okMain && okMirror && rawContentsMain != rawContentsMirror)
                    {
                        logger.LogWarn("Contents of {0} and {1} do not match", _persistedNicFilePath, persistedNicFilePathMirror);
                        // A tie keeps the main file; for example, both files stamped at the same
                        // millisecond keep the main values, while a mirror stamped one second
                        // later wins.
                        if (tstampMain > tstampMirror || tstampMain == tstampMirror)
                        {
                            if(tstampMain > tstampMirror)
                                logger.LogDebug("Timestamp on {0} is newer than {1} - using {2} ({3} vs {4})", _persistedNicFilePath, persistedNicFilePathMirror, _persistedNicFilePath, tstampMain.ToString("MM/dd/yyyy hh:mm:ss.fff tt"), tstampMirror.ToString("MM/dd/yyyy hh:mm:ss.fff tt"));
                            else
                                logger.LogDebug("Timestamp on {0} same as {1} - using {2} ({3} vs {4})", _persistedNicFilePath, persistedNicFilePathMirror, _persistedNicFilePath, tstampMain.ToString("MM/dd/yyyy hh:mm:ss.fff tt"), tstampMirror.ToString("MM/dd/yyyy hh:mm:ss.fff tt"));
                        }
                        else
                        {
                            // Mirror newer: its sets and details replace the main file's
                            // wholesale, with no merging of the two.
                            logger.LogDebug("Timestamp on {0} is newer than {1} - using {2} ({3} vs {4})", persistedNicFilePathMirror, _persistedNicFilePath, persistedNicFilePathMirror, tstampMirror.ToString("MM/dd/yyyy hh:mm:ss.fff tt"), tstampMain.ToString("MM/dd/yyyy hh:mm:ss.fff tt"));

                            this._transientDnsAddresses4   = transientDnsAddresses4Mirror;
                            this._transientDnsAddresses6   = transientDnsAddresses6Mirror;
                            restoredDetails4               = restoredDetails4Mirror;
                            restoredDetails6               = restoredDetails6Mirror;
                        }
                    }

                    // Main file read, mirror not: the main values are kept and only the mirror
                    // failure is logged.
                    if (okMain && !okMirror)
                    {
                        logger.LogDebug("We were unable to read contents from {0}", persistedNicFilePathMirror);
                    }

                    // Main read failed while the mirror read succeeded: the mirror values replace
                    // whatever the failed main read left behind.
                    if (!okMain && okMirror)
                    {
                        logger.LogDebug("We were unable to read contents from {0} - using values from {1}", _persistedNicFilePath, persistedNicFilePathMirror);

                        this._transientDnsAddresses4 = transientDnsAddresses4Mirror;
                        this._transientDnsAddresses6 = transientDnsAddresses6Mirror;
                        restoredDetails4 = restoredDetails4Mirror;
                        restoredDetails6 = restoredDetails6Mirror;
                    }

                    // Neither file was read, so the caches start empty and UpdateNicCache fills
                    // them from the live adapters; what the main file gave before failing is dropped.
                    if (!okMain && !okMirror)
                    {
                        logger.LogDebug("We were unable to read contents from {0} or {1} - not restoring NicDefaults from disk", _persistedNicFilePath, persistedNicFilePathMirror);
                        this._transientDnsAddresses4.Clear();
                        this._transientDnsAddresses6.Clear();
                        restoredDetails4.Clear();
                        restoredDetails6.Clear();
                    }

                    // Restored entries are copied only into caches for supported families; Add
                    // cannot meet a duplicate here because the keys come from a dictionary and the
                    // cache was just created empty.
                    if (_cached4 != null)
                    {
                        foreach (var restorableNicDetail in restoredDetails4)
                        {
                            _cached4.Add(restorableNicDetail.Key, restorableNicDetail.Value);
                        }
                    }

                    if (_cached6 != null)
                    {
                        foreach (var restorableNicDetail in restoredDetails6)
                        {
                            _cached6.Add(restorableNicDetail.Key, restorableNicDetail.Value);
                        }
                    }

                    // Logs the restored state in the same JSON shape as the file, before any live
                    // adapter data is merged in.
                    LogNicDetails("initial persisted nic details", restoredDetails4, restoredDetails6, _transientDnsAddresses4, _transientDnsAddresses6);

                    // Without a watcher there is no subscription and no first refresh, so the
                    // caches hold only what came from disk.
                    if (_nicWatcher != null)
                    {
                        // Subscribing before the first refresh means an adapter change during
                        // construction is not missed; its callback waits on the state lock held
                        // here.
                        _nicWatcher.AdapterChangeEvent += AdapterChange_Callback;

                        //Have to get an immediate update the first time, otherwise you end up with clients getting empty data
                        UpdateNicCache();
                    }
                 }

            }

        }

        /// <summary>
        /// Deletes the main file and then the mirror, each in its own try block, so a failure on
        /// the first does not stop the second; failures are logged at info level and not thrown.
        /// </summary>
        public void DestroyOldPersistentFile(ILogging logger)
        {
            try
            {
                DateTime tstampNormal = System.IO.File.GetLastWriteTime(_persistedNicFilePath);
                System.IO.File.Delete(  _persistedNicFilePath);
                _logger.LogDebug("DestroyOldPresistantFile deleted {0} with timestamp of {1}", _persistedNicFilePath, tstampNormal.ToString("MM/dd/yyyy hh:mm:ss.fff tt"));
            }
            catch(Exception ex)
            {
                _logger.LogInfo("Exception occurred while deleting presistant nic file: {0}", ex);
            }
            // Mirror path built by appending the suffix, matching the name the constructor reads
            // and WritePendingChanges writes.
            string persistedNicFilePathMirror = _persistedNicFilePath + ".mirror";
            try
            {
                DateTime tstampMirror = System.IO.File.GetLastWriteTime(persistedNicFilePathMirror);
                System.IO.File.Delete(persistedNicFilePathMirror);
                _logger.LogDebug("DestroyOldPresistantFile deleted {0} with timestamp of {1}", persistedNicFilePathMirror, tstampMirror.ToString("MM/dd/yyyy hh:mm:ss.fff tt"));
            }
            catch (Exception ex)
            {
                _logger.LogInfo("Exception occurred while deleting presistant nic mirror file: {0}", ex);
            }

        }

        /// <summary>
        /// Detaches from the watcher so adapter changes no longer call UpdateNicCache on this
        /// store; the JSON files are left in place.
        /// </summary>
        public void Dispose()
        {
            _nicWatcher.AdapterChangeEvent -= AdapterChange_Callback;
        }

        /// <summary>
        /// Logs a debug JSON dump in the persisted file layout; the detail dictionaries may be
        /// null, but both transient sets must be non-null, and serialization errors are logged
        /// rather than thrown.
        /// </summary>
        protected void LogNicDetails(string msg, Dictionary<string, NicDetails> details4, Dictionary<string, NicDetails> details6, HashSet<string> transientDnsAddresses4, HashSet<string> transientDnsAddresses6)
        {
            // Both families go into one details array; each entry's addressFamily lets
            // ReadNicDetailsFromDisk sort them apart again on load.
            var all = new List<NicDetails>();

            if (details4 != null)
            {
                all.AddRange(details4.Values);
            }
            
            if (details6 != null)
            {
                all.AddRange(details6.Values);
            }

            var persistThese = new PersistedNicDefaults()
                               {
                                   transientDnsAddresses4 = transientDnsAddresses4.ToArray(),
                                   transientDnsAddresses6 = transientDnsAddresses6.ToArray(),
                                   details = all.ToArray()
                               };

            try
            {
                string json = JSONHandler.Serialize(persistThese);
                _logger.LogDebug("{0}: {1}", msg, json);
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception occurred while serializing nic defaults: {0}", ex);
            }
        }

        /// <summary>
        /// Dispatches by address family; any family other than InterNetwork or InterNetworkV6 gets
        /// a fresh empty dictionary and set rather than an error.
        /// </summary>
        public Dictionary<string, NicDetails> GetNicDefaults(AddressFamily af, out HashSet<string> transientDnsAddresses)
        {
            if (af == AddressFamily.InterNetwork)
            {
                return GetNicDefaultsV4(out transientDnsAddresses);
            }
            if (af == AddressFamily.InterNetworkV6)
            {
                return GetNicDefaultsV6(out transientDnsAddresses);
            }

            transientDnsAddresses = new HashSet<string>();
            return new Dictionary<string, NicDetails>();
        }

        /// <summary>
        /// Returns the pulse or standard IPv4 cache as a new dictionary with a new NicDetails built
        /// from each entry, plus a new transient set, so adding or removing entries in the result
        /// leaves the store unchanged.
        /// </summary>
        public Dictionary<string, NicDetails> GetNicDefaultsV4(out HashSet<string> transientDnsAddresses4)
        {
            Dictionary<string, NicDetails> result = new Dictionary<string, NicDetails>();

            lock (NicWatcher.NicStateSyncObject)
            {
                // The choice follows the watcher's live pulse state, not _pulseIsActive4, which
                // only changes when UpdateNicCache completes.
                if (_nicWatcher.PulseIsActive(AddressFamily.InterNetwork))
                {
                    if (_pulseCached4 != null)
                    {
                        foreach (KeyValuePair<string, NicDetails> e in _pulseCached4)
                        {
                            result.Add(e.Key, new NicDetails(e.Value));
                        }
                    }

                    transientDnsAddresses4 = new HashSet<string>(_pulseTransientDnsAddresses4);
                    return result;
                }
                else
                {
                    if (_cached4 != null)
                    {
                        foreach (KeyValuePair<string, NicDetails> e in _cached4)
                        {
                            // In the standard branch the cached entry's _logger is set to this
                            // store's logger before the returned copy is built from it; the pulse
                            // branch does not do this.
                            e.Value._logger = _logger;
                            result.Add(e.Key, new NicDetails(e.Value));
                        }
                    }

                    // Empty set when IPv4 is unsupported, because the transient sets exist even
                    // when the caches are null.
                    transientDnsAddresses4 = new HashSet<string>(_transientDnsAddresses4);
                }
            }

            return result;
        }

        /// <summary>
        /// IPv6 twin of GetNicDefaultsV4: pulse cache and pulse transient set while the watcher
        /// reports IPv6 pulse, otherwise the standard ones.
        /// </summary>
        public Dictionary<string, NicDetails> GetNicDefaultsV6(out HashSet<string> transientDnsAddresses)
        {
            Dictionary<string, NicDetails> result = new Dictionary<string, NicDetails>();
            lock (NicWatcher.NicStateSyncObject)
            {
                if (_nicWatcher.PulseIsActive(AddressFamily.InterNetworkV6))
                {
                    if (_pulseCached6 != null)
                    {
                        foreach (KeyValuePair<string, NicDetails> e in _pulseCached6)
                        {
                            result.Add(e.Key, new NicDetails(e.Value));
                        }
                    }

                    transientDnsAddresses = new HashSet<string>(_pulseTransientDnsAddresses6);
                    return result;
                }
                else
                {
                    if (_cached6 != null)
                    {
                        foreach (KeyValuePair<string, NicDetails> e in _cached6)
                        {
                            e.Value._logger = _logger;
                            result.Add(e.Key, new NicDetails(e.Value));
                        }
                    }

                    transientDnsAddresses = new HashSet<string>(_transientDnsAddresses6);
                }
            }

            return result;
        }


        /// <summary>
        /// Reads the standard IPv4 cache whatever the pulse state, so callers can see the defaults
        /// kept from before pulse turned on; entries are rebuilt as new NicDetails without touching
        /// their _logger.
        /// </summary>
        public Dictionary<string, NicDetails> GetRealNicDefaultsV4(out HashSet<string> transientDnsAddresses4)
        {
            Dictionary<string, NicDetails> result = new Dictionary<string, NicDetails>();

            lock (NicWatcher.NicStateSyncObject)
            {
                if (_cached4 != null)
                {
                    foreach (KeyValuePair<string, NicDetails> e in _cached4)
                    {
                        result.Add(e.Key, new NicDetails(e.Value));
                    }
                }

                transientDnsAddresses4 = new HashSet<string>(_transientDnsAddresses4);
            }

            return result;
        }

        /// <summary>
        /// Standard IPv6 cache and transient set regardless of pulse state, with each entry rebuilt
        /// as a new NicDetails.
        /// </summary>
        public Dictionary<string, NicDetails> GetRealNicDefaultsV6(out HashSet<string> transientDnsAddresses)
        {
            Dictionary<string, NicDetails> result = new Dictionary<string, NicDetails>();
            lock (NicWatcher.NicStateSyncObject)
            {
                if (_cached6 != null)
                {
                    foreach (KeyValuePair<string, NicDetails> e in _cached6)
                    {
                        result.Add(e.Key, new NicDetails(e.Value));
                    }
                }

                transientDnsAddresses = new HashSet<string>(_transientDnsAddresses6);
            }

            return result;
        }




        /// <summary>
        /// Returns the cached NicDetails instance itself, not a new one, so changes made by the
        /// caller show up in the cache; the result is null when the family is unsupported or the id
        /// is absent from the cache for the current mode, with no fallback from pulse to standard.
        /// </summary>
        public NicDetails GetNicDefaultsV4(string nicId)
        {
            lock (NicWatcher.NicStateSyncObject)
            {
                if (_nicWatcher.PulseIsActive(AddressFamily.InterNetwork))
                {
                    if (_pulseCached4 != null && _pulseCached4.ContainsKey(nicId))
                    {
                        return _pulseCached4[nicId];
                    }
                }
                else
                {
                    if (_cached4 != null && _cached4.ContainsKey(nicId))
                    {
                        return _cached4[nicId];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// IPv6 single-NIC lookup with the same rules: the cached instance or null, read from the
        /// pulse cache only while IPv6 pulse is active.
        /// </summary>
        public NicDetails GetNicDefaultsV6(string nicId)
        {
            lock (NicWatcher.NicStateSyncObject)
            {
                if (_nicWatcher.PulseIsActive(AddressFamily.InterNetworkV6))
                {
                    if (_pulseCached6 != null && _pulseCached6.ContainsKey(nicId))
                    {
                        return _pulseCached6[nicId];
                    }
                }
                else
                {
                    if (_cached6 != null && _cached6.ContainsKey(nicId))
                    {
                        return _cached6[nicId];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Membership is an exact string match, so "::0001" is not found when "::1" was stored.
        /// </summary>
        public bool IsTransientDnsAddress(string addr)
        {
            lock (NicWatcher.NicStateSyncObject)
            {
                IPAddress parsed;

                if (IPAddress.TryParse(addr, out parsed) && _nicWatcher.PulseIsActive(parsed.AddressFamily))
                {
                    if (AddressFamily.InterNetwork == parsed.AddressFamily)
                    {
                        return _pulseTransientDnsAddresses4.Contains(addr);
                    }

                    if (AddressFamily.InterNetworkV6 == parsed.AddressFamily)
                    {
                        return _pulseTransientDnsAddresses6.Contains(addr);
                    }
                }

                // Unparseable text, or a family with pulse off, is checked against both standard
                // sets.
                return _transientDnsAddresses4.Contains(addr) || _transientDnsAddresses6.Contains(addr);
            }
        }

        /// <summary>
        /// Returns true only when the file existed and was fully read and parsed; on false the
        /// timestamp is MinValue if the file was missing, and the output collections may still hold
        /// entries added before an exception. The logger may be null.
        /// </summary>
        static private bool ReadNicDetailsFromDisk(string filePath, ref HashSet<string> transientDnsAddresses4, ref HashSet<string> transientDnsAddresses6, ref Dictionary<string, NicDetails> ipv4Details, ref Dictionary<string, NicDetails> ipv6Details, ILogging logger, ref System.DateTime fileTimeStamp, ref string rawContents)
        {
            fileTimeStamp = new System.DateTime(System.DateTime.MinValue.Ticks);
            bool success = false;
            if (!System.IO.File.Exists(filePath))
            {
                if(logger != null)
                {
                    logger.LogDebug("ReadNicDetailsFromDisk - File does not exist file {0}", filePath);
                }
                return success;
            }

            // The write time is taken before reading, so even a file that fails to parse reports
            // its real timestamp.
            fileTimeStamp = System.IO.File.GetLastWriteTime(filePath);
            // Placeholder so an exception log can show that ReadAllText did not return any text.
            rawContents = "UNINITIALIZED";
            try
            {
                rawContents = System.IO.File.ReadAllText(filePath);
                var persisted = JSONHandler.Deserialize<PersistedNicDefaultsCompat>(rawContents);


                // A single mixed-family list is sorted into the per-family sets by parsing each
                // entry; entries that do not parse, or whose target set is null, are dropped.
                if (persisted.transientDnsAddresses != null)
                {
                    foreach (string transientAddress in persisted.transientDnsAddresses)
                    {
                        // lets try parsing the address as IP address in order to
                        // get its IP address family and conditionally cache it as
                        // appropriate for its IP address family
                        IPAddress transientDnsIp;
                        if (IPAddress.TryParse(transientAddress, out transientDnsIp))
                        {
                            if (transientDnsIp.AddressFamily == AddressFamily.InterNetwork &&
                                transientDnsAddresses4 != null &&
                                !transientDnsAddresses4.Contains(transientAddress)
                            )
                            {
                                transientDnsAddresses4.Add(transientAddress);
                            }

                            if (transientDnsIp.AddressFamily == AddressFamily.InterNetworkV6 &&
                                transientDnsAddresses6 != null &&
                                !transientDnsAddresses6.Contains(transientAddress)
                            )
                            {
                                transientDnsAddresses6.Add(transientAddress);
                            }
                        }
                    }
                }


                // The per-family lists are merged as they are, without parsing or family checks;
                // UnionWith drops duplicates already added from the mixed list.
                if (transientDnsAddresses4 != null && persisted.transientDnsAddresses4 != null)
                {
                    transientDnsAddresses4.UnionWith(persisted.transientDnsAddresses4);
                }

                if (transientDnsAddresses6 != null && persisted.transientDnsAddresses6 != null)
                {
                    transientDnsAddresses6.UnionWith(persisted.transientDnsAddresses6);
                }

                // Details with any other family are skipped; a duplicate id throws from Add, and a
                // missing details array throws too, both landing in the general catch so the read
                // reports false.
                foreach (NicDetails nicDetails in persisted.details)
                {
                    if (nicDetails.addressFamily == AddressFamily.InterNetwork)
                    {
                        ipv4Details.Add(nicDetails.id, nicDetails);
                    }
                    else if (nicDetails.addressFamily == AddressFamily.InterNetworkV6)
                    {
                        ipv6Details.Add(nicDetails.id, nicDetails);
                    }
                }

                if (logger != null)
                {
                    logger.LogDebug("ReadNicDetailsFromDisk - Have results to restore {0} {1}", filePath, rawContents);
                }

                // Set only after every section has been merged, so any earlier exception leaves
                // the result false.
                success = true;

            }
            catch(System.OutOfMemoryException)
            {
                if (logger != null)
                {
                    // On OutOfMemoryException the file is logged and then deleted, so later reads
                    // of this path report it missing.
                    logger.LogDebug("ReadNicDetailsFromDisk - OutOfMemoryException exception {0} {1}", filePath, rawContents);
                }

                success = false;
                try
                {
                    System.IO.File.Delete(filePath);
                }
                catch(System.Exception)
                {
                    if (logger != null)
                    {
                        logger.LogDebug("ReadNicDetailsFromDisk - Could not delete file during OutOfMemoryException {0}", filePath);
                    }

                    success = false;
                }
            }
            catch (System.Exception ex)
            {
                if (logger != null)
                {
                    // Any other failure, such as unreadable text, bad JSON or a duplicate id, is
                    // logged with the message only and reported as false.
                    logger.LogDebug("ReadNicDetailsFromDisk - Unknown exception trying to read {0} {1}", filePath, ex.Message);
                }

                success = false;
            }

            return success;
        }

        /// <summary>
        /// The forced refresh makes UpdateNicCache call WritePendingChanges even when nothing
        /// changed, so a queued snapshot still reaches disk.
        /// </summary>
        void AdapterChange_Callback()
        {
            //Have to force an update during suspend/resume events
            UpdateNicCache(true);
        }

        /// <summary>
        /// Unforced refresh: nothing is written and no event fires unless a cache or transient set
        /// actually changed.
        /// </summary>
        public bool UpdateNicCache()
        {
            return UpdateNicCache(false);

        }

        /// <summary>
        /// Returns true only when a cache entry or transient address was added or changed and the
        /// call was not cut short. It reads live adapters, seeds the pulse caches on an off-to-on
        /// change, merges each adapter into the active cache, queues a snapshot while pulse is off,
        /// writes it, then raises NicDefaultsChangedEvent.
        /// </summary>
        public bool UpdateNicCache(bool force)
        {
            // The ContextLog in the using block spans the whole update, including the file write
            // and the event handlers.
            using (var timer = new ContextLog(_logger, "NicDefaultsStore.UpdateNicCache"))
            {
                var changesMade = false;
                lock (NicWatcher.NicStateSyncObject)
                {
                    INetworkInterface[] pulseNics;
                    bool pulseIsTurnedOn4;
                    bool pulseIsTurnedOn6;
                    bool pulseIsTurnedOn;
                    // The watcher returns normal and pulse adapters separately, together with
                    // per-family pulse flags and a general flag that is folded into both below.
                    INetworkInterface[] normalNics = _nicWatcher.GetNics(out pulseNics, out pulseIsTurnedOn4, out pulseIsTurnedOn6, out pulseIsTurnedOn);


                    // Seeding copies references, so both caches share the same NicDetails objects
                    // until UpdateNicCache replaces an entry; pulse entries whose id is absent
                    // from the standard cache are kept.
                    if ((!_pulseIsActive4) && pulseIsTurnedOn4)
                    {
                        _logger.LogDebug("initializing IPv4 pulse nic defaults cache with normal defaults cache");
                        foreach (var item in _cached4)
                        {
                            _pulseCached4[item.Key] = item.Value;
                        }
                    }

                    if ((!_pulseIsActive6) && pulseIsTurnedOn6)
                    {
                        _logger.LogDebug("initializing IPv6 pulse nic defaults cache with normal defaults cache");
                        foreach (var item in _cached6)
                        {
                            _pulseCached6[item.Key] = item.Value;
                        }
                    }

                    // Sometimes dns entries on disabled nics are reset on resume from sleep
                    // this happens sometime after the first nic watcher callback. So let's
                    // go ahead and re-set the dns entries on any disabled nics, that are supposed
                    // to have pulse dns set but don't see that event
                    if (!pulseIsTurnedOn4 && !pulseIsTurnedOn6 && _nicWatcher.PulseInTransition())
                    {
                        // Returning here leaves _pulseIsActive4/6 at their previous values, so the
                        // seeding check and the cache choice start from the same recorded state on
                        // the next event.
                        if (RestoreNonPulseDefaultsIfNecessary(normalNics))
                        {
                            _logger.LogInfo("nic dns settins were reset; skipping update of default store cache this time, waiting for next event");
                            return false;
                        }
                    }


                    // The general flag turns both families on; for example IPv4 false, IPv6 true
                    // and general true gives true for both, and the result updates both the local
                    // flag and the recorded state.
                    _pulseIsActive4 = (pulseIsTurnedOn4 |= pulseIsTurnedOn);
                    _pulseIsActive6 = (pulseIsTurnedOn6 |= pulseIsTurnedOn);


                    // Pulse adapters are appended after the normal ones, and details are built for
                    // all of them together.
                    var allNics = new List<INetworkInterface>();
                    allNics.AddRange(normalNics);
                    allNics.AddRange(pulseNics);
                    normalNics = allNics.ToArray();


                    List<NicDetails> ipv4NicList;
                    List<NicDetails> ipv6NicList;
                    NicUtils.BuildActiveNicDetails(_logger, _net, normalNics, out ipv4NicList, out ipv6NicList);

                    var count = 0;

                    if (pulseIsTurnedOn4)
                    {
                        _logger.LogInfo("nic defaults will be saved to the in-memory pulse cache for IPv4");
                    }
                    else if (_pulseIsActive4)
                    {
                        _logger.LogInfo("nic defaults will be saved to the standard cache for IPv4");
                    }

                    if (pulseIsTurnedOn6)
                    {
                        _logger.LogInfo("nic defaults will be saved to the in-memory pulse cache for IPv6");
                    }
                    else if (_pulseIsActive6)
                    {
                        _logger.LogInfo("nic defaults will be saved to the standard cache for IPv6");
                    }

                    // Each family picks its cache and transient set on its own, so IPv4 can fill
                    // the pulse cache while IPv6 fills the standard one.
                    var cache4 = pulseIsTurnedOn4 ? _pulseCached4 : _cached4;
                    var cache6 = pulseIsTurnedOn6 ? _pulseCached6 : _cached6;

                    var transientDnsAddresses4 = pulseIsTurnedOn4 ? _pulseTransientDnsAddresses4 : _transientDnsAddresses4;
                    var transientDnsAddresses6 = pulseIsTurnedOn6 ? _pulseTransientDnsAddresses6 : _transientDnsAddresses6;


                    // cache4 is null only when IPv4 is unsupported, because the standard and pulse
                    // IPv4 caches are created or left null together.
                    if (cache4 != null)
                    {
                        foreach (var nicDetail in ipv4NicList)
                        {
                            bool redirectionActive;

                            // first we handle a special case where the nic is already set to not use
                            // local host as dns but sees local host while setting dnsReg and dns to 127.0.0.1
                            if (nicDetail.UsesLocalHostAsDnsV4(out redirectionActive) && !redirectionActive)
                            {
                                foreach (var dns in nicDetail.dns)
                                {
                                    if ("127.0.0.1" == dns)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        if (!transientDnsAddresses4.Contains(dns))
                                        {
                                            changesMade = true;
                                            transientDnsAddresses4.Add(dns);
                                        }
                                    }
                                }
                            }


                            // First sighting of this id: the entry is cleaned of localhost values
                            // and added as is, with no older data to fall back on.
                            if (!cache4.ContainsKey(nicDetail.id))
                            {
                                _logger.LogDebug("{0} is not currently cached", nicDetail.id);

                                // make sure that the cached nic defaults are sane. it is possible to receive a callback after we have
                                // already restored the non-Dnscrypt defaults.  if that happens, the nic details used for this callback
                                // would indicate that dnscrypt is in use when it really isn't. as a result the UsesLocalHostAsDnsV4,
                                // UsesLocalHostAsDnsV6 checks would return false and we would cache the 127.0.0.1 dns server values
                                // as the "original" defaults.  That would produce a real bad day.
                                if (nicDetail.UsesLocalHostAsDnsRegV4(out redirectionActive))
                                {
                                    nicDetail.dnsReg.Clear();
                                    nicDetail.dnsIsStatic = false;
                                }
                                if (nicDetail.UsesLocalHostAsDnsV4(out redirectionActive))
                                {
                                    nicDetail.dns.Clear();
                                }
                                // dnsIsStatic follows only whether dnsReg still has entries,
                                // overriding the false set above; for example a dnsReg cleared for
                                // localhost gives a count of 0 and false.
                                if ((nicDetail.dnsReg.Count() > 0))
                                {
                                    nicDetail.dnsIsStatic = true;
                                }
                                else
                                {
                                    nicDetail.dnsIsStatic = false;
                                }

                                // Frame 1 is the method that called UpdateNicCache, so the log
                                // names that caller's file and line; both are empty or zero when
                                // no debug symbols are available.
                                StackFrame sf = new StackFrame(1, true);
                                _logger.LogDebug("dnsIsStatic set to {0} at {1}:{2} with dnsRegCount of {3}", nicDetail.dnsIsStatic.ToString(), sf.GetFileName(), sf.GetFileLineNumber(), nicDetail.dnsReg.Count());
                                cache4.Add(nicDetail.id, nicDetail);

                                changesMade = true;

                                // A newly added entry skips the comparison with the cache below.
                                continue;
                            }

                            // An existing entry that Matches the live details is left untouched,
                            // keeping the cached object and anything restored from disk.
                            var cachedNicDetail = cache4[nicDetail.id];

                            NicDetails.Difference diff;
                            if (!nicDetail.Matches(cachedNicDetail, out diff))
                            {
                                // make sure that the cached nic defaults are sane. it is possible to receive a callback after we have
                                // already restored the non-Dnscrypt defaults.  if that happens, the nic details used for this callback
                                // would indicate that dnscrypt is in use when it really isn't. as a result the UsesLocalHostAsDnsV4,
                                // UsesLocalHostAsDnsV6 checks would return false and we would cache the 127.0.0.1 dns server values
                                // as the "original" defaults.  That would produce a real bad day.
                                if (nicDetail.separator != cachedNicDetail.separator && nicDetail.dnsReg.Count() < cachedNicDetail.dnsReg.Count())
                                {
                                    // Keeps the cached separator when the separator differs and
                                    // the live dnsReg is shorter; for example two cached entries
                                    // and one live entry keep the cached separator.
                                    nicDetail.separator = cachedNicDetail.separator;
                                }
                                // A dnsReg pointing at localhost is replaced with the cached list;
                                // the dnsIsStatic copied here is recomputed from the dnsReg count
                                // a few lines later.
                                if (nicDetail.UsesLocalHostAsDnsRegV4(out redirectionActive))
                                {
                                    nicDetail.dnsReg.Clear();
                                    nicDetail.dnsReg.AddRange(cachedNicDetail.dnsReg);
                                    nicDetail.dnsIsStatic = cachedNicDetail.dnsIsStatic;
                                }

                                // The live dns list falls back to the cached one when it points at
                                // localhost, or when it is empty while the cache still has
                                // entries.
                                if (nicDetail.UsesLocalHostAsDnsV4(out redirectionActive) ||
                                    (nicDetail.dns.Count == 0 && cachedNicDetail.dns.Count > 0)
                                    )
                                {
                                    nicDetail.dns.Clear();
                                    nicDetail.dns.AddRange(cachedNicDetail.dns);
                                }
                                if ((nicDetail.dnsReg.Count() > 0))
                                {
                                    nicDetail.dnsIsStatic = true;
                                }
                                else
                                {
                                    nicDetail.dnsIsStatic = false;
                                }

                                StackFrame sf = new StackFrame(1, true);
                                _logger.LogDebug("dnsIsStatic set to {0} at {1}:{2} with dnsRegCount of {3}", nicDetail.dnsIsStatic.ToString(), sf.GetFileName(), sf.GetFileLineNumber(), nicDetail.dnsReg.Count());
                                // Name and description always come from the cache, so a change in
                                // them alone never replaces the entry.
                                nicDetail.name = cachedNicDetail.name;
                                nicDetail.description = cachedNicDetail.description;
                                // The second comparison runs after merging; only a remaining
                                // difference stores the live object and counts as a change,
                                // otherwise the cached object stays.
                                if (!nicDetail.Matches(cachedNicDetail, out diff))
                                {
                                    cache4[nicDetail.id] = nicDetail;
                                    changesMade = true;
                                }
                            }
                        }
                        
                        // count only sizes the snapshot list below; it counts whole caches,
                        // including entries that the redirection filter later drops.
                        count += cache4.Count;
                    }

                    if (cache6 != null)
                    {
                        // Same merge as IPv4, with "::1" as the localhost address and the IPv6
                        // localhost checks.
                        foreach (var nicDetail in ipv6NicList)
                        {
                            bool redirectionActive;

                            // first we handle a special case where the nic is already set to not use
                            // local host as dns but sees local host while setting dnsReg and dns to ::1
                            if (nicDetail.UsesLocalHostAsDnsV6(out redirectionActive) && !redirectionActive)
                            {
                                // Entries before the first "::1" are recorded as transient; for
                                // example [2001:db8::1, ::1] adds only 2001:db8::1.
                                foreach (var dns in nicDetail.dns)
                                {
                                    if ("::1" == dns)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        if (!transientDnsAddresses6.Contains(dns))
                                        {
                                            changesMade = true;
                                            transientDnsAddresses6.Add(dns);
                                        }
                                    }

                                }
                            }


                            // New IPv6 id: localhost values are cleared, dnsIsStatic is derived
                            // from dnsReg, and the entry is added without comparison.
                            if (!cache6.ContainsKey(nicDetail.id))
                            {
                                // make sure that the cached nic defaults are sane. it is possible to receive a callback after we have
                                // already restored the non-Dnscrypt defaults.  if that happens, the nic details used for this callback
                                // would indicate that dnscrypt is in use when it really isn't. as a result the UsesLocalHostAsDnsV4,
                                // UsesLocalHostAsDnsV6 checks would return false and we would cache the 127.0.0.1 dns server values
                                // as the "original" defaults.  That would produce a real bad day.
                                if (nicDetail.UsesLocalHostAsDnsRegV6(out redirectionActive))
                                {
                                    nicDetail.dnsReg.Clear();
                                    nicDetail.dnsIsStatic = false;
                                }

                                if (nicDetail.UsesLocalHostAsDnsV6(out redirectionActive))
                                {
                                    nicDetail.dns.Clear();
                                }
                                if ((nicDetail.dnsReg.Count() > 0))
                                {
                                    nicDetail.dnsIsStatic = true;
                                }
                                else
                                {
                                    nicDetail.dnsIsStatic = false;
                                }

                                StackFrame sf = new StackFrame(1, true);
                                _logger.LogDebug("dnsIsStatic set to {0} at {1}:{2} with dnsRegCount of {3}", nicDetail.dnsIsStatic.ToString(), sf.GetFileName(), sf.GetFileLineNumber(), nicDetail.dnsReg.Count());
                                cache6.Add(nicDetail.id, nicDetail);

                                changesMade = true;

                                continue;
                            }
                            // Existing IPv6 entry; the merge runs only when the live details
                            // differ from the cached ones.
                            var cachedNicDetail = cache6[nicDetail.id];


                            NicDetails.Difference diff;
                            if (!nicDetail.Matches(cachedNicDetail, out diff))
                            {
                                // make sure that the cached nic defaults are sane. it is possible to receive a callback after we have
                                // already restored the non-Dnscrypt defaults.  if that happens, the nic details used for this callback
                                // would indicate that dnscrypt is in use when it really isn't. as a result the UsesLocalHostAsDnsV4,
                                // UsesLocalHostAsDnsV6 checks would return false and we would cache the 127.0.0.1 dns server values
                                // as the "original" defaults.  That would produce a real bad day.
                                if (nicDetail.separator != cachedNicDetail.separator && nicDetail.dnsReg.Count() < cachedNicDetail.dnsReg.Count())
                                {
                                    // Cached separator kept under the same rule as IPv4: it
                                    // differs and the live dnsReg has fewer entries.
                                    nicDetail.separator = cachedNicDetail.separator;
                                }
                                // Localhost in the live IPv6 dnsReg is replaced with the cached
                                // list and flag; the flag is recomputed below.
                                if (nicDetail.UsesLocalHostAsDnsRegV6(out redirectionActive))
                                {
                                    nicDetail.dnsReg.Clear();
                                    nicDetail.dnsReg.AddRange(cachedNicDetail.dnsReg);
                                    nicDetail.dnsIsStatic = cachedNicDetail.dnsIsStatic;
                                }
                                // The live IPv6 dns list falls back to the cached one on localhost
                                // or when it is empty while the cache has entries.
                                if (nicDetail.UsesLocalHostAsDnsV6(out redirectionActive) ||
                                    (nicDetail.dns.Count == 0 && cachedNicDetail.dns.Count > 0)
                                    )
                                {
                                    nicDetail.dns.Clear();
                                    nicDetail.dns.AddRange(cachedNicDetail.dns);
                                }

                                // Name and description are copied before dnsIsStatic is recomputed
                                // here, the opposite order from IPv4, which gives the same result
                                // since neither step reads the other's fields.
                                nicDetail.name = cachedNicDetail.name;
                                nicDetail.description = cachedNicDetail.description;
                                if ((nicDetail.dnsReg.Count() > 0))
                                {
                                    nicDetail.dnsIsStatic = true;
                                }
                                else
                                {
                                    nicDetail.dnsIsStatic = false;
                                }

                                StackFrame sf = new StackFrame(1, true);
                                _logger.LogDebug("dnsIsStatic set to {0} at {1}:{2} with dnsRegCount of {3}", nicDetail.dnsIsStatic.ToString(), sf.GetFileName(), sf.GetFileLineNumber(), nicDetail.dnsReg.Count());
                                // Stored only if the merged details still differ from the cache.
                                if (!nicDetail.Matches(cachedNicDetail, out diff))
                                {
                                    cache6[nicDetail.id] = nicDetail;
                                    changesMade = true;
                                }
                            }
                        }

                        count += cache6.Count;
                    }

                    // A snapshot is built when something changed or the call was forced; a forced
                    // call without changes builds it but neither raises the event nor returns
                    // true.
                    if (changesMade || force)
                    {
                        var nicNormal = new List<NicDetails>(count);

                        if (cache4 != null)
                        {
                            foreach (KeyValuePair<string, NicDetails> e in cache4)
                            {
                                // Adapters whose redirection choice is UseDefault are left out of
                                // the snapshot, though they remain in the cache.
                                if (NicManager.GetRedirectionChoice(e.Key, AddressFamily.InterNetwork) != DnsRedirectionChoice.UseDefault)
                                {
                                    nicNormal.Add(e.Value);
                                }
                            }
                        }

                        if (cache6 != null)
                        {
                            foreach (KeyValuePair<string, NicDetails> e in cache6)
                            {
                                if (NicManager.GetRedirectionChoice(e.Key, AddressFamily.InterNetworkV6) != DnsRedirectionChoice.UseDefault)
                                {
                                    nicNormal.Add(e.Value);
                                }
                            }
                        }


                        // The snapshot is built from the caches chosen above, which may be pulse
                        // caches; the check below decides whether it is queued.
                        var normal = new PersistedNicDefaults()
                                     {
                                         details = nicNormal.ToArray(),
                                         transientDnsAddresses4 = transientDnsAddresses4.ToArray(),
                                         transientDnsAddresses6 = transientDnsAddresses6.ToArray()
                                     };


                        // True when either family was writing to its pulse cache in this call.
                        var pulseIsActive = pulseIsTurnedOn4 || pulseIsTurnedOn6;
                        try
                        {
                            var json = JSONHandler.Serialize(normal);

                            _logger.LogDebug("in-memory NicDefaultsStore {0} cache updated to: {1}", pulseIsActive ? "Pulse-active" : "standard", json);
                        }
                        catch (System.Exception ex)
                        {
                            _logger.LogWarn("exception while serializing the nic default store: {0}", ex.Message);
                        }

                        // Queued only when the watcher reports no pulse for Unspecified and
                        // neither family flag is set, so pulse-cache contents are never queued for
                        // disk.
                        if (!(_nicWatcher.PulseIsActive(AddressFamily.Unspecified) || pulseIsActive))
                        {
                            lock (_pendingWritesToDisk)
                            {
                                _pendingWritesToDisk.Enqueue(normal);
                            }
                        }

                    }
                }


                // Checked after the state lock is released; an unforced call with no changes
                // returns without touching the files.
                if (!changesMade && !force)
                {
                    return false;
                }

                // Runs outside the state lock and takes only the queue lock; it writes at most one
                // snapshot, and a forced call in pulse mode can still write one queued earlier.
                WritePendingChanges(_logger);

                // Forced with no changes: the file write was attempted, but there is nothing to
                // announce.
                if (!changesMade)
                {
                    return false;
                }

                if (NicDefaultsChangedEvent == null)
                {
                    return true;
                }

                // Each handler is called on its own so one that throws is logged by method name
                // and does not stop the rest.
                foreach (Delegate nicDefaultsChangedHandler in NicDefaultsChangedEvent.GetInvocationList())
                {
                    NicDefaultsChangedEventDelegate callback = nicDefaultsChangedHandler as NicDefaultsChangedEventDelegate;

                    try
                    {
                        if (callback != null)
                        {
                            callback();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.LogError("Error in the handler {0}: {1}", nicDefaultsChangedHandler.Method.Name, ex);
                    }
                }

                // Always true at this point, because calls without changes returned earlier.
                return changesMade;
            }
        }

        /// <summary>
        /// Saves the standard cache, never the pulse cache, and only while pulse is inactive.
        /// </summary>
        public void UpdateNicDefaultsOnDisk(ILogging logger)
        {
            // The pulse check happens before the state lock is taken; while pulse is active
            // nothing is queued or written.
            if (_nicWatcher.PulseIsActive(AddressFamily.Unspecified))
            {
                logger.LogDebug("UpdateNicDefaultsOnDisk - not updating because PulseIsActive");
                return;
            }


            lock (NicWatcher.NicStateSyncObject)
            {
                // The capacity of 10 is only an initial size; the list grows as needed.
                var nicNormal = new List<NicDetails>(10);

                if (_cached4 != null)
                {
                    foreach (KeyValuePair<string, NicDetails> e in _cached4)
                    {
                        // Same UseDefault filter as UpdateNicCache, so both paths write the same
                        // adapter set from the standard caches.
                        if (NicManager.GetRedirectionChoice(e.Key, AddressFamily.InterNetwork) != DnsRedirectionChoice.UseDefault)
                        {
                            nicNormal.Add(e.Value);
                        }
                    }
                }

                if (_cached6 != null)
                {
                    foreach (KeyValuePair<string, NicDetails> e in _cached6)
                    {
                        if (NicManager.GetRedirectionChoice(e.Key, AddressFamily.InterNetworkV6) != DnsRedirectionChoice.UseDefault)
                        {
                            nicNormal.Add(e.Value);
                        }
                    }
                }

                // Transient addresses always come from the standard sets here, unlike
                // UpdateNicCache, whose snapshot uses whichever sets were active.
                var normal = new PersistedNicDefaults() { details = nicNormal.ToArray(), transientDnsAddresses4 = _transientDnsAddresses4.ToArray(), transientDnsAddresses6 = _transientDnsAddresses6.ToArray() };

                lock (_pendingWritesToDisk)
                {
                    // The snapshot joins the back of the queue; if older ones are waiting, the
                    // call below writes the oldest first.
                    _pendingWritesToDisk.Enqueue(normal);
                }
            }

            // write the pending updates out
            WritePendingChanges(logger);
        }

        /// <summary>
        /// Dequeues the oldest snapshot, if any, and writes its JSON first to the mirror through
        /// Win32 file calls with write-through, then to the main file; any exception is logged, not
        /// thrown, and a dequeued snapshot is not requeued.
        /// </summary>
        private void WritePendingChanges(ILogging logger)
        {
            try
            {
                lock (_pendingWritesToDisk)
                {
                    if (_pendingWritesToDisk.Any())
                    {
                        string json = JSONHandler.Serialize(_pendingWritesToDisk.Dequeue());
                        logger.LogInfo("nic defaults settings changed");
                        logger.LogDebug("persisted nic details updated to {0}", json);



                        var persistedNicFilePathMirror = _persistedNicFilePath + ".mirror";
                        // The existence checks only add log lines; the main file is overwritten
                        // below whether or not it exists.
                        if (System.IO.File.Exists(_persistedNicFilePath))
                        {
                            logger.LogDebug("WritePendingChanges {0} exists", _persistedNicFilePath);
                        }
                        // The mirror is deleted first because it is opened with
                        // FileMode.CreateNew, which refuses an existing file; a failed delete is
                        // logged and the write below is still tried.
                        if (System.IO.File.Exists(persistedNicFilePathMirror))
                        {
                            logger.LogDebug("WritePendingChanges {0} exists", persistedNicFilePathMirror);
                            try
                            {
                                System.IO.File.Delete(persistedNicFilePathMirror);
                                logger.LogDebug("WritePendingChanges {0} deleted", persistedNicFilePathMirror);
                            }
                            catch (System.Exception ex)
                            {
                                logger.LogError("WritePendingChanges unable to delete to {0} error {1}", persistedNicFilePathMirror, ex.Message);
                            }
                        }

                        // The handle starts at zero so the finally block has a value to close even
                        // when CreateFile throws.
                        IntPtr fh = new IntPtr(0);
                        try
                        {
                            fh = Win32.CreateFile(persistedNicFilePathMirror, FileAccess.Write, FileShare.None, IntPtr.Zero, FileMode.CreateNew, Win32.EFileAttributes.Normal | Win32.EFileAttributes.Write_Through, IntPtr.Zero);
                            char[] charArray = json.ToCharArray();
                            // Bytes are counted after UTF-8 encoding, not in chars; for example
                            // "é" is one char but two bytes, and GetBytes adds no byte-order mark.
                            byte[] raw = Encoding.GetEncoding("UTF-8").GetBytes(charArray);
                            uint bytesWritten;
                            UInt32 len = (UInt32)raw.Length;
                            Win32.WriteFile(fh, raw, len, out bytesWritten, IntPtr.Zero);
                            var ec = Win32.GetLastError();

                            logger.LogDebug("WritePendingChanges {0} written with {1}", persistedNicFilePathMirror, json);
                        }
                        catch (System.Exception ex)
                        {
                            logger.LogError("WritePendingChanges {0} unable to write {1}", persistedNicFilePathMirror, ex.Message);
                        }
                        finally
                        {
                            Win32.CloseHandle(fh);
                        }

                        // The main file is written after the mirror, whatever happened to the
                        // mirror; an exception here goes to the outer catch with the snapshot
                        // already dequeued.
                        File.WriteAllText(_persistedNicFilePath, json);
                        logger.LogDebug("WritePendingChanges {0} written with {1}", _persistedNicFilePath, json);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Exception while persisting nic defaults: {0}", ex);
            }
        }

        /// <summary>
        /// Static reader of the IPv4 defaults in a directory: only the main file is read, never the
        /// mirror, and no logger is used. On a missing or bad file it returns an empty or partly
        /// filled dictionary, as the read result is ignored.
        /// </summary>
        static public Dictionary<string, NicDetails> LoadDefaultsV4(string directory, out HashSet<string> transientDnsAddresses)
        {
            string persistedDefaultsFilePath = System.IO.Path.Combine(directory, "PersistedNicDefaults.json");
            transientDnsAddresses = new HashSet<string>();

            Dictionary<string, NicDetails> restoredDetails4 = new Dictionary<string, NicDetails>();
            Dictionary<string, NicDetails> restoredDetails6 = new Dictionary<string, NicDetails>();
            HashSet<string> discardedTransient6 = new HashSet<string>();
            System.DateTime tstamp = new System.DateTime(System.DateTime.MinValue.Ticks);
            string rawContents = string.Empty;
            // IPv6 details and IPv6 transient addresses are read into locals and discarded.
            ReadNicDetailsFromDisk(persistedDefaultsFilePath, ref transientDnsAddresses, ref discardedTransient6, ref restoredDetails4, ref restoredDetails6, null, ref tstamp, ref rawContents);
            return restoredDetails4;
        }

        /// <summary>
        /// Same as LoadDefaultsV4, but returns the IPv6 details and the IPv6 transient addresses;
        /// the IPv4 ones go to the discarded set.
        /// </summary>
        static public Dictionary<string, NicDetails> LoadDefaultsV6(string directory, out HashSet<string> transientDnsAddresses)
        {
            // Like LoadDefaultsV4, only the main file is read, the mirror is ignored, and the read
            // result is not checked.
            string persistedDefaultsFilePath = System.IO.Path.Combine(directory, "PersistedNicDefaults.json");
            transientDnsAddresses = new HashSet<string>();

            Dictionary<string, NicDetails> restoredDetails4 = new Dictionary<string, NicDetails>();
            Dictionary<string, NicDetails> restoredDetails6 = new Dictionary<string, NicDetails>();
            HashSet<string> discardedTransient4 = new HashSet<string>();
            System.DateTime tstamp = new System.DateTime(System.DateTime.MinValue.Ticks);
            string rawContents = string.Empty;
            ReadNicDetailsFromDisk(persistedDefaultsFilePath, ref discardedTransient4, ref transientDnsAddresses, ref restoredDetails4, ref restoredDetails6, null, ref tstamp, ref rawContents);
            return restoredDetails6;
        }

        /// <summary>
        /// Passes through to the watcher's live state, which can differ from the flags this store
        /// recorded at its last UpdateNicCache.
        /// </summary>
        public bool PulseIsActive(AddressFamily addressFamily)
        {
            return _nicWatcher.PulseIsActive(addressFamily);
        }

        /// <summary>
        /// Live watcher state, also checked in UpdateNicCache before it tries to put pre-pulse DNS
        /// settings back.
        /// </summary>
        public bool PulseInTransition()
        {
            return _nicWatcher.PulseInTransition();
        }

        /// <summary>
        /// For each adapter with both a pulse entry and a standard entry in a family, checks
        /// whether its current DNS addresses still include a pulse dnsReg address and, if so,
        /// reapplies the standard dnsReg through SetDns4 or SetDns6. The value returned comes from
        /// those calls, through their out parameter and their return value.
        /// </summary>
        private bool RestoreNonPulseDefaultsIfNecessary(INetworkInterface[] nics)
        {
            var result = false;

            lock (NicWatcher.NicStateSyncObject)
            {
                foreach (var nic in nics)
                {
                    var ipv4Set = false;
                    var ipv6Set = false;
                    NicDetails pulseIpv4Defaults = null, pulseIpv6Defaults = null;
                    NicDetails ipv4 = null, ipv6 = null;

                    if (_pulseCached4.ContainsKey(nic.Id))
                    {
                        pulseIpv4Defaults = _pulseCached4[nic.Id];
                    }

                    if (_pulseCached6.ContainsKey(nic.Id))
                    {
                        pulseIpv6Defaults = _pulseCached6[nic.Id];
                    }

                    if (_cached4.ContainsKey(nic.Id))
                    {
                        ipv4 = _cached4[nic.Id];
                    }

                    if (_cached6.ContainsKey(nic.Id))
                    {
                        ipv6 = _cached6[nic.Id];
                    }

                    // Adapters with no pulse entry or no standard entry in either family are
                    // skipped; the family checks below then require both for that family.
                    if ((pulseIpv4Defaults != null || pulseIpv6Defaults != null) && (ipv4 != null || ipv6 != null))
                    {
                        foreach (var address in nic.GetIPProperties().DnsAddresses)
                        {
                            var addr = address.ToString();

                            // A match is an exact string comparison between the address text and a
                            // pulse dnsReg entry; after the first match the family's flag skips
                            // further checks.
                            if (address.AddressFamily == AddressFamily.InterNetwork && pulseIpv4Defaults != null && ipv4 != null)
                            {
                                if (!ipv4Set)
                                {
                                    foreach (var pulseDns4 in pulseIpv4Defaults.dnsReg)
                                    {
                                        if (addr == pulseDns4)
                                        {
                                            ipv4Set = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (address.AddressFamily == AddressFamily.InterNetworkV6 && pulseIpv6Defaults != null &&
                                ipv6 != null)
                            {
                                if (!ipv6Set)
                                {
                                    foreach (var pulseDns6 in pulseIpv6Defaults.dnsReg)
                                    {
                                        if (addr == pulseDns6)
                                        {
                                            ipv6Set = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        if (ipv4Set)
                        {
                            _logger.LogDebug("restoring pre-pulse IPv4 dns configuration to network interface {0} ({1})", ipv4.id, ipv4.name);

                            string nicDescription, nicName;
                            // Gateways and the adapter description are read per family and passed
                            // to the DNS setter with the standard dnsReg and separator.
                            var gateways = _net.GetGatewayAddresses(_logger, nic.Id, AddressFamily.InterNetwork, out nicDescription, out nicName);
                            if (_net.SetDns4(_logger, nic.Id, nic.Name, nicDescription, ipv4.dnsReg.ToArray(), ipv4.separator, true, out result, gateways))
                            {
                                result = true;
                            }
                        }

                        if (ipv6Set)
                        {
                            _logger.LogTrace("restoring pre-pulse IPv6 dns configuration to network interface {0} ({1})", ipv6.id, ipv6.name);

                            string nicDescription, nicName;
                            // IPv6 gets its own gateway lookup before the pre-pulse IPv6 dnsReg is
                            // reapplied.
                            var gateways = _net.GetGatewayAddresses(_logger, nic.Id, AddressFamily.InterNetworkV6, out nicDescription, out nicName);

                            _logger.LogTrace("RestoreNonPulseDefaultsIfNecessary, calling SetDns6 {0} ({1}) {2} {3}", nic.Id, nicName, string.Join(",", ipv6.dnsReg.ToArray()), string.Join(",", gateways.ToArray()));
                            if (_net.SetDns6(_logger, nic.Id, nic.Name, nicDescription, ipv6.dnsReg.ToArray(), ipv6.separator, true, out result, gateways))
                            {
                                result = true;
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
