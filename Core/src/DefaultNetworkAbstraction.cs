namespace Core
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using System.Management;
    using System.Net.NetworkInformation;

    /// <summary>
    /// Implementation of <see cref="INetworkAbstraction" /> for Windows networking.
    /// </summary>
    public class DefaultNetworkAbstraction : INetworkAbstraction, IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Logger.
        /// </summary>
        private ILogging _logger;

        /// <summary>
        /// Informs subscribers of network ip address change notifications.
        /// </summary>
        public event NetworkAddressChangedEventHandler NetworkAddressChanged;


        /// <summary>
        /// Time of the last DNS suffix list check per address family.
        /// </summary>
        private Dictionary<AddressFamily, DateTime> _lastDnsSuffixListCheck = new Dictionary<AddressFamily, DateTime>();
        private double _dnsSuffixListCheckIntervalMilli = 10000;

        /// <summary>
        /// Saved DNS suffix list.
        /// </summary>
        private Dictionary<AddressFamily, List<string>> _dnsSuffixes = new Dictionary<AddressFamily, List<string>>();	// IPv4 and IPv6 need their own DNS Suffix list

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultNetworkAbstraction"/> class.
        /// </summary>
        /// <param name="logger">Logger.</param>
        public DefaultNetworkAbstraction(ILogging logger)
        {
            this._disposed = false;
            // A configured interval of zero falls back to 10 seconds. The value is read in whole
            // seconds and converted to milliseconds below.
            int checkInterval = (Flags.GetFlags(logger).DnsSuffixListCheckInterval==0 ? 10 : Flags.GetFlags(logger).DnsSuffixListCheckInterval);
            this._dnsSuffixListCheckIntervalMilli = (checkInterval * 1000);		// default is to check every 10,000 milliseconds (10 seconds)
            // This subscribes to a static event, which holds a reference to this instance until
            // Dispose unsubscribes it.
            NetworkChange.NetworkAddressChanged += this.NetworkAddressChangedEventHandler;
            this._logger = logger;
            // Setting MinValue makes the first call for each family refresh immediately.
            this._lastDnsSuffixListCheck[AddressFamily.InterNetwork] = DateTime.MinValue;
            this._lastDnsSuffixListCheck[AddressFamily.InterNetworkV6] = DateTime.MinValue;
            this._lastDnsSuffixListCheck[AddressFamily.Unknown] = DateTime.MinValue;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this._logger.LogTrace("Dispose called on DefaultnetworkAbstraction");
            // The guard makes repeated Dispose calls harmless, so the handler is removed only
            // once.
            if (this._disposed == false)
            {
                NetworkChange.NetworkAddressChanged -= this.NetworkAddressChangedEventHandler;
                this._disposed = true;
            }
        }

        #region Network Details

        /// <summary>
        /// Returns all network interfaces for the machine.
        /// </summary>
        /// <returns>All network interfaces.</returns>
        public INetworkInterface[] GetAllNetworkInterfaces()
        {
            return NicUtils.Convert(NetworkInterface.GetAllNetworkInterfaces(), this._logger);
        }

        #endregion

        /// <inheritdoc/>
        public bool SetDns4(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList)
        {
            INetworkInterface[] eths = GetAllNetworkInterfaces();
            List<string> setNics = new List<string>();
            var gatewayIndexes = new List<int>();
            // setNics and gatewayIndexes from the DNS step tell the gateway step which adapters to
            // update. The DNS step must therefore run first.
            var result = NicUtils.SetDns4(logger, nicId, nicName, nicDesc, dnsAddresses, separator, force, out changed, out setNics, out gatewayIndexes, eths);
            // Interfaces are re-read so the gateway step sees the state after the DNS change
            // rather than the earlier snapshot.
            eths = this.GetAllNetworkInterfaces();
            // changed tells of a change by either step. The returned result is the one from the
            // DNS step.
            bool gatewayChanged;
            NicUtils.SetGateway4(logger, nicId, nicName, nicDesc, dnsAddresses, separator, force, out gatewayChanged, setNics, gatewayIndexes, eths);
            changed |= gatewayChanged;
            return result;
        }

        /// <inheritdoc/>
        public bool SetDns6(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList)
        {
            logger.LogTrace("SetDns6 ENTERED");
            logger.LogVerbose("SetDns6: before changing IPv6 DNS for '{0}' called with dnsaddresses of ", string.IsNullOrEmpty(nicName)?"NULLorEMPTY":nicName);
            foreach (var addr in dnsAddresses) { logger.LogVerbose("({0}), ", addr); }
            logger.LogVerbose(" and force of {0}", force ? "True" : "False");
            INetworkInterface[] eths = GetAllNetworkInterfaces();

            List<string> setNics = new List<string>();
            var gatewayIndexes = new List<int>();
            bool result = NicUtils.SetDns6(logger, nicId, nicName, nicDesc, dnsAddresses, separator, force, out changed, out setNics, out gatewayIndexes, eths);
            // Interfaces are re-read for the same reason as in SetDns4.
            eths = this.GetAllNetworkInterfaces();
            // As in SetDns4, changed tells of a change by either step.
            bool gatewayChanged;
            NicUtils.SetGateway6(logger, nicId, nicName, nicDesc, dnsAddresses, separator, force, out gatewayChanged, setNics, gatewayIndexes, eths);
            changed |= gatewayChanged;
			return result;
        }

        /// <inheritdoc/>
        public bool SetNameServersInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af)
        {
			return NicUtils.SetNameServersInRegistry(logger, nicId, nameservers, separator, af);
        }

        /// <inheritdoc/>
        public List<string> GetDnsSuffixListFromRegistry(ILogging log, IEnumerable<INetworkInterface> nics, AddressFamily af)
        {
            List<string> dnsSuffixList = new List<string>();

			try
			{
                using (RegistryKey localKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"))
                {
                    if (localKey != null)
                    {
                        string regValue = localKey.GetValue("DhcpDomain") as string;
                        if (regValue != null)
                        {
                            // Both values are comma-separated and are appended in order,
                            // DhcpDomain first. Duplicates are kept.
                            string[] domains = regValue.Split(new char[] { ',' });
                            dnsSuffixList.AddRange(domains);
                        }

                        regValue = localKey.GetValue("SearchList") as string;
                        if (regValue != null)
                        {
                            string[] domains = regValue.Split(new char[] { ',' });
                            dnsSuffixList.AddRange(domains);
                        }
                    }
                }
			}
            catch (Exception ex)
            {
                log.LogDebug("Exception while getting dns suffix list from registry: {0}", ex);
			}

            return dnsSuffixList;
        }

        /// <inheritdoc/>
        public List<string> GetUnifiedDnsSuffixList(ILogging log, IEnumerable<INetworkInterface> nics, AddressFamily af)
        {
			// A cached list is returned until the interval has passed since the last refresh. The
			// entry for af must already exist, because an unseeded family makes this indexer
			// throw. The constructor seeds InterNetwork, InterNetworkV6 and Unknown.
			DateTime nextCheck = _lastDnsSuffixListCheck[af].AddMilliseconds(this._dnsSuffixListCheckIntervalMilli);
			int result = DateTime.Now.CompareTo(nextCheck);
            // A result of zero or less means now is at or before nextCheck. For example, with a
            // 10-second interval and a last check at 12:00:00, calls up to 12:00:10 return the
            // cached list.
            if (result <= 0)
				return this._dnsSuffixes[af];
			// The time is stamped before the WMI query, so a failing query still holds off the
			// next attempt for a full interval. In that case the list stays empty, because it was
			// reset below.
			this._lastDnsSuffixListCheck[af] = DateTime.Now;	// only updating the 'last checked' data when the list is actually refreshed
			var nicIds = new HashSet<String>();
			foreach (INetworkInterface nic in nics)
			{
				nicIds.Add(nic.Id);
			}

			var uniqueEntries = new HashSet<String>();
			// The list is replaced rather than cleared. Callers holding the previous list keep
			// their old contents unchanged.
			this._dnsSuffixes[af] = new List<string>();
			try
			{
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SettingID,ServiceName,DNSDomainSuffixSearchOrder" +
					" FROM Win32_NetworkAdapterConfiguration"))
				{
					using (ManagementObjectCollection objects = searcher.Get())
					{
						foreach (ManagementBaseObject managementBaseObject in objects)
						{
							ManagementObject managementObject = managementBaseObject as ManagementObject;
							if (managementObject != null)
							{
								try
								{
									string settingId = (string)managementObject["SettingID"];
									// Only adapters whose Id appears in nics contribute. An empty
									// nics collection therefore always yields an empty list.
									if (!nicIds.Contains(settingId))
									{
										continue;	// next managementObject - don't let nics that we're no longer interested in contribute their bad dns entries
									}

									var dnsSuffixSearchOrder = managementObject.Properties["DNSDomainSuffixSearchOrder"].Value as string[];
									if (dnsSuffixSearchOrder == null) { continue; }	// next managementObject
									foreach (var searchOrderEntry in dnsSuffixSearchOrder)
									{
										// Duplicates across adapters are dropped while the order
										// of first appearance is kept.
										if (!uniqueEntries.Contains(searchOrderEntry))
										{
											uniqueEntries.Add(searchOrderEntry);
											this._dnsSuffixes[af].Add(searchOrderEntry);
										}
									}
								}
								catch (Exception ex)
								{
									this._logger.LogVerbose(ex.Message);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				log.LogVerbose("GetUnifiedDnsSuffixList exception: {0}", ex);
			}

			log.LogTrace("GetUnifiedDnsSuffixList: Retrived DNS suffix list directly from WMI " +
				"_dnsSuffixes='{0}'", string.Join(", ", this._dnsSuffixes[af].ToArray()));

			return this._dnsSuffixes[af];
		}

        /// <inheritdoc/>
        public void GetNameServersFromRegistry(ILogging logger, string nicId, AddressFamily af, out string[] nameservers, out char separator)
        {
			NicUtils.GetNameServersFromRegistry(nicId, af, out nameservers, out separator);
		}

        /// <inheritdoc/>
        public bool ExistsInRegistry(ILogging logger, string nicId, AddressFamily af)
        {
			return NicUtils.ExistsInRegistry(nicId, af);
		}

		private void NetworkAddressChangedEventHandler(object sender, EventArgs e)
        {
            // The null check skips forwarding when nothing has subscribed.
            if (this.NetworkAddressChanged != null)
            {
                this.NetworkAddressChanged(sender, e);
			}
		}

        /// <inheritdoc/>
        public void InvalidatedDNSSuffixListCache(AddressFamily af)
        {
			// Unknown means every family. Unspecified is reset too, so afterwards
			// GetUnifiedDnsSuffixList with Unspecified no longer throws on a missing key.
			if (af == AddressFamily.Unknown)
			{
				this._lastDnsSuffixListCheck[AddressFamily.Unknown] = DateTime.MinValue;
				this._lastDnsSuffixListCheck[AddressFamily.Unspecified] = DateTime.MinValue;
				this._lastDnsSuffixListCheck[AddressFamily.InterNetwork] = DateTime.MinValue;
				this._lastDnsSuffixListCheck[AddressFamily.InterNetworkV6] = DateTime.MinValue;
			}
			else
			{
				this._lastDnsSuffixListCheck[af] = DateTime.MinValue;
			}
			// The count logged is the number of cached family lists, not the number of entries
			// reset.
			this._logger.LogTrace("InvalidateDNSSuffixListCache called. {0} enteries were invalidated.", 
				this._dnsSuffixes.Count);
		}

		/// <summary>
		/// Stores a backup of the name servers for the given interface in the registry.
		/// </summary>
		/// <param name="logger">Logger.</param>
		/// <param name="nicId">Network interface id.</param>
		/// <param name="nameservers">Name servers to store.</param>
		/// <param name="separator">Separator between the name servers.</param>
		/// <param name="af">Address family.</param>
		/// <returns>The result of storing the backup.</returns>
		public bool SetPulseNameServersBackupInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af)
        {
			return NicUtils.SetPulseNameServersBackupInRegistry(logger, nicId, nameservers, separator, af);
		}

		/// <summary>
		/// Reads the backup of the name servers for the given interface from the registry.
		/// </summary>
		/// <param name="logger">Logger.</param>
		/// <param name="nicId">Network interface id.</param>
		/// <param name="af">Address family.</param>
		/// <param name="nameservers">Name servers read from the backup.</param>
		/// <param name="separator">Separator between the name servers.</param>
		public void GetPulseNameServerBackupFromRegistry(ILogging logger, string nicId, AddressFamily af,
			out string[] nameservers, out char separator)
        {
			NicUtils.GetPulseNameServerBackupFromRegistry(logger, nicId, af, out nameservers, out separator);
		}

        public List<string> GetGatewayAddresses(ILogging logger, string nicId, AddressFamily addressFamily, 
				out string nicDescription, out string nicName)
        {
			var eths = GetAllNetworkInterfaces();
			return NicUtils.GetGatewayAddresses(logger, nicId, eths, addressFamily, out nicDescription, out nicName);
		}

	}
}
