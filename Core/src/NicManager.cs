using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Core {
  public class NicManager : INicManager {
    private readonly NicDefaultsStore _defaultsStore;

    private readonly int _dnsConflictIntervalMillis;
    private readonly int _dnsConflictThreshold;

    private readonly ILogging _log;
    private readonly INetworkAbstraction _net;
    private readonly INicWatcher _nicWatcher;

    public readonly bool _supportIPv4;
    public readonly bool _supportIPv6;

    private DnsRedirectionChoice _choiceV4;
    private DnsRedirectionChoice _choiceV6;

    public event BeforeRedirectionChangeCallback BeforeRedirectionChangeEvent;
    public event RedirectionChangeAppliedCallback RedirectionChangeAppliedEvent;
    public event RedirectionChangeFailedCallback RedirectionChangeFailedEvent;

    public static Dictionary<string,  Dictionary<AddressFamily, DnsRedirectionChoice>> DnsRedirectionChoices = new Dictionary<string, Dictionary<AddressFamily, DnsRedirectionChoice>>();

    public static DnsRedirectionChoice GetRedirectionChoice(string id, AddressFamily af) {
      DnsRedirectionChoice choice = DnsRedirectionChoice.Unknown;
      if (DnsRedirectionChoices != null && DnsRedirectionChoices.ContainsKey(id)) {
        Dictionary<AddressFamily, DnsRedirectionChoice> map = DnsRedirectionChoices[id];
        if (map.ContainsKey(af)) {
          choice = map[af];
        }
      }
      return choice;
    }

    public DnsRedirectionChoice GetCurrentRedirectionChoice(AddressFamily af) {
      lock (NicWatcher.NicStateSyncObject) {
        if (af == AddressFamily.InterNetwork) {
          return _choiceV4;
        }
        if (af == AddressFamily.InterNetworkV6) {
          return _choiceV6;
        }
        return DnsRedirectionChoice.UseDefault;
      }
    }

    /// <summary>
    /// Returns IDs of adapters that pass the active filter for af, both among the managed ones and
    /// among those the watcher ignores.
    /// </summary>
    public List<string> GetActiveNicIds(AddressFamily af, out List<string> ignoredNicIds) {
      // note that we are intentionally grabbing a list of potentially active nics here, not actually
      // active ones because a nic that we're ignoring may actually be fully active. we need to know if
      // we're ignoring active ones because otherwise ignoring a nic is not the same as having no nics
      // detected and we rely on knowing when there are no active nics to avoid applying crazy dns settings
      var potentiallyActiveNics = GetAllNics(out var ignoredNics);
      potentiallyActiveNics = NicUtils.FilterForActiveNics(potentiallyActiveNics, af, false);
      ignoredNics           = NicUtils.FilterForActiveNics(ignoredNics, af, false);

      // build list and then return
      var nicIds = new List<string>(potentiallyActiveNics.Length);
      foreach (var nic in potentiallyActiveNics) {
        nicIds.Add(nic.Id);
      }
      ignoredNicIds = new List<string>(ignoredNics.Length);
      foreach (var nic in ignoredNics) {
        ignoredNicIds.Add(nic.Id);
      }
      return nicIds;
    }

    /// <summary>
    /// Joins each adapter with its stored defaults and skips adapters the store does not know. The
    /// unicast addresses are always the IPv4 ones, whatever af is.
    /// </summary>
    public List<NicInfo> BuildNicInfos(INetworkInterface[] nics, AddressFamily af) {
      // set up our accumulators
      HashSet<string> ignoredNicIds;

      // grab our dictionary of nicIds -> NIC details. this is the master map that is created at start-up
      // and reconstituted over the course of our normal operation
      var nicDetails = _defaultsStore.GetNicDefaults(af, out ignoredNicIds);

      // walk through the input nics and join them with the find NIC details
      var nicInfos = new List<NicInfo>(nics.Length);
      foreach (var nic in nics) {
        if (nicDetails.ContainsKey(nic.Id)) {
          nicInfos.Add(new NicInfo {
            details          = nicDetails[nic.Id],
            unicastAddresses = NicUtils.GetUnicastAddresses(nic, AddressFamily.InterNetwork)
          });
        }
      }
      return nicInfos;
    }

    public List<NicInfo> BuildActiveNicInfos(AddressFamily af, out bool someNicsWereIgnored) {
      INetworkInterface[] ignoredNics = null;
      var                 nics        = GetAllNics(out ignoredNics);
      nics = NicUtils.FilterForActiveNics(nics, af, false);
      var nicInfos = BuildNicInfos(nics, af);

      // calculate if we had NICs that were ignored
      someNicsWereIgnored = ignoredNics != null && ignoredNics.Length != 0;

      return nicInfos;
    }

    /// <summary>
    /// to be called periodically
    /// ensure that the actual state of the nics is what we want it to be;
    /// if it isn't the case then update nics and return false
    /// </summary>
    private bool EnsureNicStateHelper(DnsRedirectionChoice choice, AddressFamily af, string localHost,   Dictionary<string, DnsRedirectionChoice> previousChoiceByNic,   Dictionary<string, LinkedList<DateTime>> unexpectedNicChoiceRecords, out bool foundWeirdNics) {
      using (new ContextLog(_log, "NicManager.EnsureNicStateHelper")) {
        foundWeirdNics = false;

        lock (NicWatcher.NicStateSyncObject) {
          // scrutinize the nics and repair anything with the wrong DNS
          INetworkInterface[] ignoredNics;
          var nics = _nicWatcher.GetNics(out ignoredNics);

          // filter to connected NICs
          nics = NicUtils.FilterForActiveNics(nics, af, false);

          var weirdNics = new List<string>(nics.Length);

          var nicDefaults = new List<NicDetails>();
          foreach (var nic in nics) {
            var nd = GetNicDefaults(af, nic.Id);
            if (nd != null) {
              // Only adapters with stored defaults are passed to the listeners. Adapters unknown
              // to the store are still processed in the loop below.
              nicDefaults.Add(GetNicDefaults(af, nic.Id));
            }
          }
          NicDetails[] nicDefaultsAsArray = nicDefaults.ToArray();

          var previousChoice = GetCurrentRedirectionChoice(af);

          // Listeners hear about a change before any adapter is touched and again after, both only
          // when the overall choice differs. Each handler runs in its own try, so one failing
          // handler neither stops the others nor aborts the pulse.
          if (previousChoice != choice && BeforeRedirectionChangeEvent != null) {
            foreach (var del in BeforeRedirectionChangeEvent.GetInvocationList()) {
              try {
                var cb = del as BeforeRedirectionChangeCallback;
                if (cb != null) {
                  cb(af, previousChoice, choice, nicDefaultsAsArray);
                }
              } catch (Exception e) {
                _log.LogError("Exception in BeforeRedirectionChangeEvent handler {0}: {1}", del.Method.Name, e.Message);
              }
            }
          }

          // update nic states and record the difference
          foreach (var nic in nics) {
            // only operate on nics that are currently supported
            if (!nic.IsFullNic()) {
              continue;
            }

            var myDesiredChoice = choice;
            // if the nic's dns settings use the local host but don't actually contain the local host
            // address, fall back to the defaults for this nic
            bool containsLocalHost;
            // containsLocalHost tells apart an adapter that is configured for the local host but
            // lacks the address from one that really lists it. Only the first case is forced back
            // to defaults.
            bool usesLocalHost = nic.UsesLocalhostAsDnsEntry(af, localHost, out containsLocalHost);
            if (usesLocalHost) {
              // check if we detected that the nic had no local host address and push the state to
              // UseDefault if so
              if (!containsLocalHost) {
                myDesiredChoice = DnsRedirectionChoice.UseDefault;
                weirdNics.Add(nic.Name);
              }
            }
            else {
              // check to see if things are weird
              if (previousChoiceByNic.ContainsKey(nic.Id)) {
                // if the last choice we made for this nic was different from the last overall pulse, then something has changed on the computer and the nic
                // configuration is different from the last time we touched the nics. we need to forget the last choice so that we assert our desired
                // dns again if this is different from what we just determined is the nic's current configuration.
                // also remove any records from the 'unexpectedNicChoice' collection since it is not necessarily unexpected
                if (previousChoiceByNic[nic.Id] != choice) {
                  // The overall choice changed since this adapter was last handled, so its current
                  // DNS is expected to differ. Forgetting it lets the new choice be asserted
                  // without counting a conflict.
                  previousChoiceByNic.Remove(nic.Id);
                  if (unexpectedNicChoiceRecords.ContainsKey(nic.Id)) {
                    unexpectedNicChoiceRecords.Remove(nic.Id);
                  }
                }
                else // otherwise the nic doesn't reflect our last choice; if this keeps happening something else is driving the nic
                {    // configuration and we need to block redirection for the nic since we have a battle going on
                  // Conflicts are counted only while redirecting. Under UseDefault the adapter is
                  // expected not to use the local host.
                  if (choice == DnsRedirectionChoice.UseLocalhost) {
                    if (!unexpectedNicChoiceRecords.ContainsKey(nic.Id)) {
                      unexpectedNicChoiceRecords[nic.Id] = new LinkedList<DateTime>();
                    }
                    var newEntry              = DateTime.Now;
                    // Only mismatches seen within the last _dnsConflictIntervalMillis count toward
                    // the threshold. For example, with an interval of 60000 ms and a threshold of
                    // 3, the fourth mismatch inside one minute flips this adapter to UseDefault.
                    var thresholdBoundaryTime = DateTime.Now.Subtract(new TimeSpan(0, 0, 0, 0, _dnsConflictIntervalMillis));

                    // remove all old entries
                    var records = unexpectedNicChoiceRecords[nic.Id];
                    // Records are appended in time order, so trimming from the front until the
                    // first entry is inside the window leaves only recent mismatches.
                    while (records.Count > 0) {
                      // if we are at the threshold break so the item isn't removed, otherwise keep removing items
                      if (records.First.Value.CompareTo(thresholdBoundaryTime) >= 0) {
                        break;
                      }
                      records.RemoveFirst();
                    }
                    records.AddLast(newEntry);
                    // The count is strictly greater than the threshold, so a threshold of 3
                    // tolerates three mismatches in the window and gives up on the fourth.
                    if (records.Count > _dnsConflictThreshold) {
                      myDesiredChoice = DnsRedirectionChoice.UseDefault;
                      weirdNics.Add(nic.Name);
                    }
                  }
                }
              }
            }

            // check for stuff only for when the nic is in the up state
            if (nic.OperationalStatus == OperationalStatus.Up) {
              // The name, description and PPP checks only set the desired choice. The loop and
              // no-resolver checks that follow may still log and override it to the same
              // UseDefault.
              if (Flags.GetFlags(_log).DNSProtectionIgnoreInterfaceList.Contains(nic.Name)) {
                myDesiredChoice = DnsRedirectionChoice.UseDefault;
                _log.LogTrace("{0} is an interface found in the ignore by name list; DNS protection will not be applied to it (user option)", nic.Name);
              }
              if (Flags.GetFlags(_log).DNSProtectionIgnoreInterfaceListByDescription.Contains(nic.Description)) {
                myDesiredChoice = DnsRedirectionChoice.UseDefault;
                _log.LogTrace("{0} is an interface found in the ignore by description list; DNS protection will not be applied to it (user option)", nic.Name);
              }
              if (nic.NetworkInterfaceType == NetworkInterfaceType.Ppp && Flags.GetFlags(_log).PPPSkipDNSProtection) {
                myDesiredChoice = DnsRedirectionChoice.UseDefault;
                _log.LogTrace("{0} is a PPP interface; DNS protection will not be applied to it (user option)", nic.Name);
              }

              // coerce desire to default if the adapter has no resolvers of this family
              // or if one of its resolvers is one of its own addresses
              bool foundDnsResolver = false;
              var dnsAddresses = nic.GetIPProperties().DnsAddresses;
              List<String> unicastAddresses = NicUtils.GetUnicastAddresses(nic, AddressFamily.Unspecified);
              bool foundLoopBack = false;
              string conflictAddr = null;
              // A DNS entry equal to one of the adapter's own unicast addresses (of any family)
              // means redirecting would send queries back to this host. The search stops at the
              // first match, so conflictAddr names only that one.
              foreach(IPAddress currDns in dnsAddresses) {
                // foundDnsResolver is true when at least one resolver is of the family being
                // handled. An adapter with resolvers of the other family only is still treated as
                // having none.
                foundDnsResolver |= currDns.AddressFamily == af;
                for(int i=0; i<unicastAddresses.Count; i++) {
                  if(currDns.ToString().Equals(unicastAddresses[i])) {
                    foundLoopBack = true;
                    conflictAddr = unicastAddresses[i];
                    break;
                  }
                }
              }
              if (foundLoopBack) {
                _log.LogTrace("interface '{0}' has an IPaddress {1} that matches one of its DNS entries; enabling redirection of DNS traffic would cause a loop so we will NOT apply DNS protection to this adapter", nic.Name, conflictAddr);
                myDesiredChoice = DnsRedirectionChoice.UseDefault;
              }
              else if (!foundDnsResolver) {
                _log.LogTrace("interface '{0}' has no dns resolvers; we will not apply redirection to it", nic.Name);
                myDesiredChoice = DnsRedirectionChoice.UseDefault;
              }

              // Stored before applying, so the next pulse compares the adapter against what we
              // asked for even if the apply call failed and only logged.
              previousChoiceByNic[nic.Id] = myDesiredChoice;

              ApplyDnsChoice(nic.Id, myDesiredChoice, false, af);

              // record the state we just set
              if (!DnsRedirectionChoices.ContainsKey(nic.Id)) {
                DnsRedirectionChoices[nic.Id] = new Dictionary<AddressFamily, DnsRedirectionChoice>();
              }
              // This is the static, process-wide record read by GetRedirectionChoice. It holds the
              // per-adapter outcome, which can be UseDefault even when the overall choice is
              // UseLocalhost.
              DnsRedirectionChoices[nic.Id][af] = myDesiredChoice;
            }
            // if it is in a down state, revert any assertions we have made
            else {
              // The stored choice and conflict history are cleared so the adapter is redirected
              // again from scratch when it comes back Up. Our settings may have been removed while
              // it was down.
              if (nic.OperationalStatus == OperationalStatus.Down) {
                // we have to remove its previous choice so that when it comes back up we assert our dns settings again since we may have deleted our settings after it went down
                if (previousChoiceByNic.ContainsKey(nic.Id)) {
                  previousChoiceByNic.Remove(nic.Id);
                }
                if (unexpectedNicChoiceRecords.ContainsKey(nic.Id)) {
                  unexpectedNicChoiceRecords.Remove(nic.Id);
                }
                RestoreNicDefaults(nic.Id, true, af);
              }
            }
          }

          if (weirdNics.Count > 0) {
            var weirdNicsStr = string.Join(", ", weirdNics.ToArray());
            _log.LogInfo("The following nics where found whose dns settings seem to have been overridden; default settings were applied: {0}", weirdNicsStr);
            foundWeirdNics = true;
          }

          // now set our final state
          if (af == AddressFamily.InterNetwork) {
            _choiceV4 = choice;
          }
          else if (af == AddressFamily.InterNetworkV6) {
            _choiceV6 = choice;
          }

          if (previousChoice != choice && RedirectionChangeAppliedEvent != null) {
            foreach (var del in RedirectionChangeAppliedEvent.GetInvocationList()) {
              try {
                var cb = del as RedirectionChangeAppliedCallback;
                if (cb != null) {
                  cb(af, previousChoice, choice, nicDefaultsAsArray);
                }
              } catch (Exception e) {
                _log.LogError("Exception in RedirectionChangeAppliedEvent handler {0}: {1}", del.Method.Name, e.Message);
              }
            }
          }
        }
        // Always true; foundWeirdNics is the only signal that adapters were forced back to
        // defaults.
        return true;
      }
    }

    private void ApplyDnsChoice(string nicId, DnsRedirectionChoice choice, bool force, AddressFamily af) {
      if (af == AddressFamily.InterNetwork) {
        ApplyDnsChoice4(nicId, choice, force);
      }
      else if (af == AddressFamily.InterNetworkV6) {
        ApplyDnsChoice6(nicId, choice, force);
      }
    }

    /// <summary>
    /// Any exception is logged and swallowed, so a failure on one adapter does not stop the pulse
    /// over the others.
    /// </summary>
    private void ApplyDnsChoice6(string nicId, DnsRedirectionChoice choice, bool force) {
      try {
        switch (choice) {
          case DnsRedirectionChoice.UseDefault:
            RestoreNicDefaults6(nicId, force);
            break;
          case DnsRedirectionChoice.UseLocalhost:
            bool changed;
            var nd = _defaultsStore.GetNicDefaultsV6(nicId);
            string nicDescription = string.Empty, nicName = string.Empty;
            var gatewayList = _net.GetGatewayAddresses(_log, nicId, AddressFamily.InterNetworkV6, out nicDescription, out nicName);
            SetDns6(nicId, nd.name, new[] { "::1" }, nd.separator, false, out changed, gatewayList);
            break;
        }
      }
      catch (Exception e) {
        _log.LogError("Exception while applying dns changes: {0}", e);
      }
    }

    private void ApplyDnsChoice4(string nicId, DnsRedirectionChoice choice, bool force) {
      try {
        switch (choice) {
          case DnsRedirectionChoice.UseDefault:
            RestoreNicDefaults4(nicId, force);
            break;
          case DnsRedirectionChoice.UseLocalhost:
            string nicDescription = string.Empty, nicName = string.Empty;
            var gatewayList = _net.GetGatewayAddresses(_log, nicId, AddressFamily.InterNetwork, out nicDescription, out nicName);
            bool changed;
            var nd = _defaultsStore.GetNicDefaultsV4(nicId);
            // When the choice is not forced, the abstraction may skip the write if the adapter
            // already holds 127.0.0.1.
            _net.SetDns4(_log, nicId, nd.name, nd.description, new[] { "127.0.0.1" }, nd.separator, false, out changed, gatewayList);
            break;
        }
      }
      catch (Exception e) {
        _log.LogError("Exception while applying dns changes: {0}", e);
      }
    }

    // this function applies DNS settings given that the nic uses the localhost as one
    // of its entries: it replaces the nic's entries with the IPv4 addresses of the list given as input
    private void LegacyApplyNicDnsSettings(string nicId, string nicName, string dnsList) {
      // convert the string to an array
      var dnsListAsArray = dnsList.Trim().Split(new[] { ',' });

      // if the DNS list given to us as input includes the localhost address, we JUST want to remove
      // localhost and nothing else
      // if it is not, then we are going to add settings to the default ones
      if (dnsListAsArray.Contains("127.0.0.1")) {
        dnsList = string.Empty;
      }

      // first, read the 2 values that will be modified
      string[] nameServers;
      char     separator;
      _net.GetNameServersFromRegistry(_log, nicId, AddressFamily.InterNetwork, out nameServers, out separator);

      // An adapter with no name servers was never redirected, so there is nothing to undo.
      if (nameServers == null || nameServers.Length == 0) {
        // return so as to not apply settings when there aren't any to begin with
        return;
      }
      var nameServersAsString = string.Join(separator.ToString(), nameServers);
      if (string.IsNullOrEmpty(nameServersAsString)) { // no settings on nic
        return;
      }

      // condition our dns entries
      nameServersAsString = nameServersAsString.Trim();

      // only apply NIC settings if they include the localhost
      if (!nameServersAsString.Split(new[] { ',' }).Contains("127.0.0.1")) {
        return;
      }

      // check to see if there are default settings saved for the nic
      if (string.IsNullOrEmpty(dnsList)) {
        _log.LogDebug("no defaults for nic {0}; restoring as if dns is dynamically-assigned", nicId);
        _net.SetNameServersInRegistry(_log, nicId, new string[] { }, ',', AddressFamily.InterNetwork);
        return;
      }

      // given the list of nameservers, determine what the user is asking for
      var ipv4Entries = new string[0];
      if (!string.IsNullOrEmpty(dnsList)) {
        // move all IPv4 address from the default dns list to the 'applied' list
        var ipv4EntriesBuffer = new List<string>();
        foreach (var entry in dnsListAsArray) {
          IPAddress address;
          if (IPAddress.TryParse(entry, out address)) {
            if (AddressFamily.InterNetwork == address.AddressFamily) {
              ipv4EntriesBuffer.Add(entry);
            }
          }
        }
        if (ipv4EntriesBuffer.Count > 0) {
          ipv4Entries = ipv4EntriesBuffer.ToArray();
        }
      }

      // now change DNS settings
      var nicDescription = string.Empty;
      // The adapter's name is overwritten from the gateway lookup.
      var gatewayAddresses = _net.GetGatewayAddresses(_log, nicId, AddressFamily.InterNetwork, out nicDescription, out nicName);
      bool changed;
      _net.SetDns4(_log, nicId, nicName, nicDescription, ipv4Entries, ',', true, out changed, gatewayAddresses);
      if (changed) {
        _log.LogDebug("restored nic {0} dns addresses to [{1}]", nicId, string.Join(", ", ipv4Entries));
      }
    }

    // this function sets DNS for the nic back to default based on the
    // console's persistent storage of prior settings (these override anything that were put in there)
    private bool RestoreNicDefaults4(string nicId, bool forceUpdate) {
      _log.LogTrace("RestoreNicDefaults4 enter");

      _net.ExistsInRegistry(_log, nicId, AddressFamily.InterNetwork);
      // first, read the 2 values that will be modified
      string[] nameServers; char separator;
      _net.GetNameServersFromRegistry(_log, nicId, AddressFamily.InterNetwork, out nameServers, out separator);

      if (nameServers == null) {
        return true;
      }

      // only attempt to restore for nics that already use our servers
      if (!nameServers.Contains("127.0.0.1")) {
        return true;
      }

      NicDetails nd = _defaultsStore.GetNicDefaultsV4(nicId);

      // handle cold boot case (trying to get nic's current settings during pre-boot)
      // Also not really possible but handle it the same
      if (nd == null) {
        _log.LogDebug("no defaults for nic {0}; restoring as if dns is dynamically-assigned", nicId);
        _net.SetNameServersInRegistry(_log, nicId, new string[] { }, ',', AddressFamily.InterNetwork);
        return true;
      }

      // Remove IP address from DNS entries
      var freshNics = this.GetAllNics(out INetworkInterface[] ignoredNics);
      HashSet<string> ipSet = new HashSet<string>(); // track ip addresses that conflict with DNS 
      foreach (var freshNic in freshNics)
      {
        if (freshNic.Id == nicId)
        {
          foreach (var addr in freshNic.GetIPProperties().UnicastAddresses)
          {
            var addrStr = addr.Address.ToString();
            if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
            {
              ipSet.Add(addrStr);
            }
          }
          break;
        }
      }
      var dnsAddresses = new List<string>();
      foreach (var dns in nd.dns)
      {
        var dnsConflict = false;
        if (dns.Equals("127.0.0.1"))
        {
          _log.LogError("restored nic {0} dns addresses to [{1}] is local loopback - excluding", nicId, dns);
          dnsConflict = true;
        }
        if (ipSet.Contains(dns))
        {
          _log.LogError("restored nic {0} dns addresses to [{1}] conflicts with ip address - excluding", nicId, dns);
          dnsConflict = true;
        }
        if (!dnsConflict)
        {
          dnsAddresses.Add(dns);
        }
      }
      // This replaces the stored list on the defaults object itself, so later readers of nd.dns
      // see the filtered list.
      nd.dns = dnsAddresses;

      // in the case of a temporary 2000 address, replace it with the dnsReg addresses
      var dnsRegAddresses = new List<string>();
      bool dnsRegContainsLocalhost;
      // dnsReg entries are restored only when the saved registry list does not itself use the
      // local host. Transient addresses are dropped unless the adapter is marked to include them.
      if (!nd.UsesLocalHostAsDnsRegV4(out dnsRegContainsLocalhost)) {
        foreach (var addr in nd.dnsReg) {
          if (!string.IsNullOrEmpty(addr)) {
            if (nd.includeTransientDNS || !_defaultsStore.IsTransientDnsAddress(addr)) {
              IPAddress address;
              if (IPAddress.TryParse(addr, out address)) {
                if (AddressFamily.InterNetwork == address.AddressFamily) {
                  bool dnsRegConflict = false;
                  if (addr.Equals("127.0.0.1")) {
                    _log.LogError("restored nic {0} dnsReg addresses to [{1}] is local loopback - excluding", nicId, addr);
                    dnsRegConflict = true;
                  }
                  if (ipSet.Contains(addr)) {
                    _log.LogError("restored nic {0} dnsReg addresses to [{1}] conflicts with ip address - excluding", nicId, addr);
                    dnsRegConflict = true;
                  }
                  if (!dnsRegConflict) {
                    dnsRegAddresses.Add(addr);
                  }
                }
              }
            }
          }
        }
      }
      string[] dnsRegAddressesArray = dnsRegAddresses.ToArray();

      // With nothing usable left, the registry is cleared to dynamic assignment. SetDns4 below
      // still runs with the empty array.
      if (dnsAddresses.Count < 1 && dnsRegAddresses.Count() < 1) {
        _log.LogDebug("forced nic {0} to use DHCP as it has no dns addresses", nicId);
        _net.SetNameServersInRegistry(_log, nicId, new string[] {}, ',', AddressFamily.InterNetwork);
      }

      var nicDescription = string.Empty; var nicName = string.Empty;
      var gatewayList = _net.GetGatewayAddresses(_log, nicId, AddressFamily.InterNetwork, out nicDescription, out nicName);
      bool changed;
      // Only the filtered dnsReg addresses are written; the filtered dns list only affects the
      // empty check above.
      _net.SetDns4(_log, nicId, nicName, nicDescription, dnsRegAddressesArray, nd.separator, forceUpdate, out changed, gatewayList);
      if (changed) {
        _log.LogDebug("restored nic {0} dns addresses to [{1}]", nicId, string.Join(", ", dnsRegAddressesArray));
      }

      // forget the nic's saved state (it's restored somewhat random now)
      _previousChoiceByNic4.Remove(nicId);
      _unexpectedNicChoiceRecords4.Remove(nicId);

      return true;
    }

    // this function sets DNS for the nic back to default based on the
    // console's persistent storage of prior settings (these override anything that were put in there)
    private bool RestoreNicDefaults6(string nicId, bool forceUpdate) {
      _log.LogTrace("RestoreNicDefaults6 enter");

      _net.ExistsInRegistry(_log, nicId, AddressFamily.InterNetworkV6);
      // first, read the 2 values that will be modified
      string[] nameServers; char separator;
      _net.GetNameServersFromRegistry(_log, nicId, AddressFamily.InterNetworkV6, out nameServers, out separator);

      if (nameServers == null) {
        return true;
      }

      // only attempt to restore for nics that already use our servers
      if (!nameServers.Contains("::1")) {
        return true;
      }

      NicDetails nd = _defaultsStore.GetNicDefaultsV6(nicId);

      // handle cold boot case (trying to get nic's current settings during pre-boot)
      // Also not really possible but handle it the same
      if (nd == null) {
        _log.LogDebug("RestoreNicDefaults6 no defaults for nic {0}; restoring as if dns is dynamically-assigned", nicId);
        _net.SetNameServersInRegistry(_log, nicId, new string[] { }, ',', AddressFamily.InterNetworkV6);
        return true;
      }

      // Remove IP address from DNS entries
      var freshNics = this.GetAllNics(out INetworkInterface[] ignoredNics);
      HashSet<string> ipSet = new HashSet<string>(); // track ip addresses that conflict with DNS 
      foreach (var freshNic in freshNics)
      {
        if (freshNic.Id == nicId)
        {
          foreach (var addr in freshNic.GetIPProperties().UnicastAddresses)
          {
            var addrStr = addr.Address.ToString();
            if (addr.Address.AddressFamily == AddressFamily.InterNetworkV6)
            {
              ipSet.Add(addrStr);
            }
          }
          break;
        }
      }
      var dnsAddresses = new List<string>();
      foreach (var dns in nd.dns)
      {
        var dnsConflict = false;
        if (dns.Equals("::1"))
        {
          _log.LogError("RestoreNicDefaults6 restored nic {0} dns addresses to [{1}] is local loopback - excluding", nicId, dns);
          dnsConflict = true;
        }
        if (ipSet.Contains(dns))
        {
          _log.LogError("RestoreNicDefaults6 restored nic {0} dns addresses to [{1}] conflicts with ip address - excluding", nicId, dns);
          dnsConflict = true;
        }
        if (!dnsConflict)
        {
          dnsAddresses.Add(dns);
        }
      }
      nd.dns = dnsAddresses;

      // in the case of a temporary 2000 address, replace it with the dnsReg addresses
      var dnsRegAddresses = new List<string>();
      bool dnsRegContainsLocalhost;
      if (!nd.UsesLocalHostAsDnsRegV6(out dnsRegContainsLocalhost)) {
        foreach (var addr in nd.dnsReg) {
          if (!string.IsNullOrEmpty(addr)) {
            if (nd.includeTransientDNS || !_defaultsStore.IsTransientDnsAddress(addr)) {
              IPAddress address;
              if (IPAddress.TryParse(addr, out address)) {
                if (AddressFamily.InterNetworkV6 == address.AddressFamily) {
                  bool dnsRegConflict = false;
                  if (addr.Equals("::1")) {
                    _log.LogError("RestoreNicDefaults6 restored nic {0} dnsReg addresses to [{1}] is local loopback - excluding", nicId, addr);
                    dnsRegConflict = true;
                  }
                  if (ipSet.Contains(addr)) {
                    _log.LogError("RestoreNicDefaults6 restored nic {0} dnsReg addresses to [{1}] conflicts with ip address - excluding", nicId, addr);
                    dnsRegConflict = true;
                  }
                  if (!dnsRegConflict) {
                    dnsRegAddresses.Add(addr);
                  }
                }
              }
            }
          }
        }
      }

      string[] dnsRegAddressesArray = new string[0];
      if (dnsRegAddresses.Count > 0) {
        dnsRegAddressesArray = dnsRegAddresses.ToArray();
      }

      if (dnsAddresses.Count < 1 && dnsRegAddresses.Count < 1) {
        _log.LogDebug("RestoreNicDefaults6 forced nic {0} to use DHCP as it has no dns addresses", nicId);
        _net.SetNameServersInRegistry(_log, nicId, new string[] {}, ',', AddressFamily.InterNetworkV6);
      }

      string nicName;
      var nicDescription = nicName = string.Empty;
      // Only IPv6 gateways of the matching adapter are passed. If the adapter is not found, the
      // list is empty and the name and description stay empty.
      var allNics = _net.GetAllNetworkInterfaces();
      List<string> defaultGateway = new List<string>();
      for (int i=0; i<allNics.Length; i++) {
        var nic = allNics[i];
        if (nic.Id == nicId) {
          nicDescription = nic.Description;
          nicName = nic.Name;
          var gateways = allNics[i].GetIPProperties().GatewayAddresses;
          foreach(var gateway in gateways) {
            if (gateway.Address.AddressFamily == AddressFamily.InterNetworkV6) {
              var address = gateway.Address.ToString();
              defaultGateway.Add(address);
            }
          }
        }
      }

      bool changed;
      SetDns6(nicId, nd.name, dnsRegAddressesArray, nd.separator, forceUpdate, out changed, defaultGateway);
      if (changed) {
        _log.LogDebug("RestoreNicDefaults6 restored nic {0} dns addresses to [{1}]", nicId, string.Join(", ", dnsRegAddresses.ToArray()));
      }

      // forget the nic's saved state (it's restored somewhat random now)
      _previousChoiceByNic6.Remove(nicId);
      _unexpectedNicChoiceRecords6.Remove(nicId);

      return true;
    }

    /// <summary>
    /// Writes only when the requested list differs from the adapter's current IPv6 resolvers, in
    /// order. A null request with no current resolvers is a no-op. The return value is whether a
    /// write changed anything.
    /// </summary>
    private bool SetDns6(string nicId, string nicName, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList) {
      _log.LogTrace("NicManager::SetDns6 enter");
      bool ret = true;
      // get current IPv6 Dns servers
      var prevDnsAddresses = new List<string>();
      // get the network interface
      var allNics = GetAllNics(out INetworkInterface[] ignored);
      string nicDesc = string.Empty;
      if (allNics != null) {
        foreach (var nic in allNics) {
          if (nic.Id == nicId) {
            nicDesc = nic.Description;
            var dnsConfig = nic.GetIPProperties().DnsAddresses;
            foreach (var config in dnsConfig) {
              if (config.AddressFamily == AddressFamily.InterNetworkV6) {
                prevDnsAddresses.Add(config.ToString());
              }
            }
            break;
          }
        }
      }

      // A null request with existing resolvers reaches the write branch, where the log call
      // dereferences dnsAddresses.
      if ((prevDnsAddresses.Count == 0) && dnsAddresses == null) {
        // no change
        changed = false;
        ret = true;
      }
      else if (dnsAddresses == null || !prevDnsAddresses.SequenceEqual(dnsAddresses)) {
        var allNicArray = _net.GetAllNetworkInterfaces();
        _log.LogTrace("SetDns6 calling SetDns6 {0} ({1}) {2} {3}", nicId, nicName, string.Join(",", dnsAddresses.ToArray()), string.Join(",", gatewayList.ToArray()) );
        bool setCallChangedSetting;
        // `changed` is the abstraction's return value; its out parameter is not used.
        changed = _net.SetDns6(_log, nicId, nicName, nicDesc, dnsAddresses, separator, force, out setCallChangedSetting, gatewayList);
        ret = changed;
      }
      else {
        // no change
        changed = false;
        ret = changed;
      }
      _log.LogTrace("NicManager::SetDns6 exit");
      return ret;
    }
    private readonly Dictionary<string, LinkedList<DateTime>> _unexpectedNicChoiceRecords4 = new Dictionary<string, LinkedList<DateTime>>();
    private readonly Dictionary<string, LinkedList<DateTime>> _unexpectedNicChoiceRecords6 = new Dictionary<string, LinkedList<DateTime>>();
    private readonly Dictionary<string, DnsRedirectionChoice> _previousChoiceByNic4 = new Dictionary<string, DnsRedirectionChoice>();
    private readonly Dictionary<string, DnsRedirectionChoice> _previousChoiceByNic6 = new Dictionary<string, DnsRedirectionChoice>();
    /// <summary>
    /// initializes the nic manager; this is the regular one
    /// </summary>
    public NicManager(ILogging                log,
                      INetworkAbstraction     net,
                      INicWatcher             nicWatcher,
                      string                  workingDirectory,
                      bool                    supportIPv4,
                      bool                    supportIPv6,
                      int                     dnsConflictIntervalMillis,
                      int                     dnsConflictThreshold,
                      bool                    restoreFromPersist
                      ) {
      _log        = new LogWrapper(log);
      _nicWatcher = nicWatcher;
      _net        = net;

      // initialize NIC defaults store
      _defaultsStore = new NicDefaultsStore(log,
                                            workingDirectory,
                                            _net,
                                            nicWatcher,
                                            supportIPv4,
                                            supportIPv6);

      // set support flags
      _supportIPv4 = supportIPv4;
      _supportIPv6 = supportIPv6;

      // initialize our connection choices to NOT APPLY redirection by default 
      _choiceV4 = DnsRedirectionChoice.UseDefault;
      _choiceV6 = DnsRedirectionChoice.UseDefault;

      // conflict detection parameters may be overridden by flags
      if (null != Flags.GetFlags(_log).DnsBattleParams) {
        _dnsConflictThreshold      = Flags.GetFlags(_log).DnsBattleParams[0];
        _dnsConflictIntervalMillis = Flags.GetFlags(_log).DnsBattleParams[1] * 1000;
      }
      else {
        _dnsConflictThreshold = dnsConflictThreshold;
        _dnsConflictIntervalMillis = dnsConflictIntervalMillis;
      }
      // before we try to restore, make sure that there isn't an active pulse out there managing this
      if (restoreFromPersist && !_defaultsStore.PulseIsActive(AddressFamily.Unspecified)) {
        // restore state if there's nothing else there
        RestoreNicDefaults(supportIPv4, supportIPv6);
      }
    }

    public bool PulseIsActive(AddressFamily family) {
      return _nicWatcher.PulseIsActive(family);
    }

    public bool PulseInTransition() {
      return _nicWatcher.PulseInTransition();
    }

    /// <summary>
    /// reads the persistent settings for all IPV4 and IPV6 NICs and then applies
    /// those settings
    /// </summary>
    public void RestoreNicDefaults(bool supportIPv4, bool supportIPv6) {
      HashSet<string> ignoredNicIds;

      if (supportIPv4) {
        // grab our dictionary of nicIds -> NIC details. this is the master map that is created at start-up
        // and reconstituted over the course of our normal operation
        var v4NicDetails = _defaultsStore.GetNicDefaultsV4(out ignoredNicIds);
        foreach (var detail in v4NicDetails) {
          RestoreNicDefaults4(detail.Value.id, true);
        }
      }
      if (supportIPv6) {
        var v6NicDetails = _defaultsStore.GetNicDefaultsV6(out ignoredNicIds);
        foreach (var detail in v6NicDetails) {
          RestoreNicDefaults6(detail.Value.id, true);
        }
      }
    }

    public NicDefaultsStore GetNicDefaultsStore() {
      return _defaultsStore;
    }

    public bool UpdateNicCache(AddressFamily af) {
      _nicWatcher.InvalidateCache(af);
      return _defaultsStore.UpdateNicCache();
    }

    /// <summary>
    /// restores the NIC defaults for the given nic and address family
    /// </summary>
    public void RestoreNicDefaults(string nicId, bool force, AddressFamily af) {
      lock (NicWatcher.NicStateSyncObject) {
        if (_supportIPv4 && af == AddressFamily.InterNetwork) {
          RestoreNicDefaults4(nicId, force);
        } else if (_supportIPv6 && af == AddressFamily.InterNetworkV6) {
          RestoreNicDefaults6(nicId, force);
        }
      }
    }

    public void RestoreNicDefaults() {
      lock (NicWatcher.NicStateSyncObject) {
        _log.LogTrace("RestoreNicDefaults enter");

        HashSet<string> ignoredNicIds;
        if (_supportIPv4) {
          // grab our dictionary of nicIds -> NIC details. this is the master map that is created at start-up
          // and reconstituted over the course of our normal operation
          var v4NicDetails = _defaultsStore.GetNicDefaultsV4(out ignoredNicIds);
          foreach (var detail in v4NicDetails) {
            RestoreNicDefaults4(detail.Value.id, true);
          }
        }
        if (_supportIPv6) {
          var v6NicDetails = _defaultsStore.GetNicDefaultsV6(out ignoredNicIds);
          foreach (var detail in v6NicDetails) {
            RestoreNicDefaults6(detail.Value.id, true);
          }
        }
        _log.LogTrace("RestoreNicDefaults leave");
      }
    }

    /// <summary>
    /// special shutdown method: restores all nics, then primes the pulse backup data for the nics it has recorded
    /// </summary>
    public void FinalRestoreNicDefaults() {

      // restore cold boot nic settings
      RestoreNicDefaults(AddressFamily.InterNetwork);
      RestoreNicDefaults(AddressFamily.InterNetworkV6);

      if (_defaultsStore.PulseIsActive(AddressFamily.InterNetwork)) {
        HashSet<string> ignoredNicIds;
        var v4NicDetails = _defaultsStore.GetRealNicDefaultsV4(out ignoredNicIds);
        if (v4NicDetails != null) {
          foreach (var key in v4NicDetails.Keys) {
            var detail = v4NicDetails[key];
            string[] nameServers;
            char dnsSeparator;
            // after restore, prime the pulse backup data set with our real nic defaults (manage undo for the nics we moved to 127.0.0.1)
            _net.GetPulseNameServerBackupFromRegistry(_log, key, AddressFamily.InterNetwork, out nameServers, out dnsSeparator);
            if (nameServers != null) {
              foreach (var address in nameServers) {
                // Only backups containing the local address are rewritten; other backups are
                // already real and are kept.
                if ("127.0.0.1" == address) {
                  _net.SetPulseNameServersBackupInRegistry(_log, key, detail.dnsReg.ToArray(), dnsSeparator, AddressFamily.InterNetwork);
                  break;
                }
              }
            }
          }
        }
      }

      if (_defaultsStore.PulseIsActive(AddressFamily.InterNetworkV6)) {
        HashSet<string> ignoredNicIds;
        var v6NicDetails = _defaultsStore.GetRealNicDefaultsV6(out ignoredNicIds);
        if (v6NicDetails != null) {
          foreach (var key in v6NicDetails.Keys) {
            var detail = v6NicDetails[key];
            string[] nameServers;
            char dnsSeparator;
            // after restore, prime the pulse backup data set with our real nic defaults (manage undo for the nics we moved to ::1)
            _net.GetPulseNameServerBackupFromRegistry(_log, key, AddressFamily.InterNetworkV6, out nameServers, out dnsSeparator);
            if (nameServers != null) {
              foreach (var address in nameServers) {
                if ("::1" == address) {
                  _net.SetPulseNameServersBackupInRegistry(_log, key, detail.dnsReg.ToArray(), dnsSeparator, AddressFamily.InterNetworkV6);
                  break;
                }
              }
            }

          }
        }
      }
    }

    /// <summary>
    /// restores the NIC defaults for all nics of the given address family
    /// </summary>
    public bool RestoreNicDefaults(AddressFamily af) {
      var success = true;
      lock (NicWatcher.NicStateSyncObject) {
        _log.LogTrace("ResetStoredNICSettings enter");

        HashSet<string> ignoredNicIds;
        Dictionary<string, NicDetails> nicDetails;
        if (AddressFamily.InterNetwork == af) {
          _log.LogTrace("restoring IPv4 defaults");
          // grab our dictionary of nicIds -> NIC details. this is the master map that is created at start-up
          // and reconstituted over the course of our normal operation
          nicDetails = _defaultsStore.GetNicDefaults(af, out ignoredNicIds);
          var nicDetailsList = new List<NicDetails>();
          foreach (var nicId in nicDetails.Keys) {
            nicDetailsList.Add(nicDetails[nicId]);
          }
          NicDetails[] nicDetailsAsArray = nicDetailsList.ToArray();

          var previousChoice = _choiceV4;

          if (_choiceV4 != DnsRedirectionChoice.UseDefault && BeforeRedirectionChangeEvent != null) {
            foreach (var del in BeforeRedirectionChangeEvent.GetInvocationList()) {
              try {
                var cb = del as BeforeRedirectionChangeCallback;
                if (cb != null) {
                  cb(af, _choiceV4, DnsRedirectionChoice.UseDefault, nicDetailsAsArray);
                }
              } catch (Exception e) {
                _log.LogError("Exception in BeforeRedirectionChangeEvent handler {0}: {1}", del.Method.Name, e.Message);
              }
            }
          }

          // Set before the restores so a concurrent reader under the same lock sees the new choice
          // as soon as the state changes.
          _choiceV4 = DnsRedirectionChoice.UseDefault;
          foreach (var detail in nicDetails) {
            if (!RestoreNicDefaults4(detail.Value.id, true)) {
              success = false;
            }
          }

          if (previousChoice != _choiceV4 && RedirectionChangeAppliedEvent != null) {
            foreach (var del in RedirectionChangeAppliedEvent.GetInvocationList()) {
              try {
                var cb = del as RedirectionChangeAppliedCallback;
                if (cb != null) {
                  cb(af, previousChoice, _choiceV4, nicDetailsAsArray);
                }
              } catch (Exception e) {
                _log.LogError("Exception in RedirectionChangeAppliedEvent handler {0}: {1}", del.Method.Name, e.Message);
              }
            }
          }
        }
        else {
          // IPv6
          _log.LogTrace("restoring IPv6 defaults");
          nicDetails = _defaultsStore.GetNicDefaults(af, out ignoredNicIds);
          var nicDetailsList = new List<NicDetails>();
          foreach (var nicId in nicDetails.Keys) {
            nicDetailsList.Add(nicDetails[nicId]);
          }
          NicDetails[] nicDetailsAsArray = nicDetailsList.ToArray();

          var previousChoice = _choiceV6;

          if (_choiceV6 != DnsRedirectionChoice.UseDefault && BeforeRedirectionChangeEvent != null) {
            foreach (var del in BeforeRedirectionChangeEvent.GetInvocationList()) {
              try {
                var cb = del as BeforeRedirectionChangeCallback;
                if (cb != null) {
                  cb(af, _choiceV6, DnsRedirectionChoice.UseDefault, nicDetailsAsArray);
                }
              } catch (Exception e) {
                _log.LogError("Exception in BeforeRedirectionChangeEvent handler {0}: {1}", del.Method.Name, e.Message);
              }
            }
          }

          _choiceV6 = DnsRedirectionChoice.UseDefault;
          foreach (var detail in nicDetails) {
            if (!RestoreNicDefaults6(detail.Value.id, true)) {
              success = false;
            }
          }

          if (previousChoice != _choiceV6 && RedirectionChangeAppliedEvent != null) {
            foreach (var del in RedirectionChangeAppliedEvent.GetInvocationList()) {
              try {
                var cb = del as RedirectionChangeAppliedCallback;
                if (cb != null) {
                  cb(af, previousChoice, _choiceV6, nicDetailsAsArray);
                }
              } catch (Exception e) {
                _log.LogError("Exception in RedirectionChangeAppliedEvent handler {0}: {1}", del.Method.Name, e.Message);
              }
            }
          }
        }
      }
      return success;
    }

    public NicDetails GetNicDefaults(AddressFamily af, string id) {
      if (AddressFamily.InterNetwork == af) {
        return _defaultsStore.GetNicDefaultsV4(id);
      }
      if (AddressFamily.InterNetworkV6 == af) {
        return _defaultsStore.GetNicDefaultsV6(id);
      }
      return null;
    }

    /// <summary>
    /// this retrieves an array of all the nics along with an array of nics that were specifically ignored
    /// </summary>
    public INetworkInterface[] GetAllNics(out INetworkInterface[] ignoredNics) {
      using (new ContextLog(_log, "NicManager.GetAllNics")) {
        return _nicWatcher.GetNics(out ignoredNics);
      }
    }

    /// <summary>
    /// to be called periodically
    /// ensure that the actual state of the nics is what we want it to be;
    /// if it isn't the case then update nics and return false
    /// </summary>
    public bool EnsureNicState(AddressFamily af, DnsRedirectionChoice choice, out bool foundWeirdNics) {
      foundWeirdNics = false;
      if (AddressFamily.InterNetwork == af) {
        return EnsureNicStateHelper(choice, af, "127.0.0.1", _previousChoiceByNic4, _unexpectedNicChoiceRecords4, out foundWeirdNics);
      }
      // IPv6
      return AddressFamily.InterNetworkV6 == af ? EnsureNicStateHelper(choice, af, "::1", _previousChoiceByNic6, _unexpectedNicChoiceRecords6, out foundWeirdNics) : false;
    }

    public List<string> GetUnifiedDnsSuffixList(IEnumerable<INetworkInterface> nics, AddressFamily af) {
      lock (NicWatcher.NicStateSyncObject) {
        return _net.GetUnifiedDnsSuffixList(_log, nics, af);
      }
    }

    public void InvalidatedDNSSuffixListCache(AddressFamily af) {
      _net.InvalidatedDNSSuffixListCache(af);
    }

    /// <summary>
    /// Both of these accept the call and do nothing else.
    /// </summary>
    public bool SetDnsCryptProxyDetails(AddressFamily af, uint pid, DnsCryptProxy.ExecutionParameters executionParams) {
      // might need to support this in the future
      return true;
    }

    public bool SetDnsCryptProxyStopped(AddressFamily af) {
      // might need to support this in the future
      return true;
    }
  }
}
