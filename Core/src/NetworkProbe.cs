/*
 * Probes the host's network to find which IP stacks are active, which system DNS resolvers answer,
 * whether a resolver synthesizes IPv6 answers (DNS64), and which local address traffic to the
 * outside leaves from. CheckSystemResolvers and CheckForDns64 are the cached entry points. Each
 * returns values held in static fields until a shared deadline passes or the detected stacks
 * change. It then runs its helper, which takes resolver addresses from the NIC defaults through
 * GetAllSystemResolvers and queries them over UDP through SendParallelQueries. Both entry points
 * share one deadline, one adaptive cache interval and one failure counter, and CheckForDns64 can
 * reuse the vetted resolver list and reply packets that CheckSystemResolvers hands out.
 */
namespace Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Detection results and caching state live in static fields shared by every instance. Per
    /// instance there are only the logger, the NIC manager, the two maximum cache intervals, the
    /// lock and the forced verification results.
    /// </summary>
    public class NetworkProbe : INetworkProbe
    {
        /// <summary>
        /// Query name for the A and AAAA queries in VerifyResolver and for the AAAA query in
        /// CheckForDns64Helper; in both places an AAAA answer for it is reported as DNS64.
        /// </summary>
        public const string ApiHostnameV4 = "api-ipv4.pririren.com";
        public const string ApiHostnameV6 = "api-ipv6.pririren.com";
        public const string ApiStatusUrlV4 = "https://" + ApiHostnameV4 + "/v3/status";
        public const string ApiStatusUrlV6 = "https://" + ApiHostnameV6 + "/v3/status";
        private readonly ILogging _logger;
        private readonly INicManager _nicManager;
        /// <summary>
        /// Upper bounds, in milliseconds, on how far the adaptive cache interval may push the
        /// deadline after a successful or a failed refresh.
        /// </summary>
        private readonly uint _probeSuccessCacheIntervalMillis;
        private readonly uint _probeFailureCacheIntervalMillis;
        /// <summary>
        /// Time at which cached results go stale. DateTime.MaxValue marks a deadline that was never
        /// set, and the first construction replaces it with now. Both checks read and move this one
        /// deadline, so whichever refreshes first after expiry sets the next deadline for both.
        /// </summary>
        private static DateTime _isKnownExpiry = DateTime.MaxValue;
        /// <summary>
        /// Consecutive failed refreshes, counted by both CheckSystemResolvers and CheckForDns64 and
        /// reset to 0 by a success in either. Once it passes 6 the failing result is cached anyway
        /// and the counter is held at 6.
        /// </summary>
        private static int _failureCount;
        /// <summary>
        /// True while the cached stack, resolver and LAN values may be returned without probing. It
        /// is cleared on expiry, when the detected stacks change, and by InvalidateCache, Reset and
        /// every construction.
        /// </summary>
        private static bool _checkedSystemResolvers;
        /// <summary>
        /// Local addresses of the interface that routes toward a fixed public resolver address.
        /// They are filled only when resolvers of that family answered in an accepted refresh, and
        /// are null otherwise.
        /// </summary>
        private static System.Net.IPAddress _lan4;
        private static System.Net.IPAddress _lan6;
        /// <summary>
        /// Whether the last accepted refresh found an active NIC with a usable address of that
        /// family. CheckSystemResolvers compares its own NIC scan against these to notice stack
        /// changes.
        /// </summary>
        private static bool _hasIPv6;
        private static bool _hasIPv4;
        /// <summary>
        /// Whether at least one resolver of that family counted as working in the last accepted
        /// refresh. It counts if it answered a probe, sits in the vetted cache, or quick protection
        /// assumed it.
        /// </summary>
        private static bool _hasIPv4Resolvers;
        private static bool _hasIPv6Resolvers;
        /// <summary>
        /// Lets the first cache hit in CheckForDns64 after a refresh log at Debug level and later
        /// hits log at Trace.
        /// </summary>
        private static bool _loggedFirstDns64CacheMessage;
        /// <summary>
        /// _checkedDns64 plays the role of _checkedSystemResolvers for the DNS64 result held in
        /// _dns64Detected.
        /// </summary>
        private static bool _checkedDns64;
        private static bool _dns64Detected;

        /* cache data which is required by VettedResolvers */
        private static List<System.Net.IPAddress> _vettedResolvers = new List<System.Net.IPAddress>();
        /// <summary>
        /// Index-aligned with _vettedResolvers: slot i holds the reply from resolver i, which may
        /// be null. The array can be longer than the list, with trailing null slots for probed
        /// resolvers that were not added.
        /// </summary>
        static byte[][] _vettedResponsePackets = null;
        /// <summary>
        /// Set when a non-empty vetting round is merged. It is cleared by a full rescan or when
        /// vetting is off. When a caller passes it on as true, CheckForDns64Helper asks only the
        /// vetted resolvers.
        /// </summary>
        static bool _vettedResolversValid = false;
        /// <summary>
        /// Time of the last vetting probe round. DateTime.MaxValue means the timer has not started,
        /// and the first non-forced vetted refresh only starts it, without probing.
        /// </summary>
        static DateTime _vettedProbeLastProbeTime = DateTime.MaxValue;

        /// <summary>
        /// Floor of the adaptive cache interval. The interval returns to this value on
        /// construction, on Reset, and on the first failure after a success.
        /// </summary>
        private const uint MinCacheInterval = 10 * 1000; // 10secs
        /// <summary>
        /// Adaptive interval. It doubles after each expired successful refresh while below the
        /// success maximum, and grows by half after failures while below the failure maximum.
        /// </summary>
        private static uint _currentCacheIntervalMillis;
        /// <summary>
        /// When forceResult is true, VerifyResolver replaces its computed A and AAAA outcomes with
        /// aResult and aaaaResult.
        /// </summary>
        private ResolverVerificationResult aResult, aaaaResult;
        private bool forceResult = false;

        /// <summary>
        /// Taken by the public cache methods and again by CheckSystemResolversHelper. Monitor locks
        /// are reentrant, so the nested acquisition on the same thread does not block.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Resets the static detection flags and the cache interval on every construction, so the
        /// first calls on a new instance probe again. The deadline moves to now only when it was
        /// never set; later constructions keep it, but the cleared flags still force a refresh. The
        /// vetted cache, its probe timer, the previous resolver set and the failure counter are
        /// left as they are.
        /// </summary>
        public NetworkProbe(ILogging logger, INicManager nicManager, bool supportDns64,
                            uint probeSucceededMaxCacheTimeMillis, uint probeFailedMaxCacheTimeMillis)
        {
            _logger = new LogWrapper(logger, "NetworkProbe: ");
            _nicManager = nicManager;
            _probeSuccessCacheIntervalMillis = probeSucceededMaxCacheTimeMillis;
            _probeFailureCacheIntervalMillis = probeFailedMaxCacheTimeMillis;

            if (_isKnownExpiry == System.DateTime.MaxValue)
            {
                _isKnownExpiry = System.DateTime.Now; // this will cause a check
            }
            _lan4 = null;
            _lan6 = null;
            _hasIPv4 = false;
            _hasIPv6 = false;
            _dns64Detected = false;
            _hasIPv4Resolvers = false;
            _hasIPv6Resolvers = false;

            _checkedSystemResolvers = false;
            _checkedDns64 = false;
            _loggedFirstDns64CacheMessage = false;

            // Starting at the 10 s floor with a 60 000 ms success maximum, successive successful
            // refreshes cache for 10, 20 and 40 s, then for 60 s from there on.
            _currentCacheIntervalMillis = MinCacheInterval;
        }

        /// <summary>
        /// Maps a family to the label used in the LAN-address error logs. Any family other than
        /// IPv4 or IPv6 gives an empty string.
        /// </summary>
        private static string AddressFamilyToIpString(AddressFamily af)
        {
            if (AddressFamily.InterNetwork == af) return "IPv4";
            if (AddressFamily.InterNetworkV6 == af) return "IPv6";
            return string.Empty;
        }

        /// <summary>
        /// Returns the first gateway of the destination's family on the interface the system route
        /// lookup picks for the destination. NicUtils.GetBestInterface gives that interface's
        /// index, which is matched against the per-family Index of each NIC's IP properties. NICs
        /// without a gateway of that family are passed over. Returns null if the lookup fails or no
        /// NIC matches.
        /// </summary>
        private IPAddress GetGatewayAddress(IPAddress destinationAddress)
        {
            uint index;
            if (!NicUtils.GetBestInterface(destinationAddress, out index)) 
            {
                return null;
            }

            var family = destinationAddress.AddressFamily;

            INetworkInterface[] interfacesRaw;
            INetworkInterface[] interfaces = _nicManager.GetAllNics(out interfacesRaw);

            foreach (INetworkInterface ni in interfaces)
            {
                IIPInterfaceProperties properties = ni.GetIPProperties();
                if (null != properties)
                {
                    IGatewayIPAddressInformation gateway = null;
                    var addresses = properties.GatewayAddresses;
                    if (null != addresses)
                    {
                        // Only the first gateway of the matching family on each NIC is considered.
                        foreach (IGatewayIPAddressInformation a in addresses)
                        {
                            if (family == a.Address.AddressFamily)
                            {
                                gateway = a;
                                break;
                            }
                        }

                        if (null != gateway)
                        {
                            if (AddressFamily.InterNetwork == family && ni.Supports(NetworkInterfaceComponent.IPv4))
                            {
                                IIPv4InterfaceProperties v4Properties = null;
                                if (ni.Supports(NetworkInterfaceComponent.IPv4))
                                {
                                    v4Properties = properties.GetIPv4Properties();
                                }
                                
                                // A NIC that supports IPv4 but exposes no IPv4 properties is
                                // skipped and the search moves on to the next NIC.
                                if (null == v4Properties)
                                {
                                    continue;
                                }

                                if (v4Properties.Index == index)
                                {
                                    return gateway.Address;
                                }
                            }

                            if (AddressFamily.InterNetworkV6 == family && ni.Supports(NetworkInterfaceComponent.IPv6))
                            {
                                IIPv6InterfaceProperties v6Properties = null;
                                if (ni.Supports(NetworkInterfaceComponent.IPv6))
                                {
                                    v6Properties = properties.GetIPv6Properties();
                                }

                                if (null != v6Properties && v6Properties.Index == index)
                                {
                                    return gateway.Address;
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the local unicast address that traffic to dest leaves from. The index comes from
        /// NicUtils.GetBestInterface, and the first NIC whose per-family Index matches supplies the
        /// address. Only NICs with a non-null gateway collection are examined, but the IPv4 path
        /// needs no gateway of its family. Returns null if the lookup fails, no NIC matches, or the
        /// matched NIC has no address of dest's family.
        /// </summary>
        private IPAddress GetLanAddressForDestination(IPAddress dest)
        {
            uint index;
            if (!NicUtils.GetBestInterface(dest, out index))
            {
                return null;
            }

            var family = dest.AddressFamily;
            System.Net.IPAddress gatewayV6address = null;

            INetworkInterface[] interfacesRaw;
            INetworkInterface[] interfaces = _nicManager.GetAllNics(out interfacesRaw);
            System.Net.IPAddress foundAddress = null;

            foreach (INetworkInterface ni in interfaces)
            {
                IIPInterfaceProperties properties = ni.GetIPProperties();
                if (null != properties)
                {
                    IGatewayIPAddressInformation gateway = null;
                    var addresses = properties.GatewayAddresses;
                    if (null != addresses)
                    {
                        foreach (IGatewayIPAddressInformation a in addresses)
                        {
                            if (family == a.Address.AddressFamily)
                            {
                                gateway = a;
                                break;
                            }
                        }

                        if (AddressFamily.InterNetwork == family && ni.Supports(NetworkInterfaceComponent.IPv4))
                        {
                            IIPv4InterfaceProperties v4Properties = null;
                            if (ni.Supports(NetworkInterfaceComponent.IPv4))
                            {
                                v4Properties = properties.GetIPv4Properties();
                            }
                            
                            if (null == v4Properties)
                            {
                                continue;
                            }

                            if (v4Properties.Index == index)
                            {
                                System.Net.IPAddress preferredAddressV4 = null;
                                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation uipi in properties.UnicastAddresses)
                                {
                                    if (dest.AddressFamily == uipi.Address.AddressFamily)
                                    {
                                        if (null == preferredAddressV4)
                                        {
                                            preferredAddressV4 = uipi.Address;
                                        }

                                        // Keeps the first address unless it is link-local and a
                                        // later one is not. Example: addresses L (link-local), G1,
                                        // G2 in that order. L is taken first, G1 replaces it
                                        // because L is link-local and G1 is not, and G2 is ignored
                                        // because G1 is not link-local.
                                        preferredAddressV4 = (NicUtils.IsLinkLocal(preferredAddressV4) && !NicUtils.IsLinkLocal(uipi.Address)) ? uipi.Address : preferredAddressV4;
                                    }
                                }
                                foundAddress = preferredAddressV4;
                                break;
                            }
                        }

                        if (AddressFamily.InterNetworkV6 == family && ni.Supports(NetworkInterfaceComponent.IPv6))
                        {
                            IIPv6InterfaceProperties v6Properties = null;
                            if (ni.Supports(NetworkInterfaceComponent.IPv6))
                            {
                                v6Properties = properties.GetIPv6Properties();
                            }

                            if (null != v6Properties && v6Properties.Index == index)
                            {
                                System.Net.IPAddress preferredAddressV6 = null;
                                // The v6 gateway is the first IPv6 gateway on the matched NIC. If
                                // the NIC has none, the Teredo rules below are skipped and only
                                // the link-local rule applies.
                                if (null != gateway)
                                {
                                    gatewayV6address = gateway.Address;
                                }  
                                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation uipi in properties.UnicastAddresses)
                                {
                                    if (dest.AddressFamily == uipi.Address.AddressFamily)
                                    {
                                        if (null == preferredAddressV6)
                                        {
                                            preferredAddressV6 = uipi.Address;
                                        }

                                        preferredAddressV6 = (NicUtils.IsLinkLocal(preferredAddressV6) && !NicUtils.IsLinkLocal(uipi.Address)) ? uipi.Address : preferredAddressV6;

                                        // Both Teredo rules run after the link-local rule for
                                        // every address, so a later address can still change the
                                        // choice. Example: a non-Teredo gateway and addresses T
                                        // (Teredo) then N. T is taken first, then N replaces it
                                        // because the gateway is not Teredo, the current choice is
                                        // Teredo and N is not.
                                        if (null != gatewayV6address)
                                        {
                                            // this introduces a preference for the non-teredo address
                                            // if a gateway is available that is not a teredo tunnel
                                            if (NicUtils.IsTeredoAddress(gatewayV6address) &&
                                                !NicUtils.IsTeredoAddress(preferredAddressV6) &&
                                                NicUtils.IsTeredoAddress(uipi.Address))
                                            {
                                                preferredAddressV6 = uipi.Address;
                                            }

                                            if (!NicUtils.IsTeredoAddress(gatewayV6address) &&
                                                NicUtils.IsTeredoAddress(preferredAddressV6) &&
                                                !NicUtils.IsTeredoAddress(uipi.Address))
                                            {
                                                preferredAddressV6 = uipi.Address;
                                            }

                                        }

                                    }
                                }
                                foundAddress = preferredAddressV6;
                                break;
                            }
                        }
                    }
                }
            }
            return foundAddress;
        }

        /// <summary>
        /// Finds the NIC whose IPv4 or IPv6 properties carry the given interface index. Only NICs
        /// that are up and support the family's component are considered. Families other than IPv4
        /// and IPv6 return null at once, and no match also returns null.
        /// </summary>
        private INetworkInterface GetInterfaceForIndex(AddressFamily family, uint interfaceIndex)
        {
            INetworkInterface[] interfacesRaw;
            INetworkInterface[] interfaces = _nicManager.GetAllNics(out interfacesRaw);

            NetworkInterfaceComponent component;
            if (AddressFamily.InterNetwork == family)
            {
                component = NetworkInterfaceComponent.IPv4;
            }
            else if (AddressFamily.InterNetworkV6 == family)
            {
                component = NetworkInterfaceComponent.IPv6;
            }
            else
            {
                return null;
            }

            foreach (INetworkInterface ni in interfaces)
            {
                // find the index of the "up" network interface which supports the current network stack

                if (OperationalStatus.Up == ni.OperationalStatus &&
                    ni.Supports(component))
                {
                    if (AddressFamily.InterNetwork == family)
                    {
                        IIPInterfaceProperties prop = null;
                        if (ni.Supports(NetworkInterfaceComponent.IPv4))
                        {
                            prop = ni.GetIPProperties();
                        }
                        
                        if (null != prop)
                        {
                            IIPv4InterfaceProperties intfProp = prop.GetIPv4Properties();
                            if (null != intfProp && interfaceIndex == intfProp.Index)
                            {
                                return ni;
                            }
                        }
                    }
                    else if (AddressFamily.InterNetworkV6 == family)
                    {
                        IIPInterfaceProperties prop = null;
                        if (ni.Supports(NetworkInterfaceComponent.IPv6))
                        {
                            prop = ni.GetIPProperties();
                        }
                        
                        if (null != prop)
                        {
                            IIPv6InterfaceProperties intfProp = prop.GetIPv6Properties();
                            if (null != intfProp && interfaceIndex == intfProp.Index)
                            {
                                return ni;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sends one EDNS query per destination, each on its own UdpClient, then collects replies
        /// by polling. The four lists are read by the same position j: destinations[j] gets name[j]
        /// with record type type[j] on port destPorts[j]. VerifyResolver uses this to ask one
        /// resolver for A and AAAA at once. The result has one slot per destination, holding the
        /// response packet or null.
        /// </summary>
        private byte[][] SendParallelQueries(List<IPAddress> destinations, List<ushort> destPorts,
                                             List<string> name, List<byte> type)
        {
            var netReply = new byte[destinations.Count][];

            try
            {
                var txPacket = new SimpleEDNSPacket[destinations.Count];
                var sender = new UdpClient[destinations.Count];
                var asyncResult = new IAsyncResult[destinations.Count];
                int i;
                for (i = 0; i < destinations.Count; i++)
                {
                    txPacket[i] = null;
                    sender[i] = null;
                    asyncResult[i] = null;
                    netReply[i] = null;
                }

                // send all queries
                for (int j = 0; j < destinations.Count; j++)
                {
                    // Each socket is created for the destination's own address family, so IPv4 and
                    // IPv6 resolvers can be mixed in one call.
                    UdpClient sndr = new UdpClient(destinations[j].AddressFamily);
                    sndr.Client.SendTimeout = 2000; // 2 seconds
                    sndr.Client.ReceiveTimeout = 2000; // 2 seconds

                    SimpleEDNSPacket tx = new SimpleEDNSPacket();
                    try
                    {
                        var ep = new IPEndPoint(destinations[j], destPorts[j]);
                        tx.CreateDNSPacket(name[j], type[j], true);
                        txPacket[j] = tx;
                        sndr.Send(tx.GetPacket(), tx.GetPacket().Length, ep);
                        sender[j] = sndr;

                        // The receive starts right after the send. The polling loop only looks at
                        // slots with a non-null async result, so a slot whose send threw is never
                        // waited on.
                        asyncResult[j] = sndr.BeginReceive(null, null);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarn("SendParallelQueries 1 Send Exception {0}", e.Message);
                        if (sndr != null)
                        {
                            sndr.Close();
                        }
                        sender[j] = null;
                    }
                }

                // All replies share one 4 s deadline, measured from after the last send and
                // checked every 20 ms. The loop ends earlier once no pending receive is still
                // incomplete.
                var deadline = DateTime.Now.AddSeconds(4);
                while ((deadline.Subtract(System.DateTime.Now).TotalMilliseconds > 0))
                {
                    Thread.Sleep(20); // ms
                    bool done = true;
                    for (int j = 0; j < destinations.Count; j++)
                    {
                        if (null != asyncResult[j])
                        {
                            if (!asyncResult[j].IsCompleted)
                            {
                                done = false;
                            }
                            else
                            {
                                try
                                {
                                    // Clearing sender, asyncResult and txPacket after a read keeps
                                    // the slot from being read twice and from being closed again
                                    // at the end. If EndReceive throws, the slot keeps its
                                    // completed async result, so it no longer holds the loop open
                                    // and its reply stays null.
                                    var rxEp = new IPEndPoint(IPAddress.Any, 0);
                                    txPacket[j].SetReceivePacket(
                                        sender[j].EndReceive(asyncResult[j],
                                                             ref rxEp));
                                    sender[j].Close();
                                    sender[j] = null;
                                    asyncResult[j] = null;
                                    netReply[j] = txPacket[j].GetResponsePacket();
                                    txPacket[j] = null;
                                }
                                catch (Exception e)
                                {
                                    _logger.LogWarn("SendParallelQueries 1 Receive Exception {0}", e.Message);
                                }
                            }
                        }
                    }

                    if (done)
                    {
                        break;
                    }
                }

                // Sockets still waiting at the deadline are closed here, and their reply slots
                // stay null.
                for (int j = 0; j < destinations.Count; j++)
                {
                    if (null != sender[j])
                    {
                        sender[j].Close();
                    }
                }
            }
            catch (Exception e)
            {
                // A failure outside the per-destination blocks is logged, and the replies gathered
                // so far are still returned.
                _logger.LogWarn("SendParallelQueries 1 General exception {0}", e.Message);
            }

            return netReply;
        }

        /// <summary>
        /// Same send-then-poll scheme, but with one name and record type for all destinations and
        /// port 53 fixed. excepted[j] is true when the send to destination j threw or its reply was
        /// still pending at the 4 s deadline. A reply that completed but could not be read leaves
        /// excepted false and the reply slot null. CheckSystemResolversHelper uses these flags to
        /// decide which probed resolvers join the vetted list.
        /// </summary>
        private byte[][] SendParallelQueries(List<IPAddress> destinations, ushort destPort, string name, byte type, out bool[] excepted)
        {
            var netReply = new byte[destinations.Count][];
            excepted = new bool[destinations.Count];
            try
            {
                var txPacket = new SimpleEDNSPacket[destinations.Count];
                var sender = new UdpClient[destinations.Count];
                var asyncResult = new IAsyncResult[destinations.Count];
                int i;
                for (i = 0; i < destinations.Count; i++)
                {
                    txPacket[i] = null;
                    sender[i] = null;
                    asyncResult[i] = null;
                    netReply[i] = null;
                }

                // send all queries
                for (int j = 0; j < destinations.Count; j++)
                {
                    UdpClient sndr = new UdpClient(destinations[j].AddressFamily);
                    sndr.Client.SendTimeout = 2000; // 2 seconds
                    sndr.Client.ReceiveTimeout = 2000; // 2 seconds

                    SimpleEDNSPacket tx = new SimpleEDNSPacket();
                    try
                    {
                        var ep = new IPEndPoint(destinations[j], 53);
                        tx.CreateDNSPacket(name, type, true);
                        txPacket[j] = tx;
                        sndr.Send(tx.GetPacket(), tx.GetPacket().Length, ep);
                        sender[j] = sndr;

                        asyncResult[j] = sndr.BeginReceive(null, null);
                        excepted[j] = false;
                    }
                    catch (Exception e)
                    {
                        _logger.LogDebug("SendParallelQueries 2 Send Exception {0}", e.Message);
                        if (sndr != null)
                        {
                            sndr.Close();
                        }
                        excepted[j] = true;
                        sender[j] = null;
                    }
                }

                var deadline = DateTime.Now.AddSeconds(4);
                while ((deadline.Subtract(System.DateTime.Now).TotalMilliseconds > 0))
                {
                    Thread.Sleep(20); // ms
                    bool done = true;
                    for (int j = 0; j < destinations.Count; j++)
                    {
                        try
                        {
                            if (null != asyncResult[j])
                            {
                                if (!asyncResult[j].IsCompleted)
                                {
                                    done = false;
                                }
                                else
                                {
                                    var rxEp = new IPEndPoint(IPAddress.Any, 0);
                                    txPacket[j].SetReceivePacket(
                                        sender[j].EndReceive(asyncResult[j],
                                                             ref rxEp));
                                    sender[j].Close();
                                    sender[j] = null;
                                    asyncResult[j] = null;
                                    netReply[j] = txPacket[j].GetResponsePacket();
                                    txPacket[j] = null;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.LogWarn("SendParallelQueries 2 Receive Exception {0}", e.Message);
                        }
                    }

                    if (done) // completed all queries
                    {
                        break;
                    }
                }

                for (int j = 0; j < destinations.Count; j++)
                {
                    // Pending receives are flagged before their sockets are closed, so callers can
                    // tell a timeout from a reply that arrived but could not be read.
                    if (null != asyncResult[j] && !asyncResult[j].IsCompleted)
                    {
                        _logger.LogVerbose("SendParallelQueries !results[i].IsCompleted {0}", destinations[j]);
                        excepted[j] = true;
                    }
                    if (null != sender[j])
                    {
                        sender[j].Close();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarn("SendParallelQueries 2 General exception {0}", e.Message);
            }

            return netReply;
        }

        /// <summary>
        /// Checks one resolver by sending it an A and an AAAA query for ApiHostnameV4 in parallel
        /// on the given port, then classifying each reply. Returns false when the address does not
        /// parse or the reply array is not the expected pair. Otherwise it returns true, even when
        /// both outcomes are NoResponse.
        /// </summary>
        public bool VerifyResolver(string resolverAddress, ushort port, out ResolverVerificationResult o_aResult, out ResolverVerificationResult o_aaaaResult)
        {
            o_aResult = ResolverVerificationResult.NoResponse;
            o_aaaaResult = ResolverVerificationResult.NoResponse;

            System.Net.IPAddress resolverIp;
            if (!System.Net.IPAddress.TryParse(resolverAddress, out resolverIp))
            {
                return false;
            }

            var dest = new List<IPAddress>();
            // Positions 0 and 1 of the four parallel lists form the A query and the AAAA query to
            // the same resolver and port.
            dest.AddRange(new List<System.Net.IPAddress> { resolverIp, resolverIp });
            var ports = new List<ushort>();
            ports.AddRange(new List<ushort> { port, port });
            var questionToSendV4 = new List<string>();
            questionToSendV4.AddRange(new List<string> { ApiHostnameV4, ApiHostnameV4 });
            var rType = new List<byte>();
            rType.Add(DNSPacket.PacketExplode.TypeA);
            rType.Add(DNSPacket.PacketExplode.TypeAAAA);
            var netReply = SendParallelQueries(dest, ports, questionToSendV4, rType);

            if (null == netReply)
            {
                return false;
            }

            if (netReply.Length != 2)
            {
                return false;
            }

            if (null == netReply[0] || 0 == netReply[0].Length)
            {
                o_aResult = ResolverVerificationResult.NoResponse;
            }
            else
            {
                // A packet that is not a response stays UnexpecteddResponse. A response with
                // exactly one answer is Ok, and any other answer count, including zero, is
                // SuspiciousResponse.
                o_aResult = ResolverVerificationResult.UnexpecteddResponse;
                DNSPacket.PacketExplode apx = new DNSPacket.PacketExplode(netReply[0]);
                if (apx.IsResponse())
                {
                    o_aResult = ResolverVerificationResult.Ok;
                    if (1 != apx.GetAnswerCount())
                    {
                        o_aResult = ResolverVerificationResult.SuspiciousResponse;
                    }
                }
            }

            if (null == netReply[1] || 0 == netReply[1].Length)
            {
                o_aaaaResult = ResolverVerificationResult.NoResponse;
            }
            else
            {
                // A response with no answers is Ok, while any AAAA answer is reported as
                // Dns64Response, the same rule CheckForDns64Helper uses.
                o_aaaaResult = ResolverVerificationResult.UnexpecteddResponse;
                DNSPacket.PacketExplode aaaapx = new DNSPacket.PacketExplode(netReply[1]);
                if (aaaapx.IsResponse())
                {
                    o_aaaaResult = ResolverVerificationResult.Ok;
                    if (0 < aaaapx.GetAnswerCount())
                    {
                        o_aaaaResult = ResolverVerificationResult.Dns64Response;
                    }
                }
            }

            // The forced values apply only when the method gets this far; the early false returns
            // above leave both outcomes at NoResponse.
            if (forceResult)
            {
                o_aResult = aResult;
                o_aaaaResult = aaaaResult;
            }

            return true;
        }

        /// <summary>
        /// Makes the next CheckSystemResolvers and CheckForDns64 calls probe again by expiring the
        /// deadline and clearing both checked flags. Cached values, the interval and the failure
        /// counter are kept, so callers keep receiving the previous results until a refresh is
        /// accepted.
        /// </summary>
        public void InvalidateCache()
        {
            lock (_lock)
            {
                _isKnownExpiry = DateTime.Now;
                _checkedSystemResolvers = false;
                _checkedDns64 = false;
            }
        }

        /// <summary>
        /// Returns cached stack, resolver and LAN results, refreshing them through
        /// CheckSystemResolversHelper when the cache is not valid. The outputs are filled from the
        /// cache first, so an early return hands back cached values. The vetted outputs change only
        /// when a refresh runs. A refresh is either accepted and cached, or the old values stay;
        /// then the deadline is recomputed from the adaptive interval.
        /// </summary>
        public void CheckSystemResolvers(out bool o_hasIPv4Stack, out bool o_hasIPv6Stack, out bool o_hasWorkingIPv4Resolvers,
                                         out bool o_hasWorkingIPv6Resolvers, out IPAddress o_lan4, out IPAddress o_lan6, bool quickProtection,
                                         bool useA, bool useTXT, bool useVettedResolvers, out bool vettedResolversValid, out List<IPAddress> resolvers, out byte[][] responsePackets,
                                         int vettedProbeTimeBetweenProbes,
                                         bool forceVettedFullScan,
                                         DnsRunState currentState,
                                         AddressFamily af
                                         )
        {
            lock (_lock)
            {
                o_hasIPv4Stack = _hasIPv4;
                o_hasIPv6Stack = _hasIPv6;
                o_hasWorkingIPv4Resolvers = _hasIPv4Resolvers;
                o_hasWorkingIPv6Resolvers = _hasIPv6Resolvers;
                o_lan4 = _lan4;
                o_lan6 = _lan6;

                resolvers = _vettedResolvers;
                responsePackets = _vettedResponsePackets;
                vettedResolversValid = _vettedResolversValid;


                _logger.LogVerbose("_isKnownExpiry check isKnownExpiry has not occured {0} - {1} = {2}",
                    _isKnownExpiry.Ticks, DateTime.Now.Ticks,
                    _isKnownExpiry.Subtract(System.DateTime.Now).TotalMilliseconds);
                // An expired deadline invalidates both cached results. The NIC scan below runs
                // only while the deadline is still ahead, because an expired cache is refreshed
                // anyway.
                if (_isKnownExpiry.Subtract(System.DateTime.Now).TotalMilliseconds <= 0)
                {
                    _checkedSystemResolvers = false;
                    _checkedDns64 = false;
                }
                else
                {
                    /* figure out if there is an active IPv4 or IPv6 network stack even though IPv6 might not be exposed to the network
                       i.e. a dual network stack on the local host is always the case with Windows Vista and later; link-local and
                       localhost addresses aren't considered usable (when matching system resolvers we do exclude link-local but don't
                       exclude localhost); some well known VPN software will create an IPv4 network adapter with a link-local (169.254.0.0/16)
                       address and our behavior on networks with such configurations seems better overall if those adapters are ignored
                       when determining if a given network stack is active (IPv6 standard behavior automatically does this)
                     * */
                    INetworkInterface[] interfacesRaw;
                    INetworkInterface[] allInterfaces = _nicManager.GetAllNics(out interfacesRaw);
                    INetworkInterface[] activeIPv4Interfaces = NicUtils.FilterForActiveNics(allInterfaces, AddressFamily.InterNetwork, false);
                    INetworkInterface[] activeIPv6Interfaces = NicUtils.FilterForActiveNics(allInterfaces, AddressFamily.InterNetworkV6, false);

                    bool foundIPv4 = false;
                    foreach (INetworkInterface adapter in activeIPv4Interfaces)
                    {
                        _logger.LogTrace("checking network interface {0} for active IPv4 network stack (nic name '{1}')",
                            adapter.Id, adapter.Name);
                        foreach (System.Net.NetworkInformation.UnicastIPAddressInformation uni in adapter.GetIPProperties().UnicastAddresses)
                        {
                            if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                if (NicUtils.IsLinkLocal(uni.Address) && !Flags.GetFlags(_logger).IncludeLinkLocal4)
                                {
                                    _logger.LogTrace("nic '{0}' (id {1}) has IPv4 address {2}, which is classified as link-local, ignoring the address for active network stack determination",
                                        adapter.Name, adapter.Id, uni.Address);
                                }
                                else if ("127.0.0.1" == uni.Address.ToString())
                                {
                                    _logger.LogTrace("nic '{0}' (id {1}) has IPv4 address {2}, which is classified as localhost, ignoring the address for active network stack determination",
                                        adapter.Name, adapter.Id, uni.Address);
                                }
                                else
                                {
                                    _logger.LogTrace("IPv4 address {0} discovered on nic '{1}' (id '{2}'), IPv4 network stack looks active",
                                        uni.Address, adapter.Name, adapter.Id);
                                    foundIPv4 = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!foundIPv4)
                    {
                        _logger.LogTrace("usable IPv4 network stack not found");
                    }

                    bool foundIPv6 = false;
                    foreach (INetworkInterface adapter in activeIPv6Interfaces)
                    {
                        _logger.LogTrace("checking network interface {0} for active IPv6 network stack (nic name '{1}')",
                            adapter.Id, adapter.Name);
                        foreach (System.Net.NetworkInformation.UnicastIPAddressInformation uni in adapter.GetIPProperties().UnicastAddresses)
                        {
                            if (uni.Address.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                // Same rule for IPv6, governed by IncludeLinkLocal6, with ::1 as
                                // the only address treated as localhost.
                                if (NicUtils.IsLinkLocal(uni.Address) && !Flags.GetFlags(_logger).IncludeLinkLocal6)
                                {
                                    _logger.LogTrace("nic '{0}' (id {1}) has IPv6 address {2}, which is classified as link-local, ignoring the address for active network stack determination",
                                        adapter.Name, adapter.Id, uni.Address);
                                }
                                else if ("::1" == uni.Address.ToString())
                                {
                                    _logger.LogTrace("nic '{0}' (id {1}) has IPv6 address {2}, which is classified as localhost, ignoring the address for active network stack determination",
                                        adapter.Name, adapter.Id, uni.Address);
                                }
                                else
                                {
                                    _logger.LogTrace("IPv6 address {0} discovered on nic '{1}' (id '{2}'), IPv6 network stack looks active",
                                        uni.Address, adapter.Name, adapter.Id);
                                    foundIPv6 = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!foundIPv6)
                    {
                        _logger.LogTrace("usable IPv6 network stack not found");
                    }

                    // Comparing against the cached stack flags catches a stack gaining or losing
                    // its usable address between deadlines. Either change makes both the resolver
                    // check and the DNS64 check run now instead of waiting for expiry.
                    if ((foundIPv4 != _hasIPv4) || (foundIPv6 != _hasIPv6))
                    {
                        _logger.LogTrace("network stack availability changed");
                        _checkedSystemResolvers = false;
                        _checkedDns64 = false;
                    }
                }

                // With the cache still valid, the outputs filled at the top already hold the
                // cached values, so they are returned unchanged.
                if (_checkedSystemResolvers)
                {
                    _logger.LogTrace("using system resolver check cached data: (has IPv4 stack: {0}, has IPv6 stack: {1}, has working IPv4 resolvers: {2}, has working IPv6 resolvers: {3}, IPv4 LAN address: {4}, IPv6 LAN address: {5})", o_hasIPv4Stack, o_hasIPv6Stack, o_hasWorkingIPv4Resolvers, o_hasWorkingIPv6Resolvers, (null == o_lan4 ? "<none>" : o_lan4.ToString()), (null == o_lan6 ? "<none>" : o_lan6.ToString()));
                    return;
                }

                _logger.LogTrace("refreshing system resolver check cache");

                // Resetting this makes the next cached DNS64 answer log at Debug level again.
                _loggedFirstDns64CacheMessage = false;
                bool hasIPv4, hasIPv6, hasIPv4Resolvers, hasIPv6Resolvers;
                IPAddress lan4, lan6;
                bool detectFlag = CheckSystemResolversHelper(out hasIPv4, out hasIPv6, out hasIPv4Resolvers, out hasIPv6Resolvers, out lan4, out lan6,
                                                            quickProtection, useA, useTXT, useVettedResolvers, out vettedResolversValid, out resolvers, out responsePackets,
                                                            vettedProbeTimeBetweenProbes, forceVettedFullScan, currentState, af);
                if (detectFlag)
                {
                    _checkedSystemResolvers = true;
                    _failureCount = 0;
                    _logger.LogTrace("system resolver check succeeded");
                }
                else
                {
                    _checkedSystemResolvers = false;
                    _logger.LogTrace("system resolver check failed");

                    // The counter is held at 6 once it passes 6. The 1st to 6th straight failures
                    // are not cached, while the 7th and every later one are accepted as they
                    // stand. This lasts until a success in either check resets the count to 0.
                    if (++_failureCount > 6)
                    {
                        _checkedSystemResolvers = true;
                        _logger.LogDebug("system resolver check failed/incomplete too many times; caching known details");
                        _failureCount = 6;
                        detectFlag = true;
                    }
                }

                // Cached fields change only for an accepted refresh; otherwise they keep the last
                // accepted values, and so do the outputs set at the end.
                if (detectFlag)
                {
                    _hasIPv4 = hasIPv4;
                    _hasIPv6 = hasIPv6;
                    _hasIPv4Resolvers = hasIPv4Resolvers;
                    _hasIPv6Resolvers = hasIPv6Resolvers;
                    _lan4 = lan4;
                    _lan6 = lan6;
                }

                var delta = (_isKnownExpiry - DateTime.Now);
                // After a success with an expired deadline, the deadline moves ahead by the
                // current interval, and the interval doubles while below the success maximum.
                // After that the maximum is used. Example with a 60 000 ms maximum: +10 s with the
                // interval becoming 20 000, then +20 s (40 000), then +40 s (80 000), then +60 s
                // each time. A success while the deadline is still ahead leaves it alone.
                if (detectFlag && (delta.TotalMilliseconds <= 0))
                {
                    uint newVal = _currentCacheIntervalMillis;
                    if (newVal < _probeSuccessCacheIntervalMillis)
                    {
                        _currentCacheIntervalMillis *= 2;
                    }
                    else
                    {
                        newVal = _probeSuccessCacheIntervalMillis;
                    }

                    _isKnownExpiry = DateTime.Now.AddMilliseconds(newVal);
                }
                else if (!detectFlag && (1 == _failureCount) && (NetworkProbe.MinCacheInterval != _currentCacheIntervalMillis))
                {
                    // The first failure after a success (count 1) drops a grown interval back to
                    // 10 s and puts the deadline 10 s away. If the interval is already at the
                    // floor, this branch is skipped and the next one applies.
                    _currentCacheIntervalMillis = NetworkProbe.MinCacheInterval;
                    _isKnownExpiry = DateTime.Now.AddMilliseconds(_currentCacheIntervalMillis);
                }
                else if (!detectFlag && (delta.TotalMilliseconds > _probeFailureCacheIntervalMillis))
                {
                    // Later failures pull the deadline in only when it is further away than the
                    // failure maximum. The deadline becomes now plus the current interval, and the
                    // interval grows by half (10 000, 15 000, 22 500 ms) while below that maximum;
                    // after that the maximum is used. An already passed deadline is moved by none
                    // of these branches and stays in the past.
                    uint newVal = _currentCacheIntervalMillis;
                    if (newVal < _probeFailureCacheIntervalMillis)
                    {
                        _currentCacheIntervalMillis += (_currentCacheIntervalMillis / 2);
                    }
                    else
                    {
                        newVal = _probeFailureCacheIntervalMillis;
                    }

                    _isKnownExpiry = DateTime.Now.AddMilliseconds(newVal);
                }

                if (detectFlag)
                {
                    // When a stack is present but none of its resolvers counted as working, the
                    // cache time is capped at SystemResolverCheckOnFailureValue seconds. Example:
                    // a flag value of 30 with 300 s remaining moves the deadline to 30 s from now;
                    // with 20 s remaining nothing changes.
                    if (((_hasIPv4 && !_hasIPv4Resolvers) || (_hasIPv6 && !_hasIPv6Resolvers)))
                    {
                        int shortCacheTime = Flags.GetFlags(_logger).SystemResolverCheckOnFailureValue;
                        if (shortCacheTime < _isKnownExpiry.Subtract(System.DateTime.Now).TotalSeconds)
                        {
                            _isKnownExpiry = DateTime.Now.AddSeconds(shortCacheTime);
                            _logger.LogVerbose(
                                "SystemResolverCheckOnFailureValue has overriden wait time - this is a flag controlled by system_resolver_check.flag");
                        }
                    }
                }

                _logger.LogTrace("system resolver check results will be cached for {0:f2} seconds",
                    _isKnownExpiry.Subtract(System.DateTime.Now).TotalSeconds);

                // The outputs are refreshed from the static fields, which hold the new results
                // only if the refresh was accepted above.
                o_hasIPv4Stack = _hasIPv4;
                o_hasIPv6Stack = _hasIPv6;
                o_hasWorkingIPv4Resolvers = _hasIPv4Resolvers;
                o_hasWorkingIPv6Resolvers = _hasIPv6Resolvers;
                o_lan4 = _lan4;
                o_lan6 = _lan6;

                _logger.LogVerbose("evaluated system resolver check data: (has IPv4 stack: {0}, has IPv6 stack: {1}, has working IPv4 resolvers: {2}, has working IPv6 resolvers: {3}, IPv4 LAN address: {4}, IPv6 LAN address: {5})", o_hasIPv4Stack, o_hasIPv6Stack, o_hasWorkingIPv4Resolvers, o_hasWorkingIPv6Resolvers, (null == o_lan4 ? "<none>" : o_lan4.ToString()), (null == o_lan6 ? "<none>" : o_lan6.ToString()));
            }
        }

        /// <summary>
        /// Returns the cached DNS64 result, probing through CheckForDns64Helper when the shared
        /// deadline has passed or no result was accepted yet. The vetted parameters go to the
        /// helper unchanged, so passing the outputs of a preceding CheckSystemResolvers call lets
        /// it ask only vetted resolvers. Failure counting and deadline updates follow the
        /// CheckSystemResolvers rules on the same static counters.
        /// </summary>
        public void CheckForDns64(out bool o_dns64Detected, bool quickProtection, bool useVettedResolvers, bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets)
        {
            lock (_lock)
            {
                o_dns64Detected = _dns64Detected;

                // Expiry clears both flags, so when this check sees the expiry first, the next
                // CheckSystemResolvers call also probes.
                if ((_isKnownExpiry - DateTime.Now).TotalMilliseconds <= 0)
                {
                    _checkedSystemResolvers = false;
                    _checkedDns64 = false;
                }

                if (_checkedDns64)
                {
                    if (!_loggedFirstDns64CacheMessage)
                    {
                        _logger.LogDebug("using dns64 cached data (dns64 {0}detected)", (_dns64Detected ? string.Empty : "not "));
                    }
                    else
                    {
                        _logger.LogTrace("using dns64 cached data (dns64 {0}detected)", (_dns64Detected ? string.Empty : "not "));
                    }
                    _loggedFirstDns64CacheMessage = true;
                    o_dns64Detected = _dns64Detected;
                    return;
                }

                _logger.LogTrace("refreshing dns64 cache (doing dns64 discovery)");

                _loggedFirstDns64CacheMessage = false;
                bool dns64Detected;
                // Only an accepted result replaces _dns64Detected; after a failure the previous
                // value is returned.
                bool detectFlag = CheckForDns64Helper(out dns64Detected, quickProtection, useVettedResolvers, vettedResolversValid, vettedResolvers, vettedResponsePackets);
                if (detectFlag)
                {
                    if (_dns64Detected != dns64Detected)
                    {
                        _logger.LogDebug("dns64 check succeeded; dns64 was {0}detected", (dns64Detected ? string.Empty : "not "));
                    }
                    else
                    {
                        _logger.LogTrace("dns64 check succeeded; dns64 was {0}detected", (dns64Detected ? string.Empty : "not "));
                    }
                    _dns64Detected = dns64Detected;
                    _checkedDns64 = true;
                    _failureCount = 0;
                }
                else
                {
                    _checkedDns64 = false;
                    _logger.LogTrace("dns64 check failed");

                    // Same 6-failure ceiling as the system resolver check, using the same counter.
                    // The Debug message is written only while the deadline is still ahead.
                    if (++_failureCount > 6)
                    {
                        _checkedDns64 = true;
                        var networkCheckElapsedTime = (_isKnownExpiry - DateTime.Now);
                        if (0 < networkCheckElapsedTime.TotalMilliseconds)
                        {
                            _logger.LogDebug("dns64 check failed/incomplete too many times; caching known network details");
                        }
                        _failureCount = 6;
                        detectFlag = true;
                    }
                }

                var delta = (_isKnownExpiry - DateTime.Now);
                var madeAChange = false;

                // Same deadline and interval rules as CheckSystemResolvers. madeAChange only
                // chooses whether the resulting cache time is logged at Debug or at Trace level.
                if (detectFlag && (delta.TotalMilliseconds <= 0))
                {
                    uint newVal = _currentCacheIntervalMillis;
                    if (newVal < _probeSuccessCacheIntervalMillis)
                    {
                        _currentCacheIntervalMillis *= 2;
                    }
                    else
                    {
                        newVal = _probeSuccessCacheIntervalMillis;
                    }

                    _isKnownExpiry = DateTime.Now.AddMilliseconds(newVal);
                    madeAChange = true;
                }
                else if (!detectFlag && (1 == _failureCount) && (NetworkProbe.MinCacheInterval != _currentCacheIntervalMillis))
                {
                    _currentCacheIntervalMillis = NetworkProbe.MinCacheInterval;
                    _isKnownExpiry = DateTime.Now.AddMilliseconds(_currentCacheIntervalMillis);
                    madeAChange = true;
                }
                else if (!detectFlag && (delta.TotalMilliseconds > _probeFailureCacheIntervalMillis))
                {
                    uint newVal = _currentCacheIntervalMillis;
                    if (newVal < _probeFailureCacheIntervalMillis)
                    {
                        _currentCacheIntervalMillis += (_currentCacheIntervalMillis / 2);
                    }
                    else
                    {
                        newVal = _probeFailureCacheIntervalMillis;
                    }

                    _isKnownExpiry = DateTime.Now.AddMilliseconds(newVal);
                    madeAChange = true;
                }

                if (madeAChange)
                {
                    _logger.LogDebug("dns64 check results will be cached for {0:f2} seconds",
                        _isKnownExpiry.Subtract(System.DateTime.Now).TotalSeconds);
                }
                else
                {
                    _logger.LogTrace("dns64 check results will be cached for {0:f2} more seconds",
                        _isKnownExpiry.Subtract(System.DateTime.Now).TotalSeconds);
                }
                o_dns64Detected = _dns64Detected;
            }
        }

        /// <summary>
        /// Clears all cached stack, resolver, LAN and DNS64 results, expires the deadline and
        /// returns the interval to its 10 s floor. Several values are kept: the vetted list, its
        /// packets and probe timer, the previous resolver set, the failure counter, and the CDNIPV4
        /// and CDNIPV6 flags.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _isKnownExpiry = DateTime.Now;
                _lan4 = null;
                _lan6 = null;
                _hasIPv4 = false;
                _hasIPv6 = false;
                _hasIPv4Resolvers = false;
                _hasIPv6Resolvers = false;
                _dns64Detected = false;

                _checkedDns64 = false;
                _checkedSystemResolvers = false;

                _currentCacheIntervalMillis = NetworkProbe.MinCacheInterval;
                _loggedFirstDns64CacheMessage = false;
                _logger.LogTrace("clearning network probe cache and resetting cache interval");
            }
        }

        /// <summary>
        /// Collects the backup resolver addresses from the NIC defaults of every active adapter
        /// that has a usable address, deduplicated in a HashSet. o_hasIPv4Address and
        /// o_hasIPv6Address end true only if some active adapter of that family had a usable
        /// address. useVettedResolvers keeps IPv6 link-local addresses usable and stops site-local
        /// anycast resolvers from being dropped.
        /// </summary>
        public HashSet<IPAddress> GetAllSystemResolvers(out bool o_hasIPv4Address, out bool o_hasIPv6Address, bool quickProtection, bool useA, bool useTXT, bool useVettedResolvers, bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets, bool forceVettedFullScan, DnsRunState currentState)
        {
            var retVal = new HashSet<IPAddress>();

            /* get IPv4 system resolver addresses */
            INetworkInterface[] interfacesRaw;
            INetworkInterface[] interfaces = _nicManager.GetAllNics(out interfacesRaw);
            INetworkInterface[] activeIPv4Interfaces = NicUtils.FilterForActiveNics(interfaces, AddressFamily.InterNetwork, false);
            // Set from the adapter count first, then forced to false below if none of those
            // adapters had a usable IPv4 address.
            o_hasIPv4Address = (0 != activeIPv4Interfaces.Length);
            bool foundUsableIPv4 = false;
            foreach (INetworkInterface adapter in activeIPv4Interfaces)
            {
                IIPInterfaceProperties properties = adapter.GetIPProperties();

                bool foundIPv4AddressOnInterface = false;
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation uni in properties.UnicastAddresses)
                {
                    if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // An IPv4 address is usable unless it is link-local with IncludeLinkLocal4
                        // off, or is exactly 127.0.0.1. This loop checks every address instead of
                        // stopping at the first usable one.
                        if (!NicUtils.IsLinkLocal(uni.Address) || Flags.GetFlags(_logger).IncludeLinkLocal4)
                        {
                            if ("127.0.0.1" != uni.Address.ToString())
                            {
                                foundIPv4AddressOnInterface = true;
                            }
                        }
                    }
                }
                foundUsableIPv4 = foundUsableIPv4 || foundIPv4AddressOnInterface;
                if (foundIPv4AddressOnInterface)
                {
                    var details = _nicManager.GetNicDefaults(AddressFamily.InterNetwork, adapter.Id);
                    if (details != null)
                    {
                        foreach (string backupResolverDns in details.GetBackupResolverDnsList())
                        {
                            System.Net.IPAddress backupResolverAddress;
                            if (System.Net.IPAddress.TryParse(backupResolverDns, out backupResolverAddress))
                            {
                                // From IPv4 defaults only IPv4 entries are taken. Entries that do
                                // not parse as addresses are skipped.
                                if (AddressFamily.InterNetwork == backupResolverAddress.AddressFamily)
                                {
                                    retVal.Add(backupResolverAddress);
                                }
                            }
                        }
                    }
                }
            }
            if (!foundUsableIPv4)
            {
                o_hasIPv4Address = false;
            }

            /* get IPv6 system resolver addresses */
            var activeIPv6Interfaces = NicUtils.FilterForActiveNics(interfaces, AddressFamily.InterNetworkV6, false);
            o_hasIPv6Address = (0 != activeIPv6Interfaces.Length);

            bool foundUsableIPv6 = false;

            // With vetted resolvers in use, IPv6 link-local addresses always count as usable;
            // otherwise they count only when IncludeLinkLocal6 is set. ::1 is never excluded by
            // this rule.
            bool excludeLinkLocal = false;
            if (!useVettedResolvers)
            {
                excludeLinkLocal = !Flags.GetFlags(_logger).IncludeLinkLocal6;
            }
            bool ignoreAnyCastIpV6SiteLocal =
                (Flags.GetFlags(_logger).IncludeAnyCastSiteLocalResolvers ==
                 Flags.IncludeAnyCastSiteResolverEnum.IgnoreAnyCast);
            foreach (INetworkInterface adapter in activeIPv6Interfaces)
            {
                IIPInterfaceProperties properties = adapter.GetIPProperties();
                bool foundIPv6AddressOnInterface = false;
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation uni in properties.UnicastAddresses)
                {
                    bool isIpV6 = (uni.Address.AddressFamily == AddressFamily.InterNetworkV6);
                    bool isIpV6Localhost = ("::1" == uni.Address.ToString());
                    if (isIpV6)
                    {
                        bool linkLocalRuleBlocked = false;
                        if (!isIpV6Localhost)
                        {
                            if (excludeLinkLocal && NicUtils.IsLinkLocal(uni.Address))
                            {
                                linkLocalRuleBlocked = true;
                            }
                        }

                        // The first usable IPv6 address ends the scan of that adapter.
                        if (!linkLocalRuleBlocked)
                        {
                            foundIPv6AddressOnInterface = true;
                            break;
                        }
                    }
                }
                foundUsableIPv6 = foundUsableIPv6 || foundIPv6AddressOnInterface;
                if (foundIPv6AddressOnInterface)
                {
                    var details = _nicManager.GetNicDefaults(AddressFamily.InterNetworkV6, adapter.Id);
                    if (details != null)
                    {
                        foreach (string backupResolverDns in details.GetBackupResolverDnsList())
                        {
                            System.Net.IPAddress backupResolverAddress;
                            // Every entry from the IPv6 defaults that parses is added, whatever
                            // its family, unless the site-local anycast rule below drops it.
                            if (System.Net.IPAddress.TryParse(backupResolverDns, out backupResolverAddress))
                            {
                                bool ipV6Site = false;
                                // Site-local anycast resolvers are dropped only when vetting is
                                // off and the IncludeAnyCastSiteLocalResolvers flag is
                                // IgnoreAnyCast.
                                if ((!useVettedResolvers) && (ignoreAnyCastIpV6SiteLocal))
                                {
                                    if (NicUtils.IsSiteLocalAnyCast(backupResolverAddress.ToString()))
                                    {
                                        ipV6Site = true;
                                    }
                                }
                                if (!ipV6Site)
                                {
                                    retVal.Add(backupResolverAddress);
                                }
                            }
                        }
                    }
                }
            }

            if (!foundUsableIPv6)
            {
                o_hasIPv6Address = false;
            }

            if (retVal.Count == 0)
            {
                _logger.LogVerbose("no system resolvers found (across all network stacks) {0}");
            }

            return retVal;
        }

        /// <summary>
        /// Performs one refresh for CheckSystemResolvers. It gathers the current resolvers and
        /// picks which to probe under the vetting rules. It queries them with TXT and/or A lookups
        /// for a fixed name, then merges answering resolvers into the static vetted cache. Last it
        /// derives the per-family resolver flags and LAN addresses. It returns true when the
        /// refresh may be cached: nothing needed probing this round, or at least one response or
        /// vetted resolver was counted.
        /// </summary>
        private bool CheckSystemResolversHelper(out bool o_hasV4Address, out bool o_hasV6Address, out bool o_hasIPv4Resolvers, out bool o_hasIPv6Resolvers, out IPAddress o_ipv4Lan, out IPAddress o_ipv6Lan, bool quickProtection, bool useA, bool useTXT, bool useVettedResolvers, out bool vettedResolversValid, out List<IPAddress> vettedResolvers, out byte[][] vettedResponsePackets, int vettedProbeTimeBetweenProbes, bool forceVettedFullScan, DnsRunState currentState, AddressFamily af)
        {
            bool retVal = false;
            // The caller already holds _lock; taking it again on the same thread does not block.
            lock (_lock)
            {
                o_hasV4Address = false;
                o_hasV6Address = false;
                o_hasIPv4Resolvers = false;
                o_hasIPv6Resolvers = false;
                o_ipv4Lan = null;
                o_ipv6Lan = null;
                // The vetted outputs start as the cached values and are replaced only when a
                // vetting scan runs below.
                vettedResolvers = _vettedResolvers;
                vettedResponsePackets = _vettedResponsePackets;
                vettedResolversValid = _vettedResolversValid;

                var resolversToProbe = new HashSet<IPAddress>();
                String[] allResolverStrings = null;

                /* get a list of all resolvers */
                resolversToProbe = GetAllSystemResolvers(out o_hasV4Address, out o_hasV6Address,
                    quickProtection,
                    useA,
                    useTXT,
                    useVettedResolvers,
                    vettedResolversValid,
                    vettedResolvers,
                    vettedResponsePackets, forceVettedFullScan, currentState);

                // A change in count or membership against the previous resolver set forces a full
                // vetting rescan. Example: previous {A, B}, now {A, C}. The counts match, but C is
                // not in the old set, so a full scan is forced. The set is replaced even if this
                // refresh later returns false.
                if (resolversToProbe.Count == m_resolvers.Count)
                {
                    foreach (System.Net.IPAddress ipaddr in resolversToProbe)
                    {
                        if (!m_resolvers.Contains(ipaddr))
                        {
                            forceVettedFullScan = true;
                            _logger.LogVerbose("GetallSystemResolvers does not match stored resolvers - setting forceVettedFullScan to true ");
                            break;
                        }
                    }
                }
                else
                {
                    _logger.LogVerbose("GetallSystemResolvers returned different count - setting forceVettedFullScan to true ");
                    forceVettedFullScan = true;
                }

                m_resolvers = resolversToProbe;

                // An empty set returns false before any vetting state changes, so the caller does
                // not cache and the vetting timer does not start.
                if (resolversToProbe.Count == 0)
                {
                    _logger.LogVerbose("no system resolvers found");
                    return false; // we havent had a capture yet so we don't know
                }
                bool foundIPv4 = false;
                bool foundIPv6 = false;
                var destinationsAtTimeZero = new List<IPAddress>(resolversToProbe);
                // Fixed question for the TXT and A probes, distinct from the name used by
                // VerifyResolver and the DNS64 check.
                string questionToSend = "debug.pririren.com";
                int responseCount = 0;
                byte[][] results = null;
                bool vettedScan = false;
                bool vettedFullRescan = false;

                // vettedProbeList starts as every current resolver and is narrowed below to the
                // resolvers actually queried this round; an empty list means no queries go out.
                var vettedProbeList = new List<IPAddress>(destinationsAtTimeZero);
                if (!quickProtection)
                {
                    if (useVettedResolvers)
                    {
                        _logger.LogVerbose("Using Vetted Logic");
                        // In the BehindVA state only IPv6 resolvers are probed.
                        if (currentState == DnsRunState.BehindVA)
                        {
                            _logger.LogVerbose("We are in BehindVA state - not vetting ipv4 addresses");
                            vettedProbeList = new List<IPAddress>();
                            foreach (IPAddress ip in destinationsAtTimeZero)
                            {
                                if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                                {
                                    vettedProbeList.Add(ip);
                                }
                            }
                        }

                        // Only the flag for the family being refreshed is updated. The other keeps
                        // its value from earlier calls, because both are static.
                        switch (af)
                        {
                            case AddressFamily.InterNetwork:
                                CDNIPV4 = (currentState == DnsRunState.TrustedCustomerNetwork);
                                break;

                            case AddressFamily.InterNetworkV6:
                                CDNIPV6 = (currentState == DnsRunState.TrustedCustomerNetwork);
                                break;
                        }

                        // When either family is flagged, the list is rebuilt from all current
                        // resolvers, keeping only families whose flag is clear; this replaces any
                        // BehindVA narrowing above. Example: af is IPv4, the state is
                        // TrustedCustomerNetwork and CDNIPV6 is false, so only IPv6 resolvers
                        // remain.
                        if (CDNIPV4 || CDNIPV6)
                        {
                            _logger.LogVerbose("We are in Customer Defined Network (TrustedCustomerNetwork) state");
                            vettedProbeList = new List<IPAddress>();
                            foreach (IPAddress ip in destinationsAtTimeZero)
                            {
                                if (!CDNIPV4 && ip.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    vettedProbeList.Add(ip);
                                }

                                if (!CDNIPV6 && ip.AddressFamily == AddressFamily.InterNetworkV6)
                                {
                                    vettedProbeList.Add(ip);
                                }
                            }
                        }

                        // A forced full scan probes the whole narrowed list and discards the old
                        // vetted cache before querying.
                        if (forceVettedFullScan)
                        {
                            _logger.LogDebug("Using Vetted Logic - network adapter changed forcing full scan");
                            vettedScan = true;
                            vettedFullRescan = true;
                        }
                        else
                        {
                            // On the first non-forced vetted refresh the timer starts and nothing
                            // is probed, so the refresh succeeds without queries.
                            if (_vettedProbeLastProbeTime == DateTime.MaxValue)
                            {
                                _logger.LogVerbose("Using Vetted Logic - starting timer");
                                _vettedProbeLastProbeTime = DateTime.Now; // dont probe till later
                                vettedProbeList = new List<IPAddress>();
                            }
                            else
                            {
                                TimeSpan timeElapsedSinceLastCheck = DateTime.Now - _vettedProbeLastProbeTime;
                                _logger.LogVerbose(
                                    "Using vettedProbes - elapsed time since last check {0} seconds",
                                    timeElapsedSinceLastCheck.TotalSeconds);
                                // Once more than vettedProbeTimeBetweenProbes seconds have passed,
                                // the timer restarts and the vettedProbeMethod flag sets the
                                // scope. full rescans everything. vetted reuses a valid cache
                                // without probing, or rescans everything when the cache is
                                // invalid. Any other value probes only resolvers missing from the
                                // vetted list. Example: resolvers {A, B, C} with vetted {A}: B and
                                // C are probed and A is kept.
                                if (timeElapsedSinceLastCheck.TotalSeconds > vettedProbeTimeBetweenProbes)
                                {
                                    _vettedProbeLastProbeTime = DateTime.Now;
                                    Flags.VettedProbeMethod pm = Flags.GetFlags(_logger).vettedProbeMethodFlag;
                                    if (pm == Flags.VettedProbeMethod.full)
                                    {
                                        _logger.LogVerbose("Using Vetted Logic -  check them all every time");
                                        vettedFullRescan = true;
                                        vettedScan = true;
                                    }
                                    else if (pm == Flags.VettedProbeMethod.vetted)
                                    {
                                        if (vettedResolversValid)
                                        {
                                            _logger.LogVerbose("Using Vetted Logic - do not reprobe failed ones - we just use valid from last check");
                                            vettedProbeList = new List<IPAddress>();
                                        }
                                        else 
                                        {
                                            _logger.LogVerbose("Using Vetted Logic -  we are set tp Vetted reprobe but we have no valid resolvers so rescanning them all");
                                            vettedFullRescan = true;
                                            vettedScan = true;
                                        }
                                    }
                                    else 
                                    {
                                        _logger.LogVerbose("Using vettedProbes - timer expired rescanning failed resolvers");
                                        _logger.LogVerbose("We have {0} entries in the resolversToProbe", destinationsAtTimeZero.Count());
                                        _logger.LogVerbose("We have {0} entries in the _vettedResolvers", _vettedResolvers.Count());
                                        vettedScan = true;
                                        var candidates = new List<IPAddress>(vettedProbeList);
                                        vettedProbeList = new List<IPAddress>();
                                        foreach (IPAddress ip in candidates)
                                        {
                                            if (!_vettedResolvers.Contains(ip))
                                            {
                                                vettedProbeList.Add(ip);
                                            }
                                        }
                                    }

                                    if (vettedProbeList.Count > 0)
                                    {
                                        _logger.LogDebug("Using vettedProbes - timer expired rescanning {0} failed", vettedProbeList.Count);
                                    }
                                }
                                else
                                {
                                    // Before the interval elapses nothing is probed, but the
                                    // cached vetted resolvers still count toward the family flags
                                    // below.
                                    vettedProbeList = new List<IPAddress>();
                                }
                            }

                            _logger.LogVerbose("Using vettedProbes with TimeBetweenProbes of {0}", vettedProbeTimeBetweenProbes);
                        }
                    }
                    else 
                    {
                        // With vetting off, the cache is reported invalid and the probe list stays
                        // unnarrowed, so every resolver is queried. A caller passing this flag on
                        // to CheckForDns64 gets a scan of all system resolvers.
                        vettedResolversValid = _vettedResolversValid = false;
                    }

                    allResolverStrings = new string[vettedProbeList.Count];
                    for (int i = 0; i < allResolverStrings.Length; i++)
                    {
                        allResolverStrings[i] = vettedProbeList[i].ToString();
                    }

                    // Clearing the cache before probing makes the merge below start from an empty
                    // list, so resolvers that stop answering drop out.
                    if (vettedFullRescan)
                    {
                        _vettedResolvers = new List<IPAddress>();
                        _vettedResponsePackets = null;
                        _vettedResolversValid = false;
                    }
                }

                // One flag per resolver, true only when both the TXT and the A query to it were
                // flagged as excepted. It stays all false under quick protection.
                bool[] combinedSendParallelQueriesExcepted = Enumerable.Repeat(false, destinationsAtTimeZero.Count).ToArray();

                // Quick protection sends nothing. Every resolver is treated as answering, its
                // family's flag is set, and responseCount equals the resolver count. The probe
                // list is emptied, so the later loops and the merge do nothing and the refresh is
                // accepted.
                if (quickProtection)
                {
                    _logger.LogDebug("Using Quick Protection");
                    responseCount = destinationsAtTimeZero.Count();
                    results = new byte[responseCount][];
                    for (int i = 0; i < responseCount; i++)
                    {
                        results[i] = new byte[1];

                        if (destinationsAtTimeZero[i].AddressFamily == AddressFamily.InterNetwork)
                        {
                            o_hasIPv4Resolvers = true;
                        }

                        if (destinationsAtTimeZero[i].AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            o_hasIPv6Resolvers = true;
                        }

                    }
                    vettedProbeList = new List<IPAddress>();
                }
                else
                {
                    _logger.LogVerbose("Not using Quick Protection");
                    if (vettedProbeList.Count > 0)
                    {
                        _logger.LogDebug("Using vettedProbes - vetting the following backup resolver addresses {0}", string.Join(",", vettedProbeList.ToArray().Select(ip => ip.ToString()).ToArray()));
                    }


                    // Both arrays default to false, with one slot per resolver. A pass that runs
                    // replaces its array with one slot per probed resolver, while a skipped pass
                    // leaves its array all false.
                    bool[] sendParallelQueriesExceptionArray = new bool[destinationsAtTimeZero.Count];
                    bool[] sendParallelQueriesExceptionArray2nd = new bool[destinationsAtTimeZero.Count];
                    int failedQueryCount = 0;

                    byte[][] txtResults = null;
                    byte[][] aResults = null;

                    if ((vettedProbeList.Count > 0) && useTXT)
                    {
                        _logger.LogVerbose("sending parallel TXT DNS queries (rtype 16) for domain '{0}' to system resolvers [{1}]", questionToSend, string.Join(", ", allResolverStrings));
                        failedQueryCount = 0;
                        // A TXT query counts as failed when its slot is flagged or its reply is
                        // null. responseCount counts the rest, and failedQueryCount the failures,
                        // which the A pass condition reads.
                        txtResults = SendParallelQueries(vettedProbeList, 53, questionToSend, DNSPacket.PacketExplode.TypeTXT, out sendParallelQueriesExceptionArray);
                        _logger.LogVerbose("For TXT we sent {0} requests and received {1} responses", vettedProbeList == null ? "NULL" : vettedProbeList.Count().ToString(), txtResults == null ? "NULL" : txtResults.Length.ToString());
                        for (int i = 0; i < txtResults.Length; i++)
                        {
                            if (sendParallelQueriesExceptionArray[i] || txtResults[i] == null)
                            {
                                _logger.LogVerbose("no TXT response for {0} we got {1} with an exception of {2}", vettedProbeList[i].ToString(), txtResults[i] == null ? "NULL" : txtResults[i].Length.ToString(), sendParallelQueriesExceptionArray[i] ? "TRUE" : "FALSE");
                                failedQueryCount++;
                            }
                            else
                            {
                                responseCount++;
                            }
                        }
                    }

                    // The A pass runs when the TXT pass was skipped or got no replies, or when at
                    // least one TXT query failed. failedQueryCount holds the TXT failure count at this
                    // point.
                    if ((vettedProbeList.Count > 0) && (responseCount == 0 || failedQueryCount > 0) && useA)
                    {
                        _logger.LogVerbose("sending parallel A DNS queries (rtype 1) for domain '{0}' to system resolvers [{1}]", questionToSend, string.Join(", ", allResolverStrings));
                        failedQueryCount = 0;
                        // The A pass queries the same probe list, counts its own failures and adds
                        // its answers to responseCount.
                        aResults = SendParallelQueries(vettedProbeList, 53, questionToSend, DNSPacket.PacketExplode.TypeA, out sendParallelQueriesExceptionArray2nd);
                        _logger.LogVerbose("For A we sent {0} requests and received {1} responses", vettedProbeList == null ? "NULL" : vettedProbeList.Count().ToString(), aResults == null ? "NULL" : aResults.Length.ToString());

                        for (int i = 0; i < aResults.Length; i++)
                        {
                            if (sendParallelQueriesExceptionArray2nd[i] || aResults[i] == null)
                            {
                                _logger.LogVerbose("no A response for {0} we got {1} with an exception of {2}", vettedProbeList[i].ToString(), aResults[i] == null ? "NULL" : aResults[i].Length.ToString(), sendParallelQueriesExceptionArray2nd[i] ? "TRUE" : "FALSE");
                                failedQueryCount++;
                            }
                            else
                            {
                                responseCount++;
                            }
                        }
                    }

                    // results prefers TXT replies and fills any TXT gap from the A reply of the
                    // same resolver. Example: TXT [p, null] and A [q, r] give [p, r].
                    if (results == null)
                    {
                        results = txtResults;
                    }

                    if (results == null)
                    {
                        results = aResults;
                    }
                    else 
                    {
                        for (int i = 0; i < vettedProbeList.Count(); i++)
                        {
                            if (results[i] == null && aResults != null)
                            {
                                results[i] = aResults[i];
                            }
                        }
                    }

                    {
                    var count = vettedProbeList.Count();
                    for (int i = 0; i < count; i++)
                    {
                        // Since a skipped pass leaves its array all false, a resolver is flagged
                        // here only when both passes ran and both flagged it.
                        combinedSendParallelQueriesExcepted[i] = sendParallelQueriesExceptionArray2nd[i] & sendParallelQueriesExceptionArray[i];
                    } 
                    }
                }

                /* check if system resolvers respond at all */

                int resultcount = vettedProbeList.Count();
                // A probed resolver counts as working for its family when it has a reply and was
                // not flagged by both passes.
                for (int i = 0; i < resultcount; i++)
                {
                    _logger.LogVerbose("Our combined vetted response for TXT and A response for {0} we got {1} with an exception of {2}", vettedProbeList[i].ToString(), results[i] == null ? "NULL" : results[i].Length.ToString(), combinedSendParallelQueriesExcepted[i] ? "TRUE" : "FALSE");
                    if (combinedSendParallelQueriesExcepted[i] || results[i] == null)
                    {
                        _logger.LogVerbose("no TXT or A response for {0} we got {1} with an exception of {2}", vettedProbeList[i].ToString(), results[i] == null ? "NULL" : results[i].Length.ToString(), combinedSendParallelQueriesExcepted[i] ? "TRUE" : "FALSE");
                    }
                    else
                    {
                        o_hasIPv4Resolvers = o_hasIPv4Resolvers || (vettedProbeList[i].AddressFamily == AddressFamily.InterNetwork);
                        o_hasIPv6Resolvers = o_hasIPv6Resolvers || (vettedProbeList[i].AddressFamily == AddressFamily.InterNetworkV6);
                    }
                }

                resultcount = _vettedResolvers.Count();
                // Every resolver already in the vetted cache also counts as working for its
                // family, without being queried this round.
                for (int i = 0; i < resultcount; i++)
                {
                    o_hasIPv4Resolvers = o_hasIPv4Resolvers || (_vettedResolvers[i].AddressFamily == AddressFamily.InterNetwork);
                    o_hasIPv6Resolvers = o_hasIPv6Resolvers || (_vettedResolvers[i].AddressFamily == AddressFamily.InterNetworkV6);
                }

                if (vettedScan)
                {
                    // Answering resolvers are appended after the existing vetted ones, keeping
                    // resolver i paired with packet slot i. The packet array is sized for every
                    // probed resolver, so flagged ones leave trailing null slots. Example: vetted
                    // [R1] with [P1], probed [R2, R3] with R3 flagged, gives resolvers [R1, R2]
                    // and packets [P1, reply of R2, null].
                    if (vettedProbeList.Count > 0)
                    {
                        var mergedResolvers = new List<IPAddress>(_vettedResolvers);
                        var mergedPackets = new byte[vettedProbeList.Count + _vettedResolvers.Count][];
                        if (_vettedResponsePackets != null)
                        {
                            for (int i = 0; i < _vettedResponsePackets.Length; i++)
                            {
                                mergedPackets[i] = _vettedResponsePackets[i];
                            }
                        }

                        _logger.LogVerbose("Using vettedProbes - got results for {0}", string.Join(",", vettedProbeList.ToArray().Select(ip => ip.ToString()).ToArray()));
                        // The cache is marked valid whenever a non-empty probe round is merged,
                        // even if no probed resolver was added.
                        _vettedResolversValid = true;
                        int rcount = _vettedResolvers.Count(); // allready got earlyler results for these
                        for (int i = 0; i < vettedProbeList.Count; i++)
                        {
                            if (combinedSendParallelQueriesExcepted[i])
                            {
                                _logger.LogVerbose("Using vettedProbes - got results for {0} of EXCEPTED in {1}", vettedProbeList[i], i);
                                // dont add it
                            }
                            else
                            {
                                mergedResolvers.Add(vettedProbeList[i]);
                                mergedPackets[rcount] = results[i];

                                string resultLengthText = "NULL";
                                if (mergedPackets[rcount] == null)
                                {
                                    resultLengthText = "NULL";
                                }
                                else
                                {
                                    resultLengthText = mergedPackets[rcount].Length.ToString();
                                }
                                rcount++;
                                _logger.LogVerbose("Using vettedProbes - got results for {0} of {1} in {2}", vettedProbeList[i], resultLengthText, i);
                            }
                        }
                        _vettedResolvers = mergedResolvers;
                        _vettedResponsePackets = mergedPackets;
                    }

                    // set return values
                    vettedResolvers = _vettedResolvers;
                    vettedResponsePackets = _vettedResponsePackets;
                    vettedResolversValid = _vettedResolversValid;
                    // After a vetting scan, responseCount is the size of the vetted cache. The
                    // refresh therefore succeeds if any resolver is vetted, from this round or an
                    // earlier one.
                    responseCount = _vettedResolvers.Count(); // back to original logic not true any more but keeps api same
                    _logger.LogDebug("Using vettedProbes - returnings results for {0}", string.Join(",", _vettedResolvers.ToArray().Select(ip => ip.ToString()).ToArray()));
                }

                string[] allResolvers = null;

                // allResolvers is sized by the vetted cache when it is valid, otherwise by the
                // current resolver set. Either way it is filled from the current resolver set.
                // foundIPv4 and foundIPv6 record which families appear there and only select the
                // Debug messages for families whose resolvers did not answer.
                if (vettedResolversValid)
                {
                    allResolvers = new string[_vettedResolvers.Count];
                }
                else
                {
                    allResolvers = new string[destinationsAtTimeZero.Count];
                }

                for (int i = 0; i < allResolvers.Length; i++)
                {
                    if (foundIPv4 && foundIPv6)
                    {
                        break;
                    }

                    allResolvers[i] = destinationsAtTimeZero[i].ToString();

                    IPAddress resolver;
                    if (IPAddress.TryParse(allResolvers[i], out resolver))
                    {
                        if (AddressFamily.InterNetwork == resolver.AddressFamily)
                        {
                            foundIPv4 = true;
                        }
                        else if (AddressFamily.InterNetworkV6 == resolver.AddressFamily)
                        {
                            foundIPv6 = true;
                        }
                    }
                }

                /* if any system resolver replies, we're currently assuming that DNS integrity checking is possible */

                // DNS64 consequence of this is that there must be at least one IPv4 or IPv6 resolver responding in order for protection to be claimed

                if (o_hasIPv4Resolvers)
                {
                    _logger.LogTrace("Received a response from at least one IPv4 resolver");

                    /* use well known IPv4 DNS server IP address to determine IPv4 address while traversing NAT */
                    IPAddress well;
                    uint index;
                    // The LAN address is looked up only when the route lookup to the fixed address
                    // succeeds. An exception while reading NIC data is logged and leaves the
                    // address null.
                    if (IPAddress.TryParse("208.67.222.222", out well) && NicUtils.GetBestInterface(well, out index))
                    {
                        try
                        {
                            o_ipv4Lan = GetLanAddressForDestination(well);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError("Exception while determining {0} LAN address: {1}",
                                AddressFamilyToIpString(well.AddressFamily), e);
                        }
                    }
                }
                else if (foundIPv4)
                {
                    _logger.LogDebug("system IPv4 resolvers aren't responding, assuming they are dummy addresses (enable TRACE logging to see resolver addresses tested). IPv4 private LAN address will not be determined since DNS protection for queries sent over IPv4 isn't necessary");
                }

                if (o_hasIPv6Resolvers)
                {
                    _logger.LogTrace("Received a response from at least one IPv6 resolver");

                    /* use well known IPv6 DNS server IP address to determine IPv6 address while traversing NAT */
                    IPAddress well;
                    uint index;
                    // Same lookup for IPv6, against a fixed IPv6 resolver address.
                    if (IPAddress.TryParse("2620:119:53::53", out well) && NicUtils.GetBestInterface(well, out index))
                    {
                        try
                        {
                            o_ipv6Lan = GetLanAddressForDestination(well);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError("Exception while determining {0} LAN address: {1}",
                                AddressFamilyToIpString(well.AddressFamily), e);
                        }
                    }
                }
                else if (foundIPv6)
                {
                    _logger.LogDebug("system IPv6 resolvers aren't responding, assuming they are dummy addresses (enable TRACE logging to see resolver addresses tested). IPv6 private LAN address will not be determined since DNS protection for queries sent over IPv6 isn't necessary");
                }

                // If we can't find any resolvers (which is weird), we don't know much, just forget it and don't cache anything
                retVal = vettedProbeList.Count < 1 || (responseCount > 0 && vettedProbeList.Count > 0);
                // With an empty probe list (timer not expired, vetted cache reused, or quick
                // protection) the result is true even without answers. With three resolvers
                // probed, all timing out in both passes and an empty vetted cache, it is false:
                // the caller does not cache and the failure counter rises.
                if (!retVal)
                {
                    _logger.LogDebug("either no system resolvers were found, or the discovered resolvers are not responding (across all network stacks)");
                }
            }

            return retVal;
        }

        /// <summary>
        /// Resolver set seen by the previous refresh. It starts empty, so the first refresh that
        /// finds any resolver forces a full vetting scan.
        /// </summary>
        private static System.Collections.Generic.HashSet<System.Net.IPAddress> m_resolvers = new HashSet<System.Net.IPAddress>();



        /// <summary>
        /// Decides whether any resolver synthesizes IPv6 answers by asking each for the AAAA record
        /// of ApiHostnameV4 on port 53. One reply with at least one answer sets o_dns64Detected.
        /// With a valid vetted cache, only vetted resolvers with a stored reply are asked;
        /// vettedResponsePackets is read by the same index as vettedResolvers. Otherwise every
        /// system resolver is asked. Returns true when at least one resolver replied.
        /// </summary>
        private bool CheckForDns64Helper(out bool o_dns64Detected, bool quickProtection, bool useVettedResolvers,
                                         bool vettedResolversValid, List<IPAddress> vettedResolvers, byte[][] vettedResponsePackets)
        {
            o_dns64Detected = false;
            bool hasV4, hasV6;
            HashSet<IPAddress> allResolvers = null;
            if (vettedResolversValid)
            {
                    allResolvers = new HashSet<IPAddress>();
                    for (int i = 0; i < vettedResolvers.Count; i++)
                    {
                        if (vettedResponsePackets[i] != null)
                        {
                            allResolvers.Add(vettedResolvers[i]);
                        }
                    }
            }
            else 
            {
                // In this fallback, resolver filtering still depends on useVettedResolvers, which
                // keeps IPv6 link-local and site-local anycast resolvers in the set.
                allResolvers =  GetAllSystemResolvers(out hasV4, out hasV6, quickProtection, true, true, useVettedResolvers, vettedResolversValid, vettedResolvers, vettedResponsePackets, true, DnsRunState.Reserved);
            }

            if (allResolvers.Count == 0)
            {
                _logger.LogVerbose("no system resolvers found");
                return false; // we dont have a capture yet to make a decision so say false
            }

            var destinationsAtTimeZero = new List<IPAddress>(allResolvers);
            string[] destinationsAtTimeZeroStrings;
            bool[] dns64QueryExcepted;

            destinationsAtTimeZeroStrings = new string[destinationsAtTimeZero.Count];
            dns64QueryExcepted = new bool[destinationsAtTimeZero.Count];
            for (int i = 0; i < destinationsAtTimeZeroStrings.Length; i++)
            {
                destinationsAtTimeZeroStrings[i] = destinationsAtTimeZero[i].ToString();
            }

            _logger.LogTrace("sending parallel AAAA DNS queries (rtype 28) for domain '{0}' to system resolvers [{1}]", ApiHostnameV4, string.Join(", ", destinationsAtTimeZeroStrings));
            byte[][] results = null;

            results = SendParallelQueries(destinationsAtTimeZero, 53, ApiHostnameV4, DNSPacket.PacketExplode.TypeAAAA, out dns64QueryExcepted);

            int responseCount = 0;
            for (int i = 0; i < results.Length; i++)
            {
                if (null == results[i])
                {
                    _logger.LogDebug("no AAAA response from {0}", destinationsAtTimeZero[i]);
                }
                else
                {
                    responseCount++;
                    // Once DNS64 is detected, later replies are only counted, not parsed.
                    if (!o_dns64Detected)
                    {
                        DNSPacket.PacketExplode apx = new DNSPacket.PacketExplode(results[i]);
                        o_dns64Detected = (o_dns64Detected || (0 < apx.GetAnswerCount()));
                        _logger.LogTrace("{0} is a DNS64-enabled resolver", destinationsAtTimeZero[i]);
                    }
                }
            }

            // Replies with zero answers still count, so resolvers that answer without DNS64 give
            // true with o_dns64Detected false.
            bool detectFlag = ((0 < responseCount) && (0 < destinationsAtTimeZero.Count));
            // if we can't find any resolvers (which is weird), we don't know much, just forget it and don't cache anything
            if (!detectFlag)
            {
                _logger.LogDebug("either no system resolvers were found, or the discovered resolvers are not responding (across all network stacks)");
            }

            return detectFlag;
        }

        /// <summary>
        /// Per-family flags set in CheckSystemResolversHelper for the family being refreshed when
        /// the run state is TrustedCustomerNetwork. They persist across calls and keep their
        /// family's resolvers out of vetting probes.
        /// </summary>
        static bool CDNIPV6 = false;
        static bool CDNIPV4 = false;
    }
}
