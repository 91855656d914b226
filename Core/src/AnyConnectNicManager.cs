/*
 * Keeps the DNS redirection settings handed to the VPN client through the callback's
 * ChangeDnsRedirection, separately for IPv4 and IPv6: whether redirection is on, the
 * dnscrypt-proxy pids to exempt, its resolvers and its allowlist. SetDnsCryptProxyDetails and
 * SetDnsCryptProxyStopped edit the live settings. EnsureNicState and RestoreNicDefaults switch the
 * stored choice through NotifyStartDnsRedirection and NotifyStopDnsRedirection. Each of these
 * compares the live settings with the last ones sent and skips the callback when they match; the
 * start and stop paths also need the previous call to have succeeded. Adapter lists come from the
 * watcher and per-adapter defaults from a NicDefaultsStore, and those defaults are handed to the
 * three redirection events.
 */
using static Core.DnsCryptProxy;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Runtime;
namespace Core
{
    class AnyConnectNicManager : INicManager
    {
        /// <summary>
        /// Receives every redirection change; the code treats a ChangeDnsRedirection status of 0 as
        /// success and any other value as failure.
        /// </summary>
        private IAnyConnectAPICallback _callback;

        private INetworkAbstraction _net;

        private bool _supportIPv4;

        private bool _supportIPv6;

        private int _dnsConflictIntervalMillis;

        private int _dnsConflictThreshold;

        private ILogging _logging;

        /// <summary>
        /// Supplies the adapter lists, the pulse state and the per-family cache that UpdateNicCache
        /// invalidates.
        /// </summary>
        private INicWatcher _nicWatcher;

        private string _workingDirectory;

        /// <summary>
        /// Holds the per-adapter defaults read by GetNicDefaults and refreshed by UpdateNicCache;
        /// the constructor builds it from the same network abstraction and watcher.
        /// </summary>
        private readonly NicDefaultsStore _defaultsStore;

        /// <summary>
        /// Live IPv4 settings, edited by the SetDnsCryptProxy methods and the notify methods and
        /// compared with _lastIpv4Details to decide whether the VPN client must be told.
        /// </summary>
        private AnyConnectDnsRedirectionDetails _ipv4Details;

        private AnyConnectDnsRedirectionDetails _ipv6Details;

        /// <summary>
        /// What was last sent to the VPN client for IPv4, stored through Copy(); null until the
        /// first IPv4 notification.
        /// </summary>
        private AnyConnectDnsRedirectionDetails _lastIpv4Details;

        private AnyConnectDnsRedirectionDetails _lastIpv6Details;

        /// <summary>
        /// Set when the last start or stop notification for IPv4 returned a non-zero status; while
        /// it is set, those two notify methods resend even if the settings equal the last ones
        /// sent. The SetDnsCryptProxy methods neither read nor write it.
        /// </summary>
        private volatile bool _previousIPv4RedirectionFailed;
        
        private volatile bool _previousIPv6RedirectionFailed;

        /// <summary>
        /// Changed only after a successful notification; GetCurrentRedirectionChoice reports it and
        /// EnsureNicState uses it as the starting point for its events.
        /// </summary>
        private DnsRedirectionChoice _choiceV4;

        private DnsRedirectionChoice _choiceV6;

        /// <summary>
        /// Raised before the notification, and only when adapter defaults were gathered for a
        /// choice that actually changes.
        /// </summary>
        public event BeforeRedirectionChangeCallback BeforeRedirectionChangeEvent;

        public event RedirectionChangeAppliedCallback RedirectionChangeAppliedEvent;

        public event RedirectionChangeFailedCallback RedirectionChangeFailedEvent;

        public bool PulseIsActive(AddressFamily family)
        {
            return this._nicWatcher.PulseIsActive(family);
        }

        public bool PulseInTransition()
        {
            return this._nicWatcher.PulseInTransition();
        }

        public AnyConnectNicManager(ILogging logging, INetworkAbstraction networkAbstraction, NicWatcher nicWatcher, string workingDirectory, bool supportIPv4, bool supportIPv6, int dnsConflictIntervalMillis, int dnsConflictThreshold, IAnyConnectAPICallback callback)
        {
            // The wrapped logger is also handed to the defaults store below, so messages from both
            // carry the same prefix.
            this._logging = new LogWrapper(logging, "Nic Manager: ");
            this._net = networkAbstraction;
            this._nicWatcher = nicWatcher;
            this._workingDirectory = workingDirectory;
            this._supportIPv4 = supportIPv4;
            this._supportIPv6 = supportIPv6;
            this._dnsConflictIntervalMillis = dnsConflictIntervalMillis;
            this._dnsConflictThreshold = dnsConflictThreshold;
            this._callback = callback;

            // Both families start at UseDefault, so a first EnsureNicState call asking for
            // UseLocalhost counts as a change and can raise events.
            this._choiceV4 = DnsRedirectionChoice.UseDefault;
            this._choiceV6 = DnsRedirectionChoice.UseDefault;
            
            this._previousIPv4RedirectionFailed = false;
            this._previousIPv6RedirectionFailed = false;

            // No notification has been sent yet, so the first notify call for each family compares
            // the live settings against null.
            this._lastIpv4Details = null;
            this._lastIpv6Details = null;

            this._ipv4Details = new AnyConnectDnsRedirectionDetails();
            this._ipv6Details = new AnyConnectDnsRedirectionDetails();

            // Created last because it takes the wrapped logger assigned above.
            this._defaultsStore = new NicDefaultsStore(this._logging, workingDirectory, this._net, nicWatcher, supportIPv4, supportIPv6);
        }

        public DnsRedirectionChoice GetCurrentRedirectionChoice(AddressFamily af)
        {
            // Only the two IP families have a stored choice; any other family reports UseDefault.
            if (AddressFamily.InterNetwork == af)
            {
                return this._choiceV4;
            }
            else if (AddressFamily.InterNetworkV6 == af)
            {
                return this._choiceV6;
            }
            return DnsRedirectionChoice.UseDefault;
        }

        public List<NicInfo> BuildActiveNicInfos(AddressFamily af, out bool someNicsWereIgnored)
        {
            INetworkInterface[] ignoredNics;
            INetworkInterface[] allNics = this._nicWatcher.GetNics(out ignoredNics);
            // True only when the watcher returned a non-null, non-empty ignored array; that array
            // is not used further.
            someNicsWereIgnored = (ignoredNics != null && ignoredNics.Length != 0);
            return this.BuildNicInfos(allNics, af);
        }

        public List<NicInfo> BuildNicInfos(INetworkInterface[] nics, AddressFamily af)
        {
            // Only adapters NicUtils reports as active become entries, and the list is sized to
            // that count up front.
            INetworkInterface[] activeNics = NicUtils.FilterForActiveNics(nics, AddressFamily.InterNetwork, false);
            List<NicInfo> list = new List<NicInfo>(activeNics.Length);
            for (int i = 0; i < activeNics.Length; i++)
            {
                INetworkInterface nic = activeNics[i];
                NicInfo item = new NicInfo
                {
                    details = new NicDetails(this._logging, this._net, nic, AddressFamily.InterNetwork),
                    unicastAddresses = NicUtils.GetUnicastAddresses(nic, AddressFamily.InterNetwork)
                };
                list.Add(item);
            }
            return list;
        }

        public bool EnsureNicState(AddressFamily af, DnsRedirectionChoice choice, out bool foundWeirdNics)
        {
            foundWeirdNics = false;

            // Read before anything changes; it is the 'from' value of all three events and decides
            // whether adapter defaults are gathered.
            DnsRedirectionChoice fromChoice = this.GetCurrentRedirectionChoice(af);
            NicDetails[] targetNicDetails = null;
            // Defaults are gathered only when the choice really changes and at least one event has
            // a subscriber; otherwise targetNicDetails stays null and any event raised below
            // receives null.
            if (fromChoice != choice)
            {
                if (this.RedirectionChangeAppliedEvent != null
                    || this.BeforeRedirectionChangeEvent != null
                    || this.RedirectionChangeFailedEvent != null
                    )
                {
                    INetworkInterface[] ignoredNics;
                    INetworkInterface[] activeNics = NicUtils.FilterForActiveNics(this._nicWatcher.GetNics(out ignoredNics), af, false);
                    List<NicDetails> list = new List<NicDetails>(activeNics.Length);
                    for (int i = 0; i < activeNics.Length; i++)
                    {
                        INetworkInterface nic = activeNics[i];
                        // Active adapters with no stored defaults for this family are left out, so
                        // the array can be shorter than the adapter count.
                        NicDetails nicDefaults = this.GetNicDefaults(af, nic.Id);
                        if (nicDefaults != null)
                        {
                            list.Add(nicDefaults);
                        }
                    }
                    targetNicDetails = list.ToArray();

                    if (this.BeforeRedirectionChangeEvent != null)
                    {
                        this.BeforeRedirectionChangeEvent(af, fromChoice, choice, targetNicDetails);
                    }
                }                     
            }

            DnsRedirectionChoice oldChoice = fromChoice;
            bool ret = false;
            // Only UseDefault and UseLocalhost lead to a notification; any other choice leaves ret
            // false, so the stored choice is kept and the failed event fires. Example: asking IPv4
            // for UseLocalhost before any proxy pid has been set makes NotifyStartDnsRedirection
            // return false, so _choiceV4 stays UseDefault.
            if (choice == DnsRedirectionChoice.UseDefault)
            {
                ret = this.NotifyStopDnsRedirection(af);
            }
            else if (choice == DnsRedirectionChoice.UseLocalhost)
            {
                ret = this.NotifyStartDnsRedirection(af);
            }
            // The choice is stored only after the VPN client accepted it, or the same settings
            // were already in force, so a failure leaves the old choice for the next attempt to
            // compare against.
            if (ret)
            {
                if (System.Net.Sockets.AddressFamily.InterNetwork == af)
                {
                    this._choiceV4 = choice;
                }
                else if (System.Net.Sockets.AddressFamily.InterNetworkV6 == af)
                {
                    this._choiceV6 = choice;
                }

                DnsRedirectionChoice newChoice = this.GetCurrentRedirectionChoice(af);

                // Raised on every success, even when the choice did not change; targetNicDetails
                // is then null.
                if (this.RedirectionChangeAppliedEvent != null)
                {
                    this.RedirectionChangeAppliedEvent(af, oldChoice, newChoice, targetNicDetails);
                }
            }
            else if (this.RedirectionChangeFailedEvent != null)
            {
                this.RedirectionChangeFailedEvent(af, fromChoice, choice, targetNicDetails);
            }

            return ret;
        }

        /// <summary>
        /// Returns the ids of the active adapters, and in activeIgnoredNics those of the active
        /// adapters that the watcher ignores.
        /// </summary>
        public List<string> GetActiveNicIds(AddressFamily af, out List<string> activeIgnoredNics)
        {
            INetworkInterface[] ignoredNics;
            // Both arrays pass through the same activity filter, so an ignored adapter that is not
            // active is not reported.
            INetworkInterface[] activeNics = NicUtils.FilterForActiveNics(this.GetAllNics(out ignoredNics), af, false);
            ignoredNics = NicUtils.FilterForActiveNics(ignoredNics, af, false);
            List<string> list = new List<string>(activeNics.Length);
            for (int i = 0; i < activeNics.Length; i++)
            {
                INetworkInterface nic = activeNics[i];
                list.Add(nic.Id);
            }
            activeIgnoredNics = new List<string>(ignoredNics.Length);
            for (int i = 0; i < ignoredNics.Length; i++)
            {
                INetworkInterface nic = ignoredNics[i];
                activeIgnoredNics.Add(nic.Id);
            }
            return list;
        }

        public INetworkInterface[] GetAllNics(out INetworkInterface[] ignoredNics)
        {
            return this._nicWatcher.GetNics(out ignoredNics);
        }

        public NicDetails GetNicDefaults(AddressFamily af, string id)
        {
            // Families other than IPv4 and IPv6 have no defaults and get null.
            if (System.Net.Sockets.AddressFamily.InterNetwork == af)
            {
                return this._defaultsStore.GetNicDefaultsV4(id);
            }
            else if (System.Net.Sockets.AddressFamily.InterNetworkV6 == af)
            {
                return this._defaultsStore.GetNicDefaultsV6(id);
            }

            return null;
        }

        public List<string> GetUnifiedDnsSuffixList(IEnumerable<INetworkInterface> nics, AddressFamily af = AddressFamily.Unspecified)
        {
            // Holding NicWatcher.NicStateSyncObject keeps the suffix query from running at the
            // same time as other code that holds that lock.
            lock (Core.NicWatcher.NicStateSyncObject)
            {
                return this._net.GetUnifiedDnsSuffixList(_logging, nics, af);
            }
        }

        public void InvalidatedDNSSuffixListCache(AddressFamily af)
        {
            this._net.InvalidatedDNSSuffixListCache(af);
        }        

        /// <summary>
        /// Stops redirection for one family. The VPN client is always notified, and a success
        /// stores the default choice; events fire only when a non-default choice was active and
        /// at least one event had a subscriber.
        /// </summary>
        public bool RestoreNicDefaults(AddressFamily af)
        {
            // Defaults are gathered only when a non-default choice is active and an event has a
            // subscriber; when the family is already at UseDefault, targetNicDetails stays null.
            DnsRedirectionChoice fromChoice = this.GetCurrentRedirectionChoice(af);
            NicDetails[] targetNicDetails = null;
            if (fromChoice != DnsRedirectionChoice.UseDefault)
            {
                if (this.RedirectionChangeAppliedEvent != null
                   || this.BeforeRedirectionChangeEvent != null
                   || this.RedirectionChangeFailedEvent != null
                   )
                {
                    INetworkInterface[] ignoredNics;
                    INetworkInterface[] activeNics = NicUtils.FilterForActiveNics(this._nicWatcher.GetNics(out ignoredNics), af, false);
                    List<NicDetails> list = new List<NicDetails>(activeNics.Length);
                    for (int i = 0; i < activeNics.Length; i++)
                    {
                        INetworkInterface nic = activeNics[i];
                        NicDetails nicDefaults = this.GetNicDefaults(af, nic.Id);
                        if (nicDefaults != null)
                        {
                            list.Add(nicDefaults);
                        }
                    }
                    targetNicDetails = list.ToArray();

                    if (this.BeforeRedirectionChangeEvent != null)
                    {
                        this.BeforeRedirectionChangeEvent(af, fromChoice, DnsRedirectionChoice.UseDefault, targetNicDetails);
                    }
                }                     
            }

            DnsRedirectionChoice oldChoice = fromChoice;
            // Called whatever fromChoice is, though NotifyStopDnsRedirection itself skips the
            // callback when the stop settings were already delivered successfully.
            bool ret = this.NotifyStopDnsRedirection(af);

            // Example: with IPv6 already at UseDefault and a callback status of 5, ret is false
            // and targetNicDetails is null, so no event is raised and false is returned.
            if (ret || null != targetNicDetails)
            { 
                if (ret)
                {
                    if (System.Net.Sockets.AddressFamily.InterNetwork == af)
                    {
                        this._choiceV4 = DnsRedirectionChoice.UseDefault;
                    }
                    else if (System.Net.Sockets.AddressFamily.InterNetworkV6 == af)
                    {
                        this._choiceV6 = DnsRedirectionChoice.UseDefault;
                    }

                    if (this.RedirectionChangeAppliedEvent != null && null != targetNicDetails)
                    {
                        this.RedirectionChangeAppliedEvent(af, oldChoice, DnsRedirectionChoice.UseDefault, targetNicDetails);
                    }
                }
                else if (this.RedirectionChangeFailedEvent != null)
                {
                    this.RedirectionChangeFailedEvent(af, fromChoice, DnsRedirectionChoice.UseDefault, targetNicDetails);
                }
            }

            return ret;
        }

        public void RestoreNicDefaults(string nicId, bool force)
        {
        }

        public void RestoreNicDefaults(string nicId, bool force, AddressFamily af)
        {
        }

        private bool NotifyStopDnsRedirection(AddressFamily af)
        {
            if (System.Net.Sockets.AddressFamily.InterNetwork == af)
            {
                this._ipv4Details.redirect = false;
                // When these settings were already delivered successfully, nothing is sent and
                // true is returned as if the call had been made.
                if (this._ipv4Details.Equals(this._lastIpv4Details) 
                    && !this._previousIPv4RedirectionFailed)
                {
                    return true;
                }

                this._logging.LogInfo("notifying AnyConnect to stop dns redirction for IPv4", new object[0]);

                // The live settings and _lastIpv4Details are updated before the callback, so after
                // a failure they compare equal and only _previousIPv4RedirectionFailed makes the
                // next call resend.
                this._lastIpv4Details = this._ipv4Details.Copy();
                // A stop sends empty allowlist and resolver arrays but still passes the current
                // proxy pids.
                int status = this._callback.ChangeDnsRedirection(af, false, new string[0], this._ipv4Details.ignorePids.ToArray(), new string[0]);
                if (status != 0)
                {
                    this._logging.LogError("failed to disable dns redirection for IPv4; error code {0}", new object[] { status });
                }
                else
                {
                    this._logging.LogTrace("disabled dns redirection for IPv4", new object[0]);
                }

                // Recording the outcome lets the next IPv4 start or stop retry even when the
                // settings have not changed.
                this._previousIPv4RedirectionFailed = (status != 0);
                return (status == 0);
            }
            else if (System.Net.Sockets.AddressFamily.InterNetworkV6 == af)
            {
                // Follows the same steps as the IPv4 branch, using the IPv6 settings and failure
                // flag.
                this._ipv6Details.redirect = false;
                if (this._ipv6Details.Equals(this._lastIpv6Details)
                    && !this._previousIPv6RedirectionFailed)
                {
                    return true;
                }

                this._logging.LogInfo("notifying AnyConnect to stop dns redirction for IPv6", new object[0]);

                this._lastIpv6Details = this._ipv6Details.Copy();
                int status = this._callback.ChangeDnsRedirection(af, false, new string[0], this._ipv6Details.ignorePids.ToArray(), new string[0]);
                if (status != 0)
                {
                    this._logging.LogError("failed to disable dns redirection for IPv6; error code {0}", new object[] { status });
                }
                else
                {
                    this._logging.LogTrace("disabled dns redirection for IPv6", new object[0]);
                }

                this._previousIPv6RedirectionFailed = (status != 0);
                return (status == 0);
            }
            else
            {
                // Families other than IPv4 and IPv6 are logged and reported as a failure.
                this._logging.LogError("unsupported AddressFamily: {0}", new object[] { af });
            }

            return false;
        }

        /// <summary>
        /// Formats a list as comma-separated values in brackets for debug logs; for example, pids
        /// 4321 and 88 give "[4321,88]" and an empty list gives "[]".
        /// </summary>
        private static string ToLogString(List<uint> array)
        {
            StringBuilder ret = new StringBuilder();

            ret.Append('[');

            bool first = true;
            foreach(var entry in array)
            {
                if (!first)
                {
                    ret.Append(',');
                }

                first = false;
                ret.Append(entry);
            }

            ret.Append(']');

            return ret.ToString();
        }

        /// <summary>
        /// Uses the same format for strings; entries are not quoted, so a value that contains a
        /// comma reads like two values.
        /// </summary>
        private static string ToLogString(List<string> array)
        {
            StringBuilder ret = new StringBuilder();

            ret.Append('[');

            bool first = true;
            foreach (var entry in array)
            {
                if (!first)
                {
                    ret.Append(',');
                }

                first = false;
                ret.Append(entry);
            }

            ret.Append(']');

            return ret.ToString();
        }

        private bool NotifyStartDnsRedirection(AddressFamily af)
        {
            int status = 1;

            if (System.Net.Sockets.AddressFamily.InterNetwork == af)
            {
                // Starting needs at least one exempt proxy pid. With an empty list the method
                // returns false without contacting the VPN client, so SetDnsCryptProxyDetails must
                // have run for this family first.
                if (this._ipv4Details.ignorePids.Count == 0)
                {
                    return false;
                }

                // Set before the comparison, so a repeated start with the same pids, allowlist and
                // resolvers after a successful start returns true without a callback.
                this._ipv4Details.redirect = true;
                if (this._ipv4Details.Equals(this._lastIpv4Details)
                    && !this._previousIPv4RedirectionFailed)
                {
                    return true;
                }

                this._logging.LogInfo("notifying AnyConnect to start dns redirction for IPv4 (or updating redirect configuration)", new object[0]);
                this._logging.LogDebug("ipv4 redirection config: redirect: {0}; pids: {1}; allowlist: {2}", new object[] { 
                                true,
                                ToLogString(this._ipv4Details.ignorePids), 
                                ToLogString(this._ipv4Details.allowlist) 
                                });

                this._lastIpv4Details = this._ipv4Details.Copy();
                // Unlike a stop, a start passes the allowlist, pids and resolvers that
                // SetDnsCryptProxyDetails stored.
                status = this._callback.ChangeDnsRedirection(af, 
                                true, 
                                this._ipv4Details.allowlist.ToArray(), 
                                this._ipv4Details.ignorePids.ToArray(),
                                this._ipv4Details.resolvers.ToArray()
                                );
                if (status != 0)
                {
                    this._logging.LogError("failed to redirect dns for IPv4; error code {0}", new object[] { status });
                }
                else
                {
                    this._logging.LogTrace("started or modified dns redirection for IPv4", new object[0]);
                }

                this._previousIPv4RedirectionFailed = (status != 0);
                return (status == 0);
            }
            else if (System.Net.Sockets.AddressFamily.InterNetworkV6 == af)
            {
                // The IPv6 branch follows the IPv4 rules, using the IPv6 settings and failure
                // flag.
                if (this._ipv6Details.ignorePids.Count == 0)
                {
                    return false;
                }

                this._ipv6Details.redirect = true;
                if (this._ipv6Details.Equals(this._lastIpv6Details)
                    && !this._previousIPv6RedirectionFailed)
                {
                    return true;
                }

                this._logging.LogInfo("notifying AnyConnect to start dns redirction for IPv6 (or updating redirect configuration)", new object[0]);
                this._logging.LogDebug("ipv6 redirection config: redirect: {0}; pids: {1}; allowlist: {2}", new object[] { 
                                true,
                                ToLogString(this._ipv6Details.ignorePids), 
                                ToLogString(this._ipv6Details.allowlist) 
                                });


                this._lastIpv6Details = this._ipv6Details.Copy();
                status = this._callback.ChangeDnsRedirection(af, 
                                true, 
                                this._ipv6Details.allowlist.ToArray(),
                                this._ipv6Details.ignorePids.ToArray(), 
                                this._ipv6Details.resolvers.ToArray()
                                );
                if (status != 0)
                {
                    this._logging.LogError("failed to redirect dns for IPv6; error code {0}", new object[] { status });
                }
                else
                {
                    this._logging.LogTrace("started or modified dns redirection for IPv6", new object[0]);
                }

                this._previousIPv6RedirectionFailed = (status != 0);
                return (status == 0);

            }
            else
            {
                this._logging.LogError("unsupported AddressFamily: {0}", new object[] { af });
            }

            return false;
        }

        public bool SetDnsCryptProxyStopped(AddressFamily af)
        {
            if (System.Net.Sockets.AddressFamily.InterNetwork == af)
            {
                // Redirect and the pid list are cleared together, so a later
                // NotifyStartDnsRedirection for this family returns false until new proxy details
                // are set.
                this._ipv4Details.redirect = false;
                this._ipv4Details.ignorePids.Clear();

                // Unlike the notify methods, this compares the settings only and leaves the
                // failure flag as it is.
                if (this._ipv4Details.Equals(this._lastIpv4Details))
                {
                    return true;
                }

                this._lastIpv4Details = this._ipv4Details.Copy();
                this._logging.LogDebug("notifying AnyConnect that we're stopping IPv4 dnscrypt-proxy", new object[0]);
                // Sends the current settings: redirect is off and the pid list is empty, while the
                // allowlist and resolvers are kept.
                bool ret = this._callback.ChangeDnsRedirection(af, 
                    this._ipv4Details.redirect, 
                    this._ipv4Details.allowlist.ToArray(), 
                    this._ipv4Details.ignorePids.ToArray(),
                    this._ipv4Details.resolvers.ToArray()) == 0;
                this._logging.LogDebug("notification {0}", new object[] { ret ? "succeeded" : "failed" });
                return ret;
            }
            else if (System.Net.Sockets.AddressFamily.InterNetworkV6 == af)
            {
                this._ipv6Details.redirect = false;
                this._ipv6Details.ignorePids.Clear();

                if (this._ipv6Details.Equals(this._lastIpv6Details))
                {
                    return true;
                }

                this._lastIpv6Details = this._ipv6Details.Copy();
                this._logging.LogDebug("notifying AnyConnect that we're stopping IPv6 dnscrypt-proxy", new object[0]);
                bool ret = this._callback.ChangeDnsRedirection(af, 
                    this._ipv6Details.redirect, 
                    this._ipv6Details.allowlist.ToArray(), 
                    this._ipv6Details.ignorePids.ToArray(),
                    this._ipv6Details.resolvers.ToArray()) == 0;
                this._logging.LogDebug("notification {0}", new object[] { ret ? "succeeded" : "failed" });
                return ret;
            }

            // Any other family has nothing to stop and reports success.
            return true;
        }
                
        public bool SetDnsCryptProxyDetails(AddressFamily af, uint pid, ExecutionParameters executionParams)
        {

            // Resolvers from every resolv.conf entry are joined in order; for example, entries
            // with two and zero resolvers give a list of two.
            List<string> resolvers = new List<string>();

            foreach(ResolvConfBits resolvConf in executionParams.resolvConfContent)
            {
                if (resolvConf.resolvers.Length > 0)
                {
                    resolvers.AddRange(resolvConf.resolvers);
                }
            }

            // Built once, before the family check, and used by whichever branch runs.
            List<string> allowlist = executionParams.BuildProxyAllowlist(this._logging);

            if (System.Net.Sockets.AddressFamily.InterNetwork == af)
            {
                // The pid list is replaced rather than appended to, so afterwards it holds exactly
                // this one proxy pid.
                this._ipv4Details.ignorePids.Clear();
                this._ipv4Details.ignorePids.Add(pid);

                this._ipv4Details.resolvers.Clear();
                this._ipv4Details.resolvers.AddRange(resolvers);

                this._ipv4Details.allowlist.Clear();
                this._ipv4Details.allowlist.AddRange(allowlist);

                // The redirect flag is left as it is. While redirection is on, a new pid, resolver
                // list or allowlist reaches the VPN client at once with redirect still true; while
                // it is off, the same data is sent with redirect false.
                if (this._ipv4Details.Equals(this._lastIpv4Details))
                {
                    return true;
                }

                this._lastIpv4Details = this._ipv4Details.Copy();
                this._logging.LogDebug("notifying AnyConnect of a change to the IPv4 dnscrypt-proxy pid (new pid is {0})", new object[] { pid});
                bool ret = this._callback.ChangeDnsRedirection(af, 
                    this._ipv4Details.redirect, 
                    this._ipv4Details.allowlist.ToArray(), 
                    this._ipv4Details.ignorePids.ToArray(),
                    this._ipv4Details.resolvers.ToArray()) == 0;
                this._logging.LogDebug("notification {0}", new object[] { ret ? "succeeded" : "failed" });
                return ret;
            }
            else if (System.Net.Sockets.AddressFamily.InterNetworkV6 == af)
            {
                // The IPv6 branch follows the IPv4 steps: the pid list is replaced, resolvers and
                // allowlist are overwritten, and the callback runs only when the result differs
                // from what was last sent.
                this._ipv6Details.ignorePids.Clear();
                this._ipv6Details.ignorePids.Add(pid);

                this._ipv6Details.resolvers.Clear();
                this._ipv6Details.resolvers.AddRange(resolvers);

                this._ipv6Details.allowlist.Clear();
                this._ipv6Details.allowlist.AddRange(allowlist);

                if (this._ipv6Details.Equals(this._lastIpv6Details))
                {
                    return true;
                }

                this._lastIpv6Details = this._ipv6Details.Copy();
                this._logging.LogDebug("notifying AnyConnect of a change to the IPv6 dnscrypt-proxy pid (new pid is {0})", new object[] { pid });
                bool ret = this._callback.ChangeDnsRedirection(af, 
                    this._ipv6Details.redirect, 
                    this._ipv6Details.allowlist.ToArray(),
                    this._ipv6Details.ignorePids.ToArray(),
                    this._ipv6Details.resolvers.ToArray()) == 0;
                this._logging.LogDebug("notification {0}", new object[] { ret ? "succeeded" : "failed" });
                return ret;
            }

            // Other families return false, after the resolvers and allowlist have already been
            // built.
            return false;
        }

        public NicDefaultsStore GetNicDefaultsStore()
        {
            return null;
        }

        public DnsRedirectionChoice GetRedirectionChoice(string id, AddressFamily af)
        {
            return DnsRedirectionChoice.Unknown;
        }

        public bool UpdateNicCache(AddressFamily af)
        {
            // The watcher's cache is invalidated for this family first; the store's refresh takes
            // no family, and its result is returned.
            this._nicWatcher.InvalidateCache(af);
            return this._defaultsStore.UpdateNicCache();
        }

        public void FinalRestoreNicDefaults()
        {
            // IPv4 is restored before IPv6 and both results are discarded, so a failure for one
            // family does not prevent the attempt for the other.
            this.RestoreNicDefaults(System.Net.Sockets.AddressFamily.InterNetwork);
            this.RestoreNicDefaults(System.Net.Sockets.AddressFamily.InterNetworkV6);
        }
    }
}
