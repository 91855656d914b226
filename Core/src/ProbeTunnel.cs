/*
 * Checks whether a TCP connection to a fixed address and port can be opened, limiting real
 * attempts to one per interval and tolerating a few consecutive failures. Probe calls TryProbe and
 * updates the shared static timestamp and failure count, while Reset clears both so the next Probe
 * connects at once.
 */
using System;
using System.Net.Sockets;

namespace Core
{
    class ProbeTunnel
    {
        private const string ProbeIP = @"203.0.113.253";
        /// <summary>
        /// The probe address written as a single-host CIDR entry.
        /// </summary>
        public const string ProbeListEntry = ProbeIP + @"/32";
        private const int ProbePort = 8077;
        private const int ProbeTimeout = 3000; // milliseconds
        private const uint ProbeInterval = 60; // seconds
        private const uint ProbeErrCount = 3;

        private static DateTime s_lastProbeTime = DateTime.MinValue;
        private static uint s_probeFailureCount = 0;

        public static bool Probe()
        {
            // Between attempts the last verdict is returned unchanged; the MinValue start makes
            // the first call probe.
            if ((DateTime.Now - s_lastProbeTime).TotalSeconds > ProbeInterval)
            {
                if (TryProbe(ProbeIP, ProbePort, ProbeTimeout))
                {
                    s_probeFailureCount = 0;
                }
                else
                {
                    s_probeFailureCount++;
                }
                s_lastProbeTime = DateTime.Now;
            }
            // With ProbeErrCount 3, two consecutive failures still return true; the third returns
            // false until a success.
            return s_probeFailureCount < ProbeErrCount;
        }

        public static void Reset()
        {
            s_lastProbeTime = DateTime.MinValue;
            s_probeFailureCount = 0;
        }

        private static bool TryProbe(string ip, int port, int timeout)
        {
            Socket s = null;
            try
            {
                s = new System.Net.Sockets.Socket(
                        AddressFamily.InterNetwork,
                        SocketType.Stream,
                        ProtocolType.Tcp);
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, false);

                // Abort socket connect when timer expires
                // http://msdn.microsoft.com/en-us/library/te2w8z4c.aspx
                IAsyncResult result = s.BeginConnect(ip, port, null, null);
                // If the connect has not finished within timeout milliseconds, Connected is false
                // and closing the socket abandons the attempt.
                result.AsyncWaitHandle.WaitOne(timeout, true);
                return s.Connected;
            }
            catch
            {
                // Any exception, such as a refused connection, counts as a failure.
                return false;
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }
        }



    }
}
