/*
 * Exposes NetworkProbe's resolver checks as an interface. Results come back through out parameters
 * rather than return values. Flags such as quickProtection, useA and useTXT steer how each probe
 * runs.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Core
{
    /// <summary>
    /// The system-resolver checks of NetworkProbe, as the network checkers call them.
    /// </summary>
    public interface INetworkProbe
    {
        /// <summary>
        /// Checks one resolver address and port, and reports separate results for the A and AAAA
        /// queries.
        /// </summary>
        bool VerifyResolver(string resolverAddress, ushort port, out ResolverVerificationResult o_aResult, out ResolverVerificationResult o_aaaaResult);
        void InvalidateCache();
        void Reset();
        /// <summary>
        /// The vettedResolversValid, resolvers and responsePackets outputs have the same types as
        /// the vetted inputs of CheckForDns64 and GetAllSystemResolvers, so one call's results can
        /// be passed to the others. currentState and af carry the caller's run state and address
        /// family.
        /// </summary>
        void CheckSystemResolvers(out bool o_hasIPv4Stack, out bool o_hasIPv6Stack, out bool o_hasWorkingIPv4Resolvers,
                                  out bool o_hasWorkingIPv6Resolvers, out IPAddress o_lan4, out IPAddress o_lan6, bool quickProtection,
                                  bool useA, bool useTXT, bool useVettedResolvers, out bool vettedResolversValid, out List<IPAddress> resolvers, out byte[][] responsePackets,
                                  int vettedProbeTimeBetweenProbes, bool forceVettedFullScan, DnsRunState currentState, AddressFamily af);
        void CheckForDns64(out bool o_dns64Detected, bool quickProtection, bool useVettedResolvers, bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets);
        HashSet<IPAddress> GetAllSystemResolvers(out bool o_hasIPv4Address, out bool o_hasIPv6Address, bool quickProtection, bool useA, bool useTXT, bool useVettedResolvers,
                                                 bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets, bool forceVettedFullScan, DnsRunState currentState);
    }
}
