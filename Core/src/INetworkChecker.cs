/*
 * Two resolver checkers, one for IPv4 and one for IPv6, each forward every call to the same kind
 * of INetworkProbe and reshape what it reports. Vetted-resolver lists, response packets and the
 * run state pass through unchanged. The probe does all resolver discovery, verification, DNS64
 * detection and caching. The two classes differ only in SystemResolversAreResponding: which
 * address family they hand to CheckSystemResolvers, and how they turn the probe's has-IPv4 and
 * has-IPv6 flags into stack, dual-stack and source-address results.
 */
using System.Collections.Generic;
using System.Net;

namespace Core
{
	/// <summary>
	/// One address family's view of the system resolvers, as the state machine uses it.
	/// </summary>
	public interface INetworkChecker
	{
		/// <summary>
		/// Returns the probe's set of system resolvers, so a resolver appears at most once. Both
		/// address flags are filled by the probe as out values.
		/// </summary>
		HashSet<IPAddress> GetResolversForActiveNics(out bool o_systemHasIPv4Address, out bool o_systemHasIPv6Address, bool quickProtection, bool useA, bool useTXT, bool useVettedResolvers, bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets, bool forceVettedFullScan, DnsRunState currentState);
		bool VerifyResolver(string resolverAddress, ushort port, out ResolverVerificationResult aResult, out ResolverVerificationResult aaaaResult);
		bool NetworkHasDns64(bool quickProtection, bool useVettedResolvers, bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets);
		void InvalidateCache();
		/// <summary>
		/// Reports everything through out parameters. The caller reads network presence, dual-stack
		/// state, the source address and the vetted-resolver results from one call.
		/// </summary>
		void SystemResolversAreResponding(out bool o_networkStackExists, out bool o_dualStackExists, out bool o_dualStackRequired, out IPAddress o_interfaceAddressUsed, bool quickProtection, bool useA, bool useTXT, bool useVettedResolvers, out bool vettedResolversValid, out List<IPAddress> resolvers, out byte[][] responsePackets, int vettedProbeTimeBetweenProbes, bool forceVettedFullScan, DnsRunState currentState, out bool o_has4, out bool o_has6, out bool o_hasWorkingV4Resolvers, out bool o_hasWorkingV6Resolvers);
	}

	/// <summary>
	/// IPv4 view: the network stack counts as present when the probe finds IPv4, and a dual stack
	/// is never demanded.
	/// </summary>
	public class IPv4NetworkChecker : INetworkChecker
	{
		private readonly ILogging _logger;
		/// <summary>
		/// Every network operation of this checker goes through this probe; the checker keeps no
		/// state of its own.
		/// </summary>
		private readonly INetworkProbe _netprobe;

		/// <summary>
		/// Dependencies are stored as given. A null probe would only fail when a method first calls
		/// it.
		/// </summary>
		public IPv4NetworkChecker(ILogging logger, INetworkProbe networkProbe)
		{
			_logger = logger;
			_netprobe = networkProbe;
		}

		public HashSet<IPAddress> GetResolversForActiveNics(out bool o_systemHasIPv4Address, out bool o_systemHasIPv6Address, bool quickProtection, bool useA, bool useTXT, bool useVettedResolvers, bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets, bool forceVettedFullScan, DnsRunState currentState)
		{
			o_systemHasIPv6Address = false;
			// The probe must assign both out flags, so the value it reports for IPv6 is what the
			// caller receives.
			return _netprobe.GetAllSystemResolvers(out o_systemHasIPv4Address, out o_systemHasIPv6Address, quickProtection, useA, useTXT, useVettedResolvers, vettedResolversValid, vettedResolvers, vettedResponsePackets, forceVettedFullScan, currentState);
		}

		public bool VerifyResolver(string resolverAddress, ushort port, out ResolverVerificationResult aResult, out ResolverVerificationResult aaaaResult)
		{
			// Passes the address and port straight through. The A and AAAA outcomes come back
			// separately from the probe alongside the overall boolean.
			return _netprobe.VerifyResolver(resolverAddress, port,  out aResult, out aaaaResult);
		}

		public bool NetworkHasDns64(bool quickProtection, bool useVettedResolvers, bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets)
		{
			bool result;
			// The probe reports DNS64 through an out flag, and this method turns that flag into
			// its return value.
			_netprobe.CheckForDns64(out result, quickProtection, useVettedResolvers, vettedResolversValid, vettedResolvers, vettedResponsePackets);
			return result;
		}

		public void InvalidateCache()
		{
			// Clearing is delegated, so the next probe call has to gather its resolver data again.
			_netprobe.InvalidateCache();
		}

		public void SystemResolversAreResponding(out bool o_networkStackExists, out bool o_dualStackExists, out bool o_dualStackRequired, out IPAddress o_interfaceAddressUsed, bool quickProtection, bool useA, bool useTXT, bool useVettedResolvers, out bool vettedResolversValid, out List<IPAddress> resolvers, out byte[][] responsePackets, int vettedProbeTimeBetweenProbes, bool forceVettedFullScan, DnsRunState currentState, out bool o_has4, out bool o_has6, out bool o_hasWorkingV4Resolvers, out bool o_hasWorkingV6Resolvers)
		{
			resolvers = new List<IPAddress>();
			responsePackets = null;
			// InterNetwork tells the probe to run its resolver checks over IPv4. The list and
			// packet defaults set just above are replaced by the probe's out values.
			_netprobe.CheckSystemResolvers(out o_has4, out o_has6, out o_hasWorkingV4Resolvers, out o_hasWorkingV6Resolvers, out var v4source, out var v6source, quickProtection, useA, useTXT, useVettedResolvers, out vettedResolversValid, out resolvers, out responsePackets, vettedProbeTimeBetweenProbes, forceVettedFullScan, currentState, System.Net.Sockets.AddressFamily.InterNetwork);
			// Logs the four raw probe flags before they are mapped into the checker's own results.
			_logger.LogDebug("SystemResolversAreResponding has4={0} has6={1} hasWorkingV4Resolvers={2} hasWorkingV6Resolvers={3}", o_has4.ToString(), o_has6.ToString(), o_hasWorkingV4Resolvers.ToString(), o_hasWorkingV6Resolvers.ToString());
			// Presence follows has4 alone, and dual stack needs both flags. For example, has4=true
			// and has6=false gives stack present and no dual stack.
			o_networkStackExists = o_has4;
			o_dualStackExists = o_has4 && o_has6;
			o_dualStackRequired = false;
			// The source address is the IPv4 one the probe reported.
			o_interfaceAddressUsed = v4source;
		}

	}
	/// <summary>
	/// IPv6 view: it asks the probe about InterNetworkV6, judges presence by IPv6 and always marks
	/// dual stack as required.
	/// </summary>
	public class IPv6NetworkChecker : INetworkChecker
	{
		private readonly ILogging _logger;
		private readonly INetworkProbe _netprobe;

		public IPv6NetworkChecker(ILogging logger, INetworkProbe networkProbe)
		{
			_logger = logger;
			_netprobe = networkProbe;
		}

		public HashSet<IPAddress> GetResolversForActiveNics(out bool o_systemHasIPv4Address, out bool o_systemHasIPv6Address, bool quickProtection, bool useA, bool useTXT, bool useVettedResolvers, bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets, bool forceVettedFullScan, DnsRunState currentState)
		{
			// Both address flags come straight from the probe.
			return _netprobe.GetAllSystemResolvers(out o_systemHasIPv4Address, out o_systemHasIPv6Address, quickProtection, useA, useTXT, useVettedResolvers, vettedResolversValid, vettedResolvers, vettedResponsePackets, forceVettedFullScan, currentState);
		}

		public bool VerifyResolver(string resolverAddress, ushort port, out ResolverVerificationResult aResult, out ResolverVerificationResult aaaaResult)
		{
			return _netprobe.VerifyResolver(resolverAddress, port, out aResult, out aaaaResult);
		}

		public bool NetworkHasDns64(bool quickProtection, bool useVettedResolvers, bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets)
		{
			bool result;
			_netprobe.CheckForDns64(out result, quickProtection, useVettedResolvers, vettedResolversValid, vettedResolvers, vettedResponsePackets);
			return result;
		}

		public void InvalidateCache()
		{
			_netprobe.InvalidateCache();
		}

		public void SystemResolversAreResponding(out bool o_networkStackExists, out bool o_dualStackExists, out bool o_dualStackRequired, out IPAddress o_interfaceAddressUsed, bool quickProtection, bool useA, bool useTXT, bool useVettedResolvers, out bool vettedResolversValid, out List<IPAddress> resolvers, out byte[][] responsePackets, int vettedProbeTimeBetweenProbes, bool forceVettedFullScan, DnsRunState currentState, out bool o_hasv4, out bool o_hasv6, out bool o_hasWorkingV4Resolvers, out bool o_hasWorkingV6Resolvers)
		{
			o_interfaceAddressUsed = null;
			o_networkStackExists = false;
			resolvers = new List<IPAddress>();
			responsePackets = null;

			// InterNetworkV6 tells the probe to run the same checks over IPv6.
			_netprobe.CheckSystemResolvers(out o_hasv4, out o_hasv6, out o_hasWorkingV4Resolvers, out o_hasWorkingV6Resolvers, out var v4source, out var v6source, quickProtection, useA, useTXT, useVettedResolvers, out vettedResolversValid, out resolvers, out responsePackets, vettedProbeTimeBetweenProbes, forceVettedFullScan, currentState, System.Net.Sockets.AddressFamily.InterNetworkV6);
			// With has4=true and has6=true, the stack is present and dual stack exists. With
			// has6=false, the stack counts as absent even if IPv4 works.
			o_networkStackExists = o_hasv6;
			o_dualStackExists = o_hasv4 && o_hasv6;
			// Set to true on every call, unlike the IPv4 checker, which always reports false.
			o_dualStackRequired = true;
			// The source address is the IPv6 one the probe reported.
			o_interfaceAddressUsed = v6source;
		}
	}
}
