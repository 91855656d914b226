using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Core
{
    /// <summary>
    /// Adapter plumbing behind DefaultNetworkAbstraction and the NIC managers: which adapters are
    /// active, their DNS servers live and in the registry (value NameServer under
    /// HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{id}, Tcpip6 for IPv6),
    /// setting them through netsh.exe, and a few address tests.
    /// </summary>
    public static class NicUtils
    {
        private const string IPv4InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
        private const string IPv6InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\";
        private const string AdapterClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        private const string NameServerValue = "NameServer";
        private const string NameServerBackupValue = "NameServerBackup";
        private const short WindowsAfInet = 2;
        private const short WindowsAfInet6 = 23;
        private const string AzureMetadataAddress = "169.254.169.254";
        private const string AzureMetadataPath = "/metadata/instance?api-version=2021-02-01";

        /// <summary>
        /// Gateways each adapter had before SetDns4/SetDns6 changed its DNS, by family and
        /// interface index; SetGateway4/SetGateway6 put back the ones that went missing.
        /// </summary>
        private static readonly Dictionary<Tuple<AddressFamily, int>, List<string>> s_gatewaysBeforeDnsChange = new Dictionary<Tuple<AddressFamily, int>, List<string>>();

        /// <summary>
        /// Whether the instance metadata service answered; asked once, by the first DNS change of
        /// an Azure adapter.
        /// </summary>
        private static bool? s_onAzure;

        [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterfaceEx")]
        private static extern int GetBestInterfaceEx(byte[] destinationSockaddr, out uint bestIfIndex);

        public static INetworkInterface[] Convert(NetworkInterface[] nics, ILogging logger)
        {
            return nics.Select(nic => (INetworkInterface)new MyNetworkInterface(nic, logger)).ToArray();
        }

        /// <summary>
        /// Adapters that are up, of a kind DNS protection handles (IsFullNic), not receive-only,
        /// and running the family's protocol. includeDown also keeps adapters that are down. A null
        /// array gives an empty one.
        /// </summary>
        public static INetworkInterface[] FilterForActiveNics(INetworkInterface[] nics, AddressFamily af, bool includeDown)
        {
            if (nics == null)
            {
                return new INetworkInterface[0];
            }
            NetworkInterfaceComponent component = af == AddressFamily.InterNetworkV6 ? NetworkInterfaceComponent.IPv6 : NetworkInterfaceComponent.IPv4;
            return nics.Where(nic => (nic.OperationalStatus == OperationalStatus.Up || (includeDown && nic.OperationalStatus == OperationalStatus.Down))
                && nic.IsFullNic() && !nic.IsReceiveOnly && nic.Supports(component)).ToArray();
        }

        /// <summary>
        /// False for loopback and tunnel adapters, which never get the local resolver.
        /// </summary>
        public static bool IsFullNic(this INetworkInterface nic)
        {
            return nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel;
        }

        /// <summary>
        /// Whether the adapter's configured (registry) servers hold localHost; containsLocalHost
        /// tells whether its live servers really do.
        /// </summary>
        public static bool UsesLocalhostAsDnsEntry(this INetworkInterface nic, AddressFamily af, string localHost, out bool containsLocalHost)
        {
            string[] configured;
            char separator;
            GetNameServersFromRegistry(nic.Id, af, out configured, out separator);
            containsLocalHost = GetNameServers(nic, af).Contains(localHost);
            return configured != null && configured.Contains(localHost);
        }

        /// <summary>
        /// The adapter's addresses of the family as text; Unspecified gives all.
        /// </summary>
        public static List<string> GetUnicastAddresses(INetworkInterface nic, AddressFamily af)
        {
            return nic.GetIPProperties().UnicastAddresses.Where(a => af == AddressFamily.Unspecified || a.Address.AddressFamily == af)
                .Select(a => a.Address.ToString()).ToList();
        }

        /// <summary>
        /// The DNS servers of the family the adapter uses now, as text (IPv6 may keep a %scope).
        /// </summary>
        public static List<string> GetNameServers(INetworkInterface nic, AddressFamily af)
        {
            return nic.GetIPProperties().DnsAddresses.Where(a => a.AddressFamily == af).Select(a => a.ToString()).ToList();
        }

        public static void BuildActiveNicDetails(ILogging logger, INetworkAbstraction net, INetworkInterface[] nics, out List<NicDetails> ipv4, out List<NicDetails> ipv6)
        {
            ipv4 = FilterForActiveNics(nics, AddressFamily.InterNetwork, false).Select(nic => new NicDetails(logger, net, nic, AddressFamily.InterNetwork)).ToList();
            ipv6 = FilterForActiveNics(nics, AddressFamily.InterNetworkV6, false).Select(nic => new NicDetails(logger, net, nic, AddressFamily.InterNetworkV6)).ToList();
        }

        public static bool ExistsInRegistry(string nicId, AddressFamily af)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InterfaceKeyPath(nicId, af)))
            {
                return key != null;
            }
        }

        /// <summary>
        /// nameservers is null when the adapter has no NameServer value; separator is the one the
        /// value uses (',' unless it holds only spaces between entries).
        /// </summary>
        public static void GetNameServersFromRegistry(string nicId, AddressFamily af, out string[] nameservers, out char separator)
        {
            ReadServerList(nicId, af, NameServerValue, out nameservers, out separator);
        }

        /// <summary>
        /// An empty list makes the adapter take its servers from DHCP again.
        /// </summary>
        public static bool SetNameServersInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af)
        {
            return WriteServerList(logger, nicId, af, NameServerValue, nameservers, separator);
        }

        /// <summary>
        /// The VPN (Pulse) keeps an adapter's own servers in NameServerBackup while it has changed
        /// them.
        /// </summary>
        public static void GetPulseNameServerBackupFromRegistry(ILogging logger, string nicId, AddressFamily af, out string[] nameservers, out char separator)
        {
            ReadServerList(nicId, af, NameServerBackupValue, out nameservers, out separator);
        }

        public static bool SetPulseNameServersBackupInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af)
        {
            return WriteServerList(logger, nicId, af, NameServerBackupValue, nameservers, separator);
        }

        public static bool SetDns4(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, out List<string> setNics, out List<int> gatewayIndexes, INetworkInterface[] eths)
        {
            return SetDns(AddressFamily.InterNetwork, logger, nicId, nicName, dnsAddresses, separator, force, out changed, out setNics, out gatewayIndexes, eths);
        }

        public static bool SetDns6(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, out List<string> setNics, out List<int> gatewayIndexes, INetworkInterface[] eths)
        {
            return SetDns(AddressFamily.InterNetworkV6, logger, nicId, nicName, dnsAddresses, separator, force, out changed, out setNics, out gatewayIndexes, eths);
        }

        public static void SetGateway4(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> setNics, List<int> gatewayIndexes, INetworkInterface[] eths)
        {
            SetGateway(AddressFamily.InterNetwork, logger, out changed, gatewayIndexes, eths);
        }

        public static void SetGateway6(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> setNics, List<int> gatewayIndexes, INetworkInterface[] eths)
        {
            SetGateway(AddressFamily.InterNetworkV6, logger, out changed, gatewayIndexes, eths);
        }

        /// <summary>
        /// The gateways of the family on the adapter nicId, with its description and name (empty
        /// when the adapter is not in eths).
        /// </summary>
        public static List<string> GetGatewayAddresses(ILogging logger, string nicId, INetworkInterface[] eths, AddressFamily af, out string nicDescription, out string nicName)
        {
            nicDescription = string.Empty;
            nicName = string.Empty;
            INetworkInterface nic = eths.FirstOrDefault(eth => eth.Id == nicId);
            if (nic == null)
            {
                return new List<string>();
            }
            nicDescription = nic.Description;
            nicName = nic.Name;
            return GatewaysOf(nic, af);
        }

        /// <summary>
        /// True for Hyper-V and Azure adapters (by the description and driver patterns in Flags):
        /// their transient DNS servers are kept and their gateways are watched across DNS changes.
        /// </summary>
        public static bool ShouldDisallowTransientDnsAddressesForNic(ILogging logger, INetworkInterface nic)
        {
            Flags flags = Flags.GetFlags(logger);
            bool match = MatchesAdapter(nic, flags.HyperVBareMetalDescriptionList.Concat(flags.HyperVAzureDescriptionList), flags.HyperVBareMetalDriverList.Concat(flags.HyperVAzureDriverList));
            if (match)
            {
                logger.LogDebug("interface '{0}' ({1}, driver {2}) is a Hyper-V adapter", nic.Name, nic.Description, GetDriverImagePath(nic.Id));
            }
            return match;
        }

        private static bool MatchesAdapter(INetworkInterface nic, IEnumerable<string> descriptionPatterns, IEnumerable<string> driverPatterns)
        {
            string description = nic.Description ?? string.Empty;
            string driver = GetDriverImagePath(nic.Id);
            return descriptionPatterns.Any(p => Regex.IsMatch(description, p, RegexOptions.IgnoreCase))
                || (driver != null && driverPatterns.Any(p => Regex.IsMatch(driver, p, RegexOptions.IgnoreCase)));
        }

        /// <summary>
        /// Hyper-V adapters have their gateways watched across DNS changes; one that only the Azure
        /// patterns match only on Azure, that is when the instance metadata service answers, or
        /// when ignore_szure_and_restore_gateway.flag skips that test.
        /// </summary>
        private static bool ShouldRestoreGateways(ILogging logger, INetworkInterface nic)
        {
            Flags flags = Flags.GetFlags(logger);
            if (!ShouldDisallowTransientDnsAddressesForNic(logger, nic))
            {
                return false;
            }
            if (flags.IgnoreAzureTestAndRestoreGateways || MatchesAdapter(nic, flags.HyperVBareMetalDescriptionList, flags.HyperVBareMetalDriverList))
            {
                return true;
            }
            lock (s_gatewaysBeforeDnsChange)
            {
                if (s_onAzure == null)
                {
                    // azure_metadata_address.flag replaces the built-in address (runs off Windows point it here).
                    s_onAzure = AzureDetectionViaHeaders.AzureTestUsingMetadata(flags.AzureMetadataAddress ?? AzureMetadataAddress, 80, AzureMetadataPath);
                    logger.LogInfo("instance metadata service {0}", s_onAzure.Value ? "answered: on Azure, gateways of Azure adapters are restored" : "did not answer: not on Azure");
                }
                return s_onAzure.Value;
            }
        }

        /// <summary>
        /// The interface Windows would send to destination through (iphlpapi GetBestInterfaceEx).
        /// </summary>
        public static bool GetBestInterface(IPAddress destination, out uint index)
        {
            byte[] address = destination.GetAddressBytes();
            byte[] sockaddr = new byte[28];
            bool v6 = destination.AddressFamily == AddressFamily.InterNetworkV6;
            BitConverter.GetBytes(v6 ? WindowsAfInet6 : WindowsAfInet).CopyTo(sockaddr, 0);
            address.CopyTo(sockaddr, v6 ? 8 : 4);
            if (v6)
            {
                BitConverter.GetBytes((uint)destination.ScopeId).CopyTo(sockaddr, 24);
            }
            return GetBestInterfaceEx(sockaddr, out index) == 0;
        }

        public static bool IsLinkLocal(IPAddress address)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] bytes = address.GetAddressBytes();
                return bytes[0] == 169 && bytes[1] == 254;
            }
            return address.IsIPv6LinkLocal;
        }

        /// <summary>
        /// Teredo addresses (2001::/32).
        /// </summary>
        public static bool IsTeredoAddress(IPAddress address)
        {
            return address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv6Teredo;
        }

        /// <summary>
        /// The well-known site-local DNS anycast addresses fec0:0:0:ffff::1, ::2 and ::3.
        /// </summary>
        public static bool IsSiteLocalAnyCast(string address)
        {
            IPAddress parsed;
            if (address == null || !IPAddress.TryParse(address.Split('%')[0], out parsed))
            {
                return false;
            }
            return new[] { "fec0:0:0:ffff::1", "fec0:0:0:ffff::2", "fec0:0:0:ffff::3" }.Any(a => IPAddress.Parse(a).Equals(parsed));
        }

        private static string InterfaceKeyPath(string nicId, AddressFamily af)
        {
            return (af == AddressFamily.InterNetworkV6 ? IPv6InterfacesKey : IPv4InterfacesKey) + nicId;
        }

        private static void ReadServerList(string nicId, AddressFamily af, string valueName, out string[] nameservers, out char separator)
        {
            nameservers = null;
            separator = ',';
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InterfaceKeyPath(nicId, af)))
            {
                string value = key == null ? null : key.GetValue(valueName) as string;
                if (value != null)
                {
                    if (value.Contains(' ') && !value.Contains(','))
                    {
                        separator = ' ';
                    }
                    nameservers = value.Split(separator);
                }
            }
        }

        private static bool WriteServerList(ILogging logger, string nicId, AddressFamily af, string valueName, string[] nameservers, char separator)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InterfaceKeyPath(nicId, af)))
                {
                    key.SetValue(valueName, string.Join(separator.ToString(), nameservers ?? new string[0]));
                }
                logger.LogDebug("{0} of {1} ({2}) set to [{3}]", valueName, nicId, af, string.Join(", ", nameservers ?? new string[0]));
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError("unable to write {0} of {1} ({2}): {3}", valueName, nicId, af, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the adapter's NameServer value and applies the servers through netsh (an empty
        /// list goes back to DHCP). Nothing is done when the value already holds them and force is
        /// false.
        /// </summary>
        private static bool SetDns(AddressFamily af, ILogging logger, string nicId, string nicName, string[] dnsAddresses, char separator, bool force, out bool changed, out List<string> setNics, out List<int> gatewayIndexes, INetworkInterface[] eths)
        {
            changed = false;
            setNics = new List<string>();
            gatewayIndexes = new List<int>();
            string[] wanted = (dnsAddresses ?? new string[0]).Where(a => !string.IsNullOrEmpty(a)).ToArray();

            string[] current;
            char currentSeparator;
            GetNameServersFromRegistry(nicId, af, out current, out currentSeparator);
            if (!force && (current ?? new string[0]).Where(a => a.Length > 0).SequenceEqual(wanted))
            {
                logger.LogTrace("dns servers of {0} ({1}) are already [{2}]", nicId, af, string.Join(", ", wanted));
                return true;
            }

            INetworkInterface nic = eths == null ? null : eths.FirstOrDefault(eth => eth.Id == nicId);
            string name = nic != null ? nic.Name : nicName;
            if (nic != null && !Flags.GetFlags(logger).DoNotAttemptToRestoreGateways && ShouldRestoreGateways(logger, nic))
            {
                int index = InterfaceIndex(nic, af);
                lock (s_gatewaysBeforeDnsChange)
                {
                    s_gatewaysBeforeDnsChange[Tuple.Create(af, index)] = GatewaysOf(nic, af);
                }
                gatewayIndexes.Add(index);
            }

            if (!SetNameServersInRegistry(logger, nicId, wanted, separator, af))
            {
                return false;
            }
            string family = af == AddressFamily.InterNetworkV6 ? "ipv6" : "ipv4";
            bool ok = wanted.Length == 0
                ? RunNetsh(logger, string.Format("interface {0} set dnsservers name=\"{1}\" source=dhcp", family, name))
                : RunNetsh(logger, string.Format("interface {0} set dnsservers name=\"{1}\" source=static address={2} register=primary validate=no", family, name, wanted[0]));
            for (int i = 1; ok && i < wanted.Length; i++)
            {
                ok = RunNetsh(logger, string.Format("interface {0} add dnsservers name=\"{1}\" address={2} index={3} validate=no", family, name, wanted[i], i + 1));
            }
            changed = true;
            setNics.Add(nicId);
            logger.LogDebug("dns servers of {0} ({1}, {2}) set to [{3}]", nicId, name, af, string.Join(", ", wanted));
            return ok;
        }

        /// <summary>
        /// Adds back each gateway that an adapter in gatewayIndexes had before its DNS change and
        /// has lost since. changed: a gateway was put back.
        /// </summary>
        private static void SetGateway(AddressFamily af, ILogging logger, out bool changed, List<int> gatewayIndexes, INetworkInterface[] eths)
        {
            changed = false;
            if (gatewayIndexes == null || gatewayIndexes.Count == 0)
            {
                return;
            }
            string family = af == AddressFamily.InterNetworkV6 ? "ipv6" : "ipv4";
            string defaultRoute = af == AddressFamily.InterNetworkV6 ? "::/0" : "0.0.0.0/0";
            foreach (INetworkInterface nic in eths.Where(eth => gatewayIndexes.Contains(InterfaceIndex(eth, af))))
            {
                int index = InterfaceIndex(nic, af);
                List<string> before;
                lock (s_gatewaysBeforeDnsChange)
                {
                    if (!s_gatewaysBeforeDnsChange.TryGetValue(Tuple.Create(af, index), out before))
                    {
                        continue;
                    }
                }
                foreach (string gateway in before.Except(GatewaysOf(nic, af)))
                {
                    logger.LogInfo("gateway {0} of {1} was lost by the dns change; adding it back", gateway, nic.Name);
                    changed |= RunNetsh(logger, string.Format("interface {0} add route {1} interface={2} nexthop={3}", family, defaultRoute, index, gateway));
                }
            }
        }

        private static int InterfaceIndex(INetworkInterface nic, AddressFamily af)
        {
            IIPInterfaceProperties props = nic.GetIPProperties();
            return af == AddressFamily.InterNetworkV6 ? props.GetIPv6Properties().Index : props.GetIPv4Properties().Index;
        }

        private static List<string> GatewaysOf(INetworkInterface nic, AddressFamily af)
        {
            return nic.GetIPProperties().GatewayAddresses.Where(g => g.Address.AddressFamily == af).Select(g => g.Address.ToString()).ToList();
        }

        /// <summary>
        /// The driver file of the adapter (ImagePath of the service its network-class entry names),
        /// or null.
        /// </summary>
        private static string GetDriverImagePath(string nicId)
        {
            using (RegistryKey adapters = Registry.LocalMachine.OpenSubKey(AdapterClassKey))
            {
                if (adapters == null)
                {
                    return null;
                }
                // Only the numbered entries are adapters; "Properties" can not be opened.
                foreach (string entry in adapters.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
                {
                    using (RegistryKey adapter = adapters.OpenSubKey(entry))
                    {
                        string service = adapter == null ? null : adapter.GetValue("Service") as string;
                        if (service != null && string.Equals(adapter.GetValue("NetCfgInstanceId") as string, nicId, StringComparison.OrdinalIgnoreCase))
                        {
                            using (RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service))
                            {
                                return serviceKey == null ? null : serviceKey.GetValue("ImagePath") as string;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs netsh.exe from the system folder with the arguments and waits; true when it exits
        /// with 0.
        /// </summary>
        private static bool RunNetsh(ILogging logger, string arguments)
        {
            string netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
            logger.LogTrace("cmd: {0} {1}", netsh, arguments);
            using (Process p = Process.Start(new ProcessStartInfo(netsh, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    logger.LogError("netsh {0} failed with {1}: {2}", arguments, p.ExitCode, output.Trim());
                }
                return p.ExitCode == 0;
            }
        }
    }
}
