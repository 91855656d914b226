/*
 * Tracks the machine's network adapters for the rest of the program. It caches the enumerated
 * list, filters out adapters on an ignore list, and checks per-adapter registry values to see
 * whether the VPN has rewritten DNS settings on the IPv4 or IPv6 stack. While the watcher is
 * started, GetNics serves from the cache; NetworkChange address events and RegistryWatcher key
 * events both go through CallbackHelper, which empties the cache, re-enumerates and wakes the
 * NotifyProc thread that runs AdapterChangeEvent handlers. When the detected VPN state flips, a
 * five-second transition gate holds those handlers back, and a short-lived thread re-raises the
 * notification once the gate has passed. The static NicStateSyncObject is the outermost lock with
 * _cacheLock or _pulseLock inside it, and _notifyLock is never taken while NicStateSyncObject is
 * held.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Core
{
    /// <summary>
    /// Only one instance may exist at a time: the constructor throws while s_singleton is set, and
    /// Dispose clears it. The cached arrays, ignore list and watched-key list are guarded by
    /// _cacheLock, the VPN flags and transition gate by _pulseLock, and the pending-notification
    /// flag by _notifyLock.
    /// </summary>
    public class NicWatcher : IDisposable, INicWatcher
    {
        // values used in pulse detection
        private const string IPv4InterfacesRegKeyPath = @"SYSTEM\CurrentControlSet\services\Tcpip\Parameters\Interfaces\";
        /// <summary>
        /// Relative paths under HKEY_LOCAL_MACHINE (the IPv4 one above and this IPv6 one); an
        /// adapter's Id plus a backslash is appended to read that adapter's NameServerBackup value
        /// through RegistryReader.
        /// </summary>
        private const string IPv6InterfacesRegKeyPath = @"SYSTEM\CurrentControlSet\services\TCPIP6\Parameters\Interfaces\";
        /// <summary>
        /// Full-path forms of the same two keys, handed to RegistryWatcher.WatchRegKey by GetNics
        /// so that edits under either Interfaces key can reach RegistryKeyChangeCallback through
        /// KeyChangedEvent.
        /// </summary>
        private const string IPv4InterfacesRegKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\Tcpip\Parameters\Interfaces\";
        private const string IPv6InterfacesRegKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\TCPIP6\Parameters\Interfaces\";
        /// <summary>
        /// Assigned from outside; GetNicsHelper queues workthread_StartRegistration on workThread
        /// only when both of these fields are non-null and the adapter diff is non-empty.
        /// </summary>
        public DeviceRegistration deviceRegistration;
        public WorkThread workThread;


        /// <summary>
        /// Signature of AdapterChangeEvent handlers; NotifyProc invokes them one by one on its own
        /// thread, with no arguments.
        /// </summary>
        public delegate void AdapterChangeEventCallback();
        private static object s_singletonLock = new object();
        /// <summary>
        /// Set by the constructor and cleared by Dispose, both under s_singletonLock; a constructor
        /// call made while it is set throws SystemException.
        /// </summary>
        private static NicWatcher s_singleton = null;

        private readonly ILogging _logger;
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Null means stale: the next started GetNics re-enumerates and refills it.
        /// InvalidateCache, CallbackHelper and SetIgnoreList null it under _cacheLock.
        /// </summary>
        private INetworkInterface[] _cachedNics = null;
        private INetworkInterface[] _cachedIgnoredNics = null;
        /// <summary>
        /// Adapter summary string from the last latched enumeration. It stays null until
        /// GetNicsHelper first gets a list, and while it is null a flip of the VPN flags does not
        /// open the transition gate.
        /// </summary>
        private string _nicsString = null;
        /// <summary>
        /// Adapter Ids to leave out of the returned list; null means nothing is ignored.
        /// </summary>
        private HashSet<string> _ignoreList = null;
        private Thread _notifyThread = null;
        /// <summary>
        /// Last latched adapter array. GetNicsHelper hands back this same reference when the
        /// summary string is unchanged, so GetNics can detect a real change by comparing
        /// references.
        /// </summary>
        private INetworkInterface[] _prevNics = null;
        private readonly RegistryWatcher _registryWatcher = null;
        private readonly EventViewer _eventViewer = null;
        private volatile bool _started = false;
        private volatile bool _stopping = false;
        /// <summary>
        /// Full key paths currently handed to the registry watcher. The list lets CallbackHelper
        /// stop each watch and keeps GetNics from watching a key twice.
        /// </summary>
        private readonly List<string> _watchedKeys = new List<string>();
        /// <summary>
        /// Stamped by InvalidateCache and SetIgnoreList; GetNics retries an enumeration that began
        /// before this time.
        /// </summary>
        private DateTime _cacheInvalidatedAt = DateTime.MinValue;
        private TelemetryLogging _tlogger = null;
        private readonly INetworkAbstraction _netAbstraction = null;
        /// <summary>
        /// Whether some adapter on that stack carries NameServerBackup. GetNicsHelper writes these;
        /// PulseIsActive and the address-change callback read them under _pulseLock.
        /// </summary>
        private volatile bool _pulseIsActive4 = false;
        private volatile bool _pulseIsActive6 = false;
        private Thread _delayedNotificationThread = null;
        private readonly object _notifyLock = new object();
        /// <summary>
        /// Set under _notifyLock by CallbackHelper and by the delayed-notification thread;
        /// NotifyProc clears it after it wakes.
        /// </summary>
        private bool _notifyPending = false;
        private readonly object _pulseLock = new object();
        /// <summary>
        /// Time up to which the VPN counts as in transition; GetNicsHelper moves it to now plus
        /// five seconds when the detected flags change.
        /// </summary>
        private DateTime _pulseTransitionGate = DateTime.Now;
        /// <summary>
        /// A Singleton-ish interface to the Network Adapter Handling for Pulse VPN. This has nearly the same interface as the INetworkAbstraction
        /// class, but is intended to be slightly more concurrency safe.  Without this class, the last NIC change notification handler
        /// may not have the latest copy of the NICs.  This is a little race-prone in the current context, but things will settle out eventually.
        /// You can get singleton behavior by calling Create() and Instance(), or if you don't want a singleton, you can call the 
        /// constructor directly.  Even non-singleton instances are thread-safe.
        /// </summary>
        /// <param name="log"></param>
        /// <param name="netAbstraction"></param>
        public NicWatcher(ILogging log, INetworkAbstraction netAbstraction)
        {
            // All setup runs under the singleton lock, so two concurrent constructions cannot both
            // pass the null check.
            lock (NicWatcher.s_singletonLock)
            {
                if (null != s_singleton)
                {
                    throw new SystemException("AdapterHandler has already been initialized.");
                }

                _logger = new LogWrapper(log, "NicWatcher: ");
                _tlogger = null;
                _stopping = false;
                _netAbstraction = netAbstraction;

                _registryWatcher = new RegistryWatcher(log);

                // The event log writer is created only when the AuditNICRegistryChanges flag is
                // set.
                if (Flags.GetFlags(log).AuditNICRegistryChanges == true)
                {
                    //create event log;
                    _eventViewer = new EventViewer(log);
                }

                _registryWatcher.KeyChangedEvent += new RegistryWatcher.RegistryKeyChangedDelegate(RegistryKeyChangeCallback);

                s_singleton = this;

                INetworkInterface[] unused;
                bool activeOnIPv4;
                bool activeOnIPv6;
                bool unusedBool;
                // The watcher is not started yet, so GetNics enumerates directly without caching.
                // This seeds the flags and _nicsString, so later flips register as transitions;
                // because _nicsString was still null, this first pass never opens the gate.
                this.GetNics(out unused, out activeOnIPv4, out activeOnIPv6, out unusedBool);

                _pulseIsActive4 = activeOnIPv4;
                _pulseIsActive6 = activeOnIPv6;
            }
        }

        /// <summary>
        /// Gets or sets the VPNhostname.
        /// </summary>
        /// <remarks>
        /// This should be a property on the interface, but this was a late-implenmentation and I didn't want to create compatibility issues.
        /// </remarks>
        public string VPNHostname { get; set; }

        /// <summary>
        /// Proxy method forwarding calls to INetworkAbstraction.PulseIsInstalled
        /// </summary>
        /// <returns></returns>
        public bool PulseIsInstalled()
        {
            // Queries the registry on every call; nothing is cached.
            return S_PulseIsInstalled();
        }

        /// <summary>
        /// Proxy method forwarding calls to INetworkAbstraction.PulseIsActive, but reports false if Pulse vpn 
        /// is currently active on the specified network stack but all pulse-controlled NICs of that network 
        /// stack are in a disconnected or disabled state
        /// </summary>
        /// <param name="family"></param>
        /// <returns></returns>
        public bool PulseIsActive(AddressFamily family)
        {
            // Unspecified checks both stacks, while InterNetwork or InterNetworkV6 checks one. Any
            // other family reads neither flag, so the result then comes from the transition gate
            // alone.
            lock (_pulseLock)
            {
                bool pulseIsActive = false;
                if (AddressFamily.Unspecified == family || AddressFamily.InterNetwork == family)
                {
                    pulseIsActive = _pulseIsActive4;
                }
                if (AddressFamily.Unspecified == family || AddressFamily.InterNetworkV6 == family)
                {
                    pulseIsActive |= _pulseIsActive6;
                }

                if (!pulseIsActive)
                {
                    // While the gate is open, this returns true even when neither flag is set, so
                    // a deactivation still reads as active for up to five seconds. Example: the
                    // flags go false at time T and the gate becomes T+5s; a call at T+2s returns
                    // true, and one at T+6s returns false.
                    pulseIsActive = _pulseTransitionGate.CompareTo(DateTime.Now) >= 0;
                }
                return pulseIsActive;
            }
        }

        /// <summary>
        /// Returns true if Pulse vpn has activated or deactivated on either network stack within the past 5 seconds
        /// </summary>
        /// <returns></returns>
        public bool PulseInTransition()
        {
            lock (_pulseLock)
            {
                // Inclusive compare: true while the current time is at or before the gate time.
                return _pulseTransitionGate.CompareTo(DateTime.Now) >= 0;
            }
        }

        /// <summary>
        /// Destroys the singleton instance of this class, and ends all tasks started by this class.
        /// </summary>
        public void Dispose()
        {
            // Work happens only while s_singleton is set, so a second Dispose with no new instance
            // in between does nothing.
            lock (NicWatcher.s_singletonLock)
            {
                if (null != s_singleton)
                {
                    LogInfo("AdapterHandler Dispose");
                    INetworkInterface[] unused1;
                    bool unused2, unused4, unused5;
                    // A final uncached enumeration before stopping; it writes a telemetry record
                    // if the adapter state changed since it was last latched.
                    GetNicsHelper(out unused1, out unused2, out unused4, out unused5);
                    Stop();
                    // Clearing the slot lets a new instance be constructed.
                    s_singleton = null;
                }
            }
        }

        public event AdapterChangeEventCallback AdapterChangeEvent;

        /// <summary>
        /// These logging helpers skip the call when no logger is present.
        /// </summary>
        private void LogError(string formatString, params object[] data)
        {
            if (null != _logger)
                _logger.LogError(formatString, data);
        }
        private void LogInfo(string formatString, params object[] data)
        {
            if (null != _logger)
                _logger.LogInfo(formatString, data);
        }
        private void LogDebug(string formatString, params object[] data)
        {
            if (null != _logger)
                _logger.LogDebug(formatString, data);
        }
        private void LogTrace(string formatString, params object[] data)
        {
            if (null != _logger)
                _logger.LogTrace(formatString, data);
        }
        private void LogVerbose(string formatString, params object[] data)
        {
            if (null != _logger)
                _logger.LogVerbose(formatString, data);
        }

        /// <summary>
        /// Begins activity in this class, allowing callbacks and such.  Activity must be stopped and restarted to change the 
        /// class's behavior between these phases.  Getting the nics should function regardless of the state of stop/star, but
        /// will be faster if the class is started.
        /// </summary>
        public void Start()
        {
            // A second Start is a no-op. After Stop, _started is false, so Start creates a new
            // notification thread.
            if (_started)
            {
                return;
            }

            _stopping = false;

            _notifyThread = new Thread(this.NotifyProc);
            _notifyThread.Start();

            // The subscriptions and the watcher start come before _started is set, so GetNics
            // trusts the cache only once change notifications can clear it.
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkAddressChangedCallback);
            _registryWatcher.Start();
            _started = true;
        }

        /// <summary>
        /// Stop background threads that are running to support this class.
        /// </summary>
        public void Stop()
        {
            // The flags are set first: NotifyProc and the delayed-notification thread both poll
            // _stopping, and GetNics stops using the cache once _started is false.
            _started = false;
            _stopping = true;
            NetworkChange.NetworkAddressChanged -= NetworkAddressChangedCallback;
            _registryWatcher.Stop();
            // await the notification thread's completion.
            int loopCount = 0;
            // Up to 20 passes; the first does not sleep and the rest sleep 500 ms each, so Stop
            // waits at most about 9.5 seconds. Each pass calls PulseAll so NotifyProc's Wait
            // returns and it can see _stopping.
            while (null != _notifyThread && _notifyThread.IsAlive && loopCount < 20)
            {
                if (loopCount > 0)
                {
                    _logger.LogDebug("waiting for nic watcher notification thread to stop...");
                    Thread.Sleep(500);
                }
                loopCount++;
                lock (_notifyLock)
                {
                    Monitor.PulseAll(_notifyLock);
                }

                if (!_notifyThread.IsAlive)
                {
                    _notifyThread = null;
                }
            }
            if (null != _notifyThread && _notifyThread.IsAlive)
            {
                _logger.LogWarn("nic watcher notification thread failed to stop; process may hang");
            }
            LogInfo("Stopped adapter handler");
        }

        /// <summary>
        /// Sets a telemetry logger for this class.  NIC change notifications will be logged to this logger.
        /// If this method is called prior to Start(), then it's not necessary to enumerate Nics (for the purpose of telemetry
        /// gathering) and the notification of nic change is not necessary; if this method is called subsequent to Start(),
        /// a NIC enumeration will be done as part of the pulse logging so NIC changes that occurred prior to emabling telemetry logging
        /// may be logged with this call.
        /// </summary>
        /// <param name="tlogger"></param>
        public void SetTelemetryLogger(TelemetryLogging tlogger)
        {
            LogTrace("Entering SetTelemetryLogger");
            lock (NicWatcher.NicStateSyncObject)
            {
                // Enumerates only when no telemetry logger was set before, so replacing one logger
                // with another does not trigger a pass.
                bool doEnum = (null == _tlogger);
                _tlogger = tlogger;
                if (doEnum)
                {
                    // I want to log the current state; there's no other reason to call GetNics(), so
                    //  I throw away the result
                    INetworkInterface[] unused1;
                    bool unused2, unused4, unused5;
                    // Monitor locks are re-entrant, so the helper taking NicStateSyncObject again
                    // does not block. The helper writes to the new logger only if the adapter
                    // summary differs from the last latched one, or if nothing was latched yet.
                    GetNicsHelper(out unused1, out unused2, out unused4, out unused5);
                }
            }
            LogTrace("Exiting SetTelemetryLogger");
        }

        private bool IsLaterThanNow(DateTime test)
        {
            if (DateTime.Compare(test, DateTime.Now) > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Body of the notification thread. It waits on _notifyLock for a request, then runs every
        /// AdapterChangeEvent handler outside the lock, so CallbackHelper can record new requests
        /// meanwhile; it ends when it sees _stopping after a wake-up.
        /// </summary>
        private void NotifyProc(object data)
        {
            LogDebug("AdapterHandler notification thread started");
            while (!_stopping)
            {
                lock (_notifyLock)
                {
                    // A pulse that came while the handlers ran is not lost: it left this flag set.
                    bool notified = _notifyPending;
                    while (!notified)
                    {
                        try
                        {
                            LogTrace("waiting to notify...");
                            // Wait releases _notifyLock until some thread calls PulseAll. Any
                            // return from it counts as a request, including the wake-up that Stop
                            // sends.
                            Monitor.Wait(_notifyLock);
                            notified = true;
                            LogTrace("about to notify");
                        }
                        catch (SynchronizationLockException)
                        {
                        }
                        catch (ThreadInterruptedException)
                        {
                        }
                    }
                    // Cleared while the lock is still held, so only requests made after this point
                    // set it again.
                    _notifyPending = false;
                }
                // A request that arrives during the transition period is consumed without calling
                // handlers; the delayed thread started by CallbackHelper raises a fresh one once
                // the gate has passed.
                if (!_stopping)
                {
                    // don't notify if Pulse is currently activating or deactivating
                    if (PulseInTransition())
                    {
                        LogDebug("Pulse vpn is in transition; AdapterChangeEvent notifications are delayed");
                    }
                    else if (null != this.AdapterChangeEvent)
                    {
                        // Handlers are called one at a time, so an exception from one is logged
                        // and the rest still run.
                        foreach (Delegate del in this.AdapterChangeEvent.GetInvocationList())
                        {
                            try
                            {
                                AdapterChangeEventCallback callback = del as AdapterChangeEventCallback;
                                if (null != callback)
                                {
                                  callback();
                                }
                            }
                            catch (Exception ex)
                            {
                                LogError("Error in AdapterChangeEvent handler {0}: {1}", del.Method.Name, ex.Message);
                            }
                        }
                    }
                }
            }
            LogInfo("AdapterHandler notification thread complete");
        }

        /// <summary>
        /// Shared path for address-change and registry-change events. It drops the cache, stops the
        /// registry watches, re-enumerates and then always wakes NotifyProc. If this re-enumeration
        /// newly opened the transition gate, it also launches the delayed-notification thread.
        /// </summary>
        private void CallbackHelper(bool fromRegistryChange, bool delayCallback)
        {
            using (new ContextLog(_logger, "NicWatcher.CallbackHelper"))
            {
                bool changeOccurred = false;
                lock (NicStateSyncObject)
                {
                    // trigger a refresh on the next call to GetNics()
                    lock (_cacheLock)
                    {
                        if (null != _cachedNics)
                        {
                            // The old list is kept as _prevNics so GetNicsHelper can hand it back
                            // if the adapter summary turns out unchanged.
                            _prevNics = _cachedNics;
                        }
                        _cachedIgnoredNics = null;
                        _cachedNics = null;
                        // stop all registry monitoring in prep for the next nic change callback
                        // in addition to preventing pointless multiple updates, it is also possible
                        // that NetworkAddressChanged is called more frequently than
                        // NicWatcher.GetNics is called for higher performance callers, 
                        // so we don't want to keep 
                        foreach (string key in _watchedKeys)
                        {
                            _registryWatcher.StopWatchRegKey(key);
                        }
                        // GetNics re-adds the two watches the next time it refills the cache.
                        _watchedKeys.Clear();
                    }

                    //_nicsString is compared to the cached value when bypassing the cache
                    bool wasInTransition = PulseInTransition();
                    INetworkInterface[] unused;
                    bool unused1, unused2, inTransition;
                    // With the cache empty, a started GetNics enumerates again and reports the
                    // transition state from GetNicsHelper. changeOccurred is true only when the
                    // gate was closed before and this pass opened it; a flip inside an already
                    // open gate extends the gate but starts no new thread.
                    GetNics(out unused, out unused1, out unused2, out inTransition);
                    // notify if the change state has changed
                    changeOccurred = !wasInTransition && inTransition;
                }

                lock (_notifyLock)
                {
                    if (changeOccurred)
                    {
                        // Only one delayed thread runs at a time: a new one starts only when none
                        // exists or the last one has finished.
                        try
                        {
                            // it's a problem if the thread is closing, but is there a way to make sure the notification
                            // gets triggered only once?
                            if (null == _delayedNotificationThread || !_delayedNotificationThread.IsAlive)
                            {
                                _logger.LogInfo("launching delayed trigger thread for adapter change events");
                                // The thread polls every 100 ms. Monitor.Wait with a timeout
                                // releases NicStateSyncObject between checks so enumerations can
                                // proceed, and the loop ends once the gate has passed or Stop has
                                // been called.
                                _delayedNotificationThread = new Thread(() =>
                                {
                                    bool proceed = false;
                                    lock (NicStateSyncObject)
                                    {
                                        while (!proceed && !_stopping)
                                        {
                                            _logger.LogTrace("waiting on NicWatcher.NicStateSyncObject");
                                            Monitor.Wait(NicWatcher.NicStateSyncObject, 100);
                                            proceed = !PulseInTransition();
                                            if (proceed)
                                            {
                                                // The cache is emptied after the gate passes, so the
                                                // next GetNics reflects the settled adapters rather
                                                // than the ones read during the transition.
                                                this.InvalidateCache(AddressFamily.Unknown);
                                            }
                                        }
                                    }

                                    // This runs even when the loop ended because of Stop;
                                    // NotifyProc calls no handlers once _stopping is set.
                                    lock (_notifyLock)
                                    {
                                        _logger.LogInfo("raising delayed adapter change notification");
                                        _notifyPending = true;
                                        Monitor.PulseAll(_notifyLock);
                                    }
                                }
                                );
                                _delayedNotificationThread.Start();
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.LogTrace(e.Message);
                            // sloppy, but hang our thread for a while to avoid spamming the event log with a confusing thread exit message.
                            System.Threading.Thread.Sleep(5000);
                        }
                    }
                    // Every event wakes NotifyProc, which itself holds the handlers back while the
                    // gate is open.
                    _notifyPending = true;
                    Monitor.PulseAll(_notifyLock);
                }
            }
        }

        /// <summary>
        /// Subscribed to NetworkChange between Start and Stop, and called on a thread that
        /// NetworkChange supplies.
        /// </summary>
        private void NetworkAddressChangedCallback(object sender, EventArgs e)
        {
            LogTrace("network address change callback");
            bool activeOnESP = false;
            lock (_pulseLock)
            {
                activeOnESP = _pulseIsActive4 || _pulseIsActive6;
            }
            CallbackHelper(false, activeOnESP);
        }

        /// <summary>
        /// Reached through RegistryWatcher.KeyChangedEvent for the watched Interfaces keys.
        /// </summary>
        private void RegistryKeyChangeCallback(string changedKey)
        {
            LogTrace("network adapter settings changed");
            CallbackHelper(true, false);
        }

        /// <summary>
        /// Uncached enumeration with up to ten attempts, each retried after 100 ms on
        /// NetworkInformationException; if the enumeration call throws on every attempt, the result
        /// is null. It also sets the VPN flags, opens the transition gate on a flip and latches the
        /// result against _nicsString.
        /// </summary>
        private INetworkInterface[] GetNicsHelper(out INetworkInterface[] ignoredNics, out bool pulseIsActive4, out bool pulseIsActive6, out bool pulseInTransition)
        {
            using (new ContextLog(_logger, "NicWatcher.GetNicsHelper"))
            {
                lock (NicStateSyncObject)
                {
                    INetworkInterface[] nics = null;
                    int loopCount;
                    // ignoredNics stays empty when no attempt completes.
                    ignoredNics = new INetworkInterface[0];
                    pulseInTransition = PulseInTransition();
                    pulseIsActive4 = false;
                    pulseIsActive6 = false;
                    for (loopCount = 0; loopCount < 10; loopCount++)
                    {
                        try
                        {
                            // The vendor registry key is checked on each attempt. Without it, no
                            // adapter is checked for NameServerBackup and both flags stay false.
                            bool pulseInstalled = S_PulseIsInstalled();
                            DateTime now = DateTime.Now;
                            nics = _netAbstraction.GetAllNetworkInterfaces();
                            List<INetworkInterface> nicList = new List<INetworkInterface>(nics.Length);
                            List<INetworkInterface> ignoredList = new List<INetworkInterface>(nics.Length);
                            if (pulseInstalled)
                            {
                                foreach (INetworkInterface nic in nics)
                                {
                                    bool queryIPv6 = false;
                                    // An adapter counts as VPN-modified when its IPv4 Interfaces
                                    // subkey has NameServerBackup, or failing that its IPv6
                                    // subkey. The scan stops at the first such adapter, so a pass
                                    // sets at most one of the two flags.
                                    string regKeyRoot = string.Format("{0}{1}\\", IPv4InterfacesRegKeyPath, nic.Id);
                                    string nameServerBackup = RegistryReader.GetRegString(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, regKeyRoot, "NameServerBackup");
                                    if (null == nameServerBackup)
                                    {
                                        queryIPv6 = true;
                                        regKeyRoot = string.Format("{0}{1}\\", IPv6InterfacesRegKeyPath, nic.Id);
                                        nameServerBackup = RegistryReader.GetRegString(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, regKeyRoot, "NameServerBackup");
                                    }
                                    if (null != nameServerBackup)
                                    {
                                        if (queryIPv6)
                                        {
                                            pulseIsActive6 = true;
                                        }
                                        else
                                        {
                                            pulseIsActive4 = true;
                                        }
                                        break;
                                    }
                                }
                            }
                            // Partition by Id; with no ignore list, every adapter goes to nicList.
                            // The VPN check runs over all adapters, ignored ones included.
                            foreach (INetworkInterface nic in nics)
                            {
                                if (null == _ignoreList || !_ignoreList.Contains(nic.Id))
                                {
                                    nicList.Add(nic);
                                }
                                else
                                {
                                    ignoredList.Add(nic);
                                }
                            }

                            // So, the intent here is to detect a NIC that contains a special registry key that indicates it was 
                            // modified by Pulse VPN.  On vanilla machines, this key isn't present so these code paths are unused.
                            if (pulseInstalled)
                            {
                                foreach (INetworkInterface nic in nics)
                                {
                                    bool foundOnIPv4 = true;
                                    string regKeyRoot = string.Format("{0}{1}\\", IPv4InterfacesRegKeyPath, nic.Id);
                                    string nameServerBackup = RegistryReader.GetRegString(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, regKeyRoot, "NameServerBackup");
                                    if (null == nameServerBackup)
                                    {
                                        foundOnIPv4 = false;
                                        regKeyRoot = string.Format("{0}{1}\\", IPv6InterfacesRegKeyPath, nic.Id);
                                        nameServerBackup = RegistryReader.GetRegString(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, regKeyRoot, "NameServerBackup");
                                    }
                                    if (null != nameServerBackup)
                                    {
                                        if (foundOnIPv4)
                                        {
                                            pulseIsActive4 = true;
                                        }
                                        else
                                        {
                                            pulseIsActive6 = true;
                                        }
                                        break;
                                    }
                                }
                            }
                            // Only a completed pass replaces nics with the filtered list; break
                            // then ends the retry loop.
                            nics = nicList.ToArray();
                            ignoredNics = ignoredList.ToArray();
                            break;
                        }
                        catch (NetworkInformationException)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                    // check for pulse being active / inactive on either network stack.  
                    lock (_pulseLock)
                    {
                        // The flags are stored on every change, but the gate and its log lines
                        // follow only once _nicsString exists, so the first enumeration after
                        // construction never starts a transition.
                        if (_pulseIsActive4 != pulseIsActive4 || _pulseIsActive6 != pulseIsActive6)
                        {
                            // Pulse change ip-config settings back and forth rapidly after activating or deactivating.
                            // so use a "transition gate" mechanism to suppress AdapterChangeEvent notifications
                            // originating from the firing chain initiated by Pulse VPN's activation or deactivation.
                            _pulseIsActive4 = pulseIsActive4;
                            _pulseIsActive6 = pulseIsActive6;
                            if (null != _nicsString)
                            {
                                if (pulseIsActive4)
                                {
                                    _logger.LogInfo("Pulse vpn is activating on IPv4; beginning 5 second transition period (suspending adapter change events)");
                                }
                                else
                                {
                                    _logger.LogInfo("Pulse vpn is deactivating on IPv4; beginning 5 second transition period (suspending adapter change events)");
                                }
                                if (pulseIsActive6)
                                {
                                    _logger.LogInfo("Pulse vpn is activating on IPv6; beginning 5 second transition period (suspending adapter change events)");
                                }
                                else
                                {
                                    _logger.LogInfo("Pulse vpn is deactivating on IPv6; beginning 5 second transition period (suspending adapter change events)");
                                }
                                // Example: a flip found at time T keeps PulseInTransition true
                                // until T+5s, and a further flip found inside that window pushes
                                // the end out again.
                                _pulseTransitionGate = DateTime.Now.AddSeconds(5);
                                pulseInTransition = true;
                            }
                        }
                    }

                    // latch/return to cache the adapter
                    if (null != nics)
                    {
                        // use previous vs new is there's no meaningful difference
                        NetworkConfigTelemetry nct = new NetworkConfigTelemetry(_logger, nics);
                        // When a previous array exists and its summary string matches, that
                        // earlier array is returned as-is. The caller then sees the same
                        // reference, and no telemetry or change logging happens.
                        if (null != _prevNics && nct.nicString == _nicsString)
                        {
                            nics = _prevNics;
                        }
                        else
                        {
                            // generate a verbose diff
                            string diff = NetworkConfigTelemetry.GenerateVerboseDiff(nct.nicString, _nicsString);
                            if (null != _tlogger)
                            {
                                _tlogger.Log(nct.ToString(diff));
                            }
                           

                            if (!String.IsNullOrEmpty(_nicsString))
                            {
                                LogDebug("network change - old: {0}", _nicsString);
                            }

                            if (!String.IsNullOrEmpty(nct.nicString))
                            {
                                LogDebug("network change - new: {0}", nct.nicString);
                            }

                            if (!String.IsNullOrEmpty(diff))
                            {
                                LogDebug("network change - diff: {0}", diff);

                                // A non-empty diff counts as an adapter change that calls for a
                                // new device registration, queued through workThread.ScheduleTask
                                // when both collaborators are assigned.
                                if (this.workThread == null || this.deviceRegistration == null)
                                {
                                    _logger.LogDebug("Unable to call StartRegistration() in GetNicsHelper");
                                }
                                else
                                {
                                    _logger.LogDebug("Calling StartRegistration() in GetNicsHelper");
                                    this.workThread.ScheduleTask(delegate { this.deviceRegistration.workthread_StartRegistration(); }, "start registration", false);
                                }
                            }


                            // Latch the new state; later calls compare against this string and may
                            // hand back this array.
                            _nicsString = nct.nicString;
                            _prevNics = nics;
                            // verbose logging of adapter information.
                            _logger.LogTrace("enumerating system network interfaces...");
                            LogTrace("enumerating system network interfaces...");
                            foreach (INetworkInterface nic in nics)
                            {
                                LogTrace("nic enumeration: nic Id: '{0}', Name: '{1}', Description: '{2}', interface type: {3}",
                                    nic.Id, nic.Name, nic.Description, nic.NetworkInterfaceType);
                            }
                            // PulseIsActive takes _pulseLock, which nests inside
                            // NicStateSyncObject here as it does elsewhere.
                            if (PulseIsActive(AddressFamily.Unspecified))
                            {
                                LogTrace("note: Pulse vpn is active or is in transition");
                            }
                        }
                    }
                    return nics;
                }
            }
        }

        /// <summary>
        /// Empties the cache without touching the registry watches. It stamps the time so a GetNics
        /// that is already enumerating retries instead of caching a result read before this call.
        /// </summary>
        public void InvalidateCache(AddressFamily af)
        {
            using (new ContextLog(_logger, "NicWatcher.InvalidateCache"))
            {
                lock (_cacheLock)
                {
                    // trigger a refresh on the next call to GetNics()
                    if (null != _cachedNics)
                    {
                        _prevNics = _cachedNics;
                    }
                    _cachedIgnoredNics = null;
                    _cachedNics = null;
                    _cacheInvalidatedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Overload that discards the VPN state outputs.
        /// </summary>
        public INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics)
        {
            using (new ContextLog(_logger, "NicWatcher.GetNics(out INetworkIntervae[])"))
            {
                bool bogus1, bogus2, bogus3;
                return GetNics(out ignoredNics, out bogus1, out bogus2, out bogus3);
            }
        }


        /// <summary>
        /// Gets the nics of this system, and returns information about the state of Pulse VPN as well
        /// </summary>
        /// <param name="ignoredNics"></param>
        /// <param name="pulseIsActive4"></param>
        /// <param name="pulseIsActive6"></param>
        /// <param name="pulseInTransition"></param>
        /// <returns></returns>
        public INetworkInterface[] GetNics(out INetworkInterface[] ignoredNics, out bool pulseIsActive4, out bool pulseIsActive6, out bool pulseInTransition)
        {
            using (new ContextLog(_logger, "NicWatcher.GetNics(out INetworkInterface[], out bool, out bool, out bool)"))
            {
                pulseIsActive4 = false;
                pulseIsActive6 = false;

                bool needsCaching = false;
                INetworkInterface[] nics = null;
                INetworkInterface[] prevNics = null;
                lock (NicStateSyncObject)
                {
                    // With the watcher not running, nothing would clear a stale cache, so the
                    // cache is bypassed entirely.
                    if (!_started || !_registryWatcher.IsAlive)
                    {
                        LogDebug("NIC cache system not running, getting all NICs without using cache.");
                        return GetNicsHelper(out ignoredNics, out pulseIsActive4, out pulseIsActive6, out pulseInTransition);
                    }
                    // During the transition period every call re-enumerates, so callers see the
                    // adapters as they settle and any further flip extends the gate.
                    if (PulseInTransition())
                    {
                        LogDebug("pulse is in transition, getting all NICs without using cache.");
                        return GetNicsHelper(out ignoredNics, out pulseIsActive4, out pulseIsActive6, out pulseInTransition);
                    }
                    pulseInTransition = PulseInTransition();
                    // The cached path reports the stored flags; they are overwritten below if an
                    // enumeration happens.
                    lock (_pulseLock)
                    {
                        pulseIsActive4 = _pulseIsActive4;
                        pulseIsActive6 = _pulseIsActive6;
                    }

                    ignoredNics = null;
                    // retry if the cache was invalidated while the NICs were being read
                    for (int i = 0; i < 10; i++)
                    {
                        lock (_cacheLock)
                        {
                            needsCaching = (null == (_cachedNics));
                            if (needsCaching)
                            {
                                string ipv4Key = IPv4InterfacesRegKey;
                                // Watches are added only while refilling and only if not already
                                // listed; a key whose WatchRegKey call returns false is tried
                                // again on the next refill.
                                if (!_watchedKeys.Contains(ipv4Key) && _registryWatcher.WatchRegKey(ipv4Key))
                                {
                                    _watchedKeys.Add(ipv4Key);
                                }
                                string ipv6Key = IPv6InterfacesRegKey;
                                if (!_watchedKeys.Contains(ipv6Key) && _registryWatcher.WatchRegKey(ipv6Key))
                                {
                                    _watchedKeys.Add(ipv6Key);
                                }
                            }
                        }
                        // A filled cache ends the loop at once, including on the first pass.
                        if (!needsCaching)
                            break;
                        DateTime beginTime = DateTime.Now;
                        // Enumeration runs under NicStateSyncObject but not under _cacheLock, so
                        // SetIgnoreList or InvalidateCache can run meanwhile.
                        nics = GetNicsHelper(out ignoredNics, out pulseIsActive4, out pulseIsActive6, out pulseInTransition);
                        lock (_cacheLock)
                        {
                            // Example: enumeration begins at t0 and InvalidateCache runs at a
                            // later t1; _cacheInvalidatedAt is then not earlier than beginTime, so
                            // the loop goes again. After ten passes, the last result is kept
                            // anyway.
                            if (_cacheInvalidatedAt < beginTime)
                            {
                                break;
                            }
                        }
                    }

                    lock (_cacheLock)
                    {
                        // A null result leaves the cache as it was; the values returned are
                        // whatever the cache holds after this block.
                        if (null != nics)
                        {
                            _cachedNics = nics;
                        }
                        if (null != ignoredNics)
                        {
                            _cachedIgnoredNics = ignoredNics;
                        }
                        ignoredNics = _cachedIgnoredNics;
                        nics = _cachedNics;
                        prevNics = _prevNics;
                    }
                }

                if (needsCaching)
                {
                    LogTrace("Updated NIC cache with {0} NICs", null == nics ? 0 : nics.Length);

                    // simple position-dependent emit records
                    if (nics != prevNics)
                    {
                        EmitUmbrellaRecords(prevNics, nics);
                    }
                }
                return nics;
            }
        }

        private void EmitUmbrellaRecords(INetworkInterface[] prevNics, INetworkInterface[] nics)
        {
            INetworkInterface lost = null;
            INetworkInterface gained = null;
            if (lost == null && gained != null)
            {
                if (!String.IsNullOrEmpty(this.VPNHostname))
                {
                    _tlogger.Log(new HermesUpTelemetry(gained.Description, gained.Id, this.VPNHostname).ToString());
                }
            }
            else if (lost != null && gained == null)
            {
                _tlogger.Log(new HermesDownTelemetry().ToString());
            }
        }

        /// <summary>
        /// Copies the Ids into a new set, so duplicates collapse and later changes to the caller's
        /// collection have no effect; null removes the ignore list. The cache is cleared and
        /// stamped so the next GetNics, or one already enumerating, applies the new list.
        /// </summary>
        public void SetIgnoreList(IEnumerable<string> nicsToIgnore)
        {
            HashSet<string> hs = null;
            if (null != nicsToIgnore)
            {
                hs = new HashSet<string>();
                foreach (string id in nicsToIgnore)
                {
                    hs.Add(id);
                }
            }
            lock (_cacheLock)
            {
                _ignoreList = hs;
                _cachedNics = null;
                _cachedIgnoredNics = null;
                _cacheInvalidatedAt = DateTime.Now;
            }
        }

        /// <summary>
        /// Returns a fresh list, or null when no ignore list is set; its order follows HashSet
        /// enumeration and need not match the order given to SetIgnoreList.
        /// </summary>
        public List<string> GetIgnoreList()
        {
            HashSet<string> ignoreList = null;
            lock (_cacheLock)
            {
                ignoreList = _ignoreList;
            }
            List<string> lst = null;
            if (null != ignoreList)
            {
                lst = new List<string>();
                foreach (string s in ignoreList)
                {
                    lst.Add(s);
                }
            }
            return lst;
        }

        /// <summary>
        /// Static and public, so every instance and any outside code that synchronises on it share
        /// one lock; GetNics, GetNicsHelper, CallbackHelper and SetTelemetryLogger hold it while
        /// touching the latched adapter state.
        /// </summary>
        public static readonly object NicStateSyncObject = new object();
        /// <summary>
        /// Tries the 32-bit registry view first, then the 64-bit one. Any key it opens is closed
        /// straight away, since only the key's existence decides the result.
        /// </summary>
        private static bool S_PulseIsInstalled()
        {
            UIntPtr pulseKey = RegistryReader.OpenRegKey32(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Pulse Secure", false);
            if (UIntPtr.Zero == pulseKey)
            {
                pulseKey = RegistryReader.OpenRegKey64(RegistryReader.RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Pulse Secure", false);
            }
            if (UIntPtr.Zero != pulseKey)
            {
                RegistryReader.RegCloseKey(pulseKey);
            }
            return UIntPtr.Zero != pulseKey;
        }
    }
}
