/*
 * Puts the machine-facing network operations behind an interface, so the NIC code can be given
 * DefaultNetworkAbstraction or another implementation. ERCService passes one instance to both
 * NicWatcher and NicManager. Changes arrive through the NetworkAddressChanged event. DNS servers
 * are read and written per adapter id and per address family.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Core
{
    /// <summary>
    /// What the NIC layer needs from the machine: its adapters, and the DNS settings of each one
    /// (live and in the registry). DefaultNetworkAbstraction is the real one.
    /// </summary>
    public interface INetworkAbstraction
    {
        event NetworkAddressChangedEventHandler NetworkAddressChanged;
        INetworkInterface[] GetAllNetworkInterfaces();
        /// <summary>
        /// SetDns4 and SetDns6 return a bool and also set changed. The adapter's id, name and
        /// description travel together with force and the gateway list.
        /// </summary>
        bool SetDns4(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList);
        bool SetDns6(ILogging logger, string nicId, string nicName, string nicDesc, string[] dnsAddresses, char separator, bool force, out bool changed, List<string> gatewayList);
        bool SetNameServersInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af);
        /// <summary>
        /// GetNameServersFromRegistry returns the separator along with the list.
        /// SetNameServersInRegistry and SetPulseNameServersBackupInRegistry take the same pair, so
        /// a list that was read can be written back with its separator.
        /// </summary>
        void GetNameServersFromRegistry(ILogging logger, string nicId, AddressFamily af, out string[] nameservers, out char separator);
        bool ExistsInRegistry(ILogging logger, string nicId, AddressFamily af);
        List<string> GetUnifiedDnsSuffixList(ILogging log, IEnumerable<INetworkInterface> nics, AddressFamily af);
        void InvalidatedDNSSuffixListCache(AddressFamily af);
        bool SetPulseNameServersBackupInRegistry(ILogging logger, string nicId, string[] nameservers, char separator, AddressFamily af);
        void GetPulseNameServerBackupFromRegistry(ILogging logger, string nicId, AddressFamily af, out string[] nameservers, out char separator);
        List<string> GetGatewayAddresses(ILogging logger, string nicId, AddressFamily addressFamily, out string nicDescription, out string nicName);
    }
}
