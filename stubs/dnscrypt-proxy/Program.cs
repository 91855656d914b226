// Stand-in for the local DNS proxy program ("dnscrypt-proxy") that Core's DnsCryptProxy launches; the
// real program is not on Debian or NuGet. It listens on UDP and TCP at the local address, forwards each
// query to the chosen cloud resolver with the EDNS0 identity option (the device id) added, and sends
// allow-listed names to the fallback resolvers named in the resolv.conf files. There is no DNSCrypt:
// queries go to the resolver as plain DNS on the port given (53 when Transparent, 443 when Encrypted).
//
// Usage: dnscrypt-proxy.exe <config file>. The file (written by DnsCryptProxy) has "key=value" lines:
//   listen=<address>  port=<port>  resolver=<address>  resolver_port=<port>
//   device_id=<16 hex digits, may be empty>  timeout=<seconds per upstream query>
//   resolv_conf=<file with "nameserver <address>" lines> (repeated)  allow=<domain> (repeated)
//   pid_file=<file>  log_file=<file>  verbose=<0|1>
// Once both listeners are open it writes its process id to pid_file. It runs until killed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Core;

namespace DnsCryptProxyStandIn
{
    static class Program
    {
        private static readonly object s_logLock = new object();
        private static readonly List<IPAddress> s_fallbacks = new List<IPAddress>();
        private static readonly List<string> s_allowlist = new List<string>();
        private static Dictionary<string, string> s_config;
        private static IPEndPoint s_resolver;
        private static byte[] s_identityOption;
        private static int s_timeoutMillis;
        private static bool s_verbose;

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dnscrypt-proxy.exe <config file>");
                return 2;
            }
            var lines = File.ReadAllLines(args[0]).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToList();
            s_config = lines.GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.Last()[1].Trim());
            foreach (var pair in lines)
            {
                if (pair[0].Trim() == "allow" && pair[1].Trim().Length > 0)
                {
                    s_allowlist.Add(pair[1].Trim().TrimEnd('.').ToLowerInvariant());
                }
                else if (pair[0].Trim() == "resolv_conf")
                {
                    foreach (string line in File.ReadAllLines(pair[1].Trim()))
                    {
                        string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        IPAddress address;
                        if (words.Length == 2 && words[0] == "nameserver" && IPAddress.TryParse(words[1], out address))
                        {
                            s_fallbacks.Add(address);
                        }
                    }
                }
            }
            s_resolver = new IPEndPoint(IPAddress.Parse(s_config["resolver"]), int.Parse(s_config["resolver_port"]));
            s_timeoutMillis = 1000 * int.Parse(Setting("timeout", "2"));
            s_verbose = Setting("verbose", "0") == "1";
            s_identityOption = IdentityOption(Setting("device_id", string.Empty));

            var local = new IPEndPoint(IPAddress.Parse(s_config["listen"]), int.Parse(Setting("port", "53")));
            var udp = new UdpClient(local);
            var tcp = new TcpListener(local);
            tcp.Start();
            File.WriteAllText(s_config["pid_file"], Process.GetCurrentProcess().Id.ToString());
            Log(string.Format("listening on {0}, resolver {1}, {2} fallback resolvers, {3} allow-listed names",
                local, s_resolver, s_fallbacks.Count, s_allowlist.Count));

            new Thread(() => ServeTcp(tcp)) { IsBackground = true }.Start();
            while (true)
            {
                var client = new IPEndPoint(local.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                byte[] query;
                try
                {
                    query = udp.Receive(ref client);
                }
                catch (SocketException)
                {
                    continue; // e.g. a port-unreachable report for an earlier reply
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    byte[] reply = Answer(query);
                    if (reply != null)
                    {
                        udp.Send(reply, reply.Length, client);
                    }
                });
            }
        }

        private static string Setting(string key, string otherwise)
        {
            string value;
            return s_config.TryGetValue(key, out value) && value.Length > 0 ? value : otherwise;
        }

        /// <summary>
        /// The EDNS0 option data carrying the device id, taken from the query EDNSPacket builds for it.
        /// </summary>
        private static byte[] IdentityOption(string deviceIdHex)
        {
            if (deviceIdHex.Length != 16)
            {
                return null;
            }
            byte[] id = Enumerable.Range(0, 8).Select(i => Convert.ToByte(deviceIdHex.Substring(2 * i, 2), 16)).ToArray();
            var template = new EDNSPacket();
            template.CreateEDNSPacketMachineID(".", 1, id, false);
            byte[] packet = template.GetPacket();
            // The OPT record follows the question: root name, type, class, TTL and RDLENGTH (11 bytes).
            return packet.Skip(new DNSPacket.PacketExplode(packet).QuestionEnd + 11).ToArray();
        }

        private static void ServeTcp(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    using (client)
                    using (NetworkStream stream = client.GetStream())
                    {
                        try
                        {
                            byte[] length;
                            while ((length = ReadExactly(stream, 2)) != null)
                            {
                                byte[] query = ReadExactly(stream, (length[0] << 8) | length[1]);
                                byte[] reply = query == null ? null : Answer(query);
                                if (reply == null)
                                {
                                    return;
                                }
                                stream.Write(new[] { (byte)(reply.Length >> 8), (byte)reply.Length }, 0, 2);
                                stream.Write(reply, 0, reply.Length);
                            }
                        }
                        catch (IOException)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// The reply to one query: from a fallback resolver for allow-listed names, else from the
        /// cloud resolver with the identity option; SERVFAIL when no upstream answered.
        /// </summary>
        private static byte[] Answer(byte[] query)
        {
            var question = new DNSPacket.PacketExplode(query);
            if (!question.IsValid || question.QuestionEnd == 0 || question.IsResponse())
            {
                return null;
            }
            string name = question.QuestionName.ToLowerInvariant();
            byte[] reply = null;
            if (s_allowlist.Any(d => name == d || name.EndsWith("." + d.TrimStart('*', '.'))))
            {
                foreach (IPAddress fallback in s_fallbacks)
                {
                    reply = Exchange(query, new IPEndPoint(fallback, 53));
                    if (reply != null)
                    {
                        break;
                    }
                }
                Verbose(string.Format("{0} type {1}: allow-listed, {2}", name, question.QuestionType, reply == null ? "no fallback answered" : "answered by a fallback resolver"));
            }
            else
            {
                // Only the question is kept (the client's own OPT record would clash with ours).
                byte[] forward = query.Take(question.QuestionEnd).ToArray();
                forward[8] = forward[9] = forward[10] = forward[11] = 0;
                if (s_identityOption != null)
                {
                    var withOption = new EDNSPacket();
                    withOption.CreateEDNSPacket(forward, forward.Length, s_identityOption);
                    forward = withOption.GetPacket();
                }
                reply = Exchange(forward, s_resolver);
                Verbose(string.Format("{0} type {1}: {2}", name, question.QuestionType, reply == null ? "no answer from the resolver" : "answered by the resolver"));
            }
            if (reply == null)
            {
                reply = query.Take(question.QuestionEnd).ToArray();
                reply[2] |= 0x80;
                reply[3] = (byte)((reply[3] & 0xF0) | 2); // SERVFAIL
                reply[6] = reply[7] = reply[8] = reply[9] = reply[10] = reply[11] = 0;
            }
            return reply;
        }

        private static byte[] Exchange(byte[] query, IPEndPoint server)
        {
            try
            {
                using (var client = new UdpClient(server.AddressFamily))
                {
                    client.Client.ReceiveTimeout = s_timeoutMillis;
                    client.Send(query, query.Length, server);
                    var from = new IPEndPoint(server.Address, server.Port);
                    byte[] reply = client.Receive(ref from);
                    return reply.Length >= 12 && reply[0] == query[0] && reply[1] == query[1] ? reply : null;
                }
            }
            catch (SocketException e)
            {
                Log(string.Format("no answer from {0}: {1}", server, e.Message));
                return null;
            }
        }

        private static void Verbose(string message)
        {
            if (s_verbose)
            {
                Log(message);
            }
        }

        private static void Log(string message)
        {
            lock (s_logLock)
            {
                File.AppendAllText(s_config["log_file"], DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
            }
        }
    }
}
