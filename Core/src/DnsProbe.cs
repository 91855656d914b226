using System;
using System.Net;
using System.Net.Sockets;

namespace Core
{
    /// <summary>
    /// Sends the state machine's probes as single UDP queries (2 s timeout) and reads the answers.
    ///
    /// The debug probe and its answer, as the cloud resolver sends it:
    /// - query: TXT (16), class IN, for DebugDomain or any name under it (e.g.
    ///   "encrypted.debug.pririren.com", "transparent.debug.pririren.com").
    /// - answer: one TXT record per item, each a single character-string "key=value":
    ///     server=&lt;id&gt;     the answering resolver's server id; a cloud resolver or appliance always
    ///                      sends it, so its presence is what isPririRenAvailable means
    ///     egress=&lt;ip&gt;     the source address the query reached the resolver from
    ///     orgid=&lt;id&gt;      organization of the device named by deviceid (empty when unknown)
    ///     originid=&lt;id&gt;   origin id of that device, "0" when unknown
    ///     bundleid=&lt;id&gt;   policy bundle id of that organization (empty when unknown)
    ///     deviceid=&lt;hex&gt;  the 8-byte device id of the query's EDNS0 option (code 4, 15 bytes:
    ///                      7 fixed bytes then the id, as EDNSPacket.CreateEDNSPacketMachineID
    ///                      writes it), as 16 upper-case hex digits; absent without the option
    ///     va=&lt;0|1&gt;        1 when an on-site virtual appliance answered, 0 from the cloud
    ///   Other keys are ignored; txtRecordCount counts every TXT answer.
    /// An A probe (txt false) asks for the same name with type A; its answer only tells that the
    /// resolver responded. Any response to the query, whatever its RCODE, gives a result; no
    /// response gives null.
    /// Port 443 gets the same plain query.
    /// </summary>
    public class DnsProbe : IDnsProbe
    {
        public const string DebugDomain = "debug.pririren.com";
        private const int TimeoutMillis = 2000;

        public DnsProbe()
        {
        }

        public bool IsPririRenResolver(ILogging logger, string target, ushort targetPort)
        {
            var query = new SimpleEDNSPacket();
            query.CreateEDNSPacket(DebugDomain, DNSPacket.PacketExplode.TypeTXT, true);
            DNSPacket.PacketExplode answer = Exchange(logger, query, target, targetPort);
            return answer != null && Read(answer).isPririRenAvailable;
        }

        public DnsProbeResult ProbeWithEDNS(ILogging logger, string resolver, string domain, bool txt)
        {
            var query = new SimpleEDNSPacket();
            query.CreateEDNSPacket(domain, QueryType(txt), true);
            DNSPacket.PacketExplode answer = Exchange(logger, query, resolver, 53);
            return answer == null ? null : Read(answer);
        }

        public DnsProbeResult Probe(ILogging logger, string resolver, string domain, bool txt)
        {
            var query = new DNSPacket();
            query.CreateDNSPacket(domain, QueryType(txt), true);
            DNSPacket.PacketExplode answer = Exchange(logger, query, resolver, 53);
            return answer == null ? null : Read(answer);
        }

        public bool ProbeForCustomerNetwork(ILogging logger, AddressFamily af, string probeName, string resolver, bool recurse)
        {
            var query = new DNSPacket();
            query.CreateDNSPacket(probeName, (byte)(af == AddressFamily.InterNetworkV6 ? DNSPacket.PacketExplode.TypeAAAA : DNSPacket.PacketExplode.TypeA), recurse);
            DNSPacket.PacketExplode answer = Exchange(logger, query, resolver, 53);
            return answer != null && answer.GetResponseCode() == 0 && answer.GetAddresses().Count > 0;
        }

        private static byte QueryType(bool txt)
        {
            return (byte)(txt ? DNSPacket.PacketExplode.TypeTXT : DNSPacket.PacketExplode.TypeA);
        }

        /// <summary>
        /// Reads the answer's TXT records in the layout above.
        /// </summary>
        public static DnsProbeResult Read(DNSPacket.PacketExplode answer)
        {
            var result = new DnsProbeResult();
            foreach (string text in answer.GetTxtRecords())
            {
                result.txtRecordCount++;
                int equals = text.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                string value = text.Substring(equals + 1).Trim();
                switch (text.Substring(0, equals).Trim().ToLowerInvariant())
                {
                    case "server": result.serverId = value; break;
                    case "egress": result.egressIp = value; break;
                    case "orgid": result.orgId = value; break;
                    case "originid": result.originId = value; break;
                    case "bundleid": result.bundleId = value; break;
                    case "deviceid": result.deviceId = value; break;
                    case "va": result.isBehindVa = value == "1"; break;
                }
            }
            result.isPririRenAvailable = result.serverId.Length > 0;
            result.foundDeviceId = result.deviceId.Length > 0;
            return result;
        }

        /// <summary>
        /// Sends the query and waits up to the timeout for its response; null when none came.
        /// </summary>
        private static DNSPacket.PacketExplode Exchange(ILogging logger, DNSPacket query, string server, ushort port)
        {
            IPAddress address;
            if (!IPAddress.TryParse(server, out address))
            {
                logger.LogDebug("can not probe {0}: not an IP address", server);
                return null;
            }
            try
            {
                using (var client = new UdpClient(address.AddressFamily))
                {
                    client.Client.ReceiveTimeout = TimeoutMillis;
                    client.Send(query.GetPacket(), query.GetPacketLen(), new IPEndPoint(address, port));
                    var from = new IPEndPoint(address, port);
                    query.SetReceivePacket(client.Receive(ref from));
                    byte[] response = query.GetResponsePacket();
                    return response == null ? null : new DNSPacket.PacketExplode(response);
                }
            }
            catch (SocketException e)
            {
                logger.LogTrace("no DNS answer from [{0}]:{1}: {2}", server, port, e.Message);
                return null;
            }
        }
    }
}
