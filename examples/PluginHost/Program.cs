/*
 * Drives the plug-in's AnyConnectAPI from the console: Init with a Program instance as callback,
 * Start, an optional VpnStateChanged after a delay, a wait, then Stop and Uninit, printing each
 * result. Callbacks only print their arguments with a timestamp and return fixed answers.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Core;

namespace PluginHost
{
    /// <summary>
    /// Plays the VPN client for the plug-in: Init with its directories, Start, hands a VPN state
    /// (JSON text or a file) to VpnStateChanged, and Stop and Uninit on Enter or after the given
    /// seconds. Every callback is printed; redirection and SWG changes are accepted.
    /// </summary>
    class Program : IAnyConnectAPICallback
    {
        private const string Usage = "usage: PluginHost.exe WORKDIR [--vpn-state JSON|FILE] [--vpn-after SECONDS] [--seconds SECONDS]";

        static int Main(string[] args)
        {
            string vpnState = null;
            int vpnAfter = 0;
            int seconds = 0;
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                case "--vpn-state":
                    // A value naming an existing file is read as the state; anything else is taken
                    // as the JSON text itself.
                    vpnState = File.Exists(args[i + 1]) ? File.ReadAllText(args[i + 1]) : args[i + 1];
                    break;
                case "--vpn-after":
                    vpnAfter = int.Parse(args[i + 1]);
                    break;
                case "--seconds":
                    seconds = int.Parse(args[i + 1]);
                    break;
                default:
                    // An unknown option empties args, which ends the loop and, as length 0 is
                    // even, falls through to the usage message below.
                    args = new string[0];
                    break;
                }
            }
            // Options are name-value pairs read from args[1] on, so WORKDIR plus whole pairs gives
            // an odd count: "dir --seconds 5" (3) runs, while no arguments or "dir --seconds" (2)
            // print usage and exit 2 before args[0] is read.
            if (args.Length % 2 == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var api = new AnyConnectAPI();
            string binaryDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The plug-in gets the host's base directory, WORKDIR made absolute, a fixed version
            // string and a new Program as callback, as Main is static.
            Print("Init: {0}", api.Init(binaryDirectory, Path.GetFullPath(args[0]), "5.1.0.0", new Program()));
            Print("Start: {0}", api.Start());
            if (vpnState != null)
            {
                Thread.Sleep(vpnAfter * 1000);
                Print("VpnStateChanged({0}): {1}", vpnState.Trim(), api.VpnStateChanged(vpnState));
            }
            if (seconds > 0)
            {
                // When a state was sent, its delay counts toward --seconds: --vpn-after 10
                // --seconds 30 waits 10 then 20, and a total below the delay stops at once.
                Thread.Sleep(Math.Max(0, seconds - vpnAfter) * 1000);
            }
            else
            {
                // A --seconds of zero or less, the default, waits for Enter instead.
                Print("press Enter to stop");
                Console.ReadLine();
            }
            Print("Stop: {0}", api.Stop());
            Print("Uninit: {0}", api.Uninit());
            return 0;
        }

        private static void Print(string format, params object[] data)
        {
            // The timestamp is joined to the format rather than the output; it holds no braces, so
            // the {0}-style placeholders still bind to data.
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + format, data);
        }

        public int ChangeDnsRedirection(AddressFamily af, bool redirect, string[] allowlist, uint[] ignorePids, string[] resolvers)
        {
            Print("ChangeDnsRedirection({0}, redirect {1}, allowlist [{2}], ignorePids [{3}], resolvers [{4}])", af, redirect,
                string.Join(", ", allowlist), string.Join(", ", ignorePids), string.Join(", ", resolvers));
            return 0;
        }

        public void DnsProtectionStateChanged(AddressFamily af, AnyConnectDnsProtectionState state)
        {
            Print("DnsProtectionStateChanged({0}, {1})", af, state);
        }

        public void EffectiveUserChanged(string username)
        {
            Print("EffectiveUserChanged(\"{0}\")", username);
        }

        public void IpProtectionStateChanged(AddressFamily af, AnyConnectIpProtectionState state)
        {
            Print("IpProtectionStateChanged({0}, {1})", af, state);
        }

        public void IpProtectionConnectionFailed(AddressFamily af, bool failed)
        {
            Print("IpProtectionConnectionFailed({0}, {1})", af, failed);
        }

        /// <summary>
        /// Only whether policy and profile arrived is printed; the out parameter must be assigned,
        /// so null is passed back.
        /// </summary>
        public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile, out OrgInfoData toOrgMigration)
        {
            Print("ApplyPolicyAndProfile(policy {0}, profile {1}, new profile {2})", policy != null, profile != null, newlyProvisionnedProfile);
            toOrgMigration = null;
        }

        public void UpgradeDetailsChanged(string manifestUrl, string downloadPath, bool upgradeWhenReady, uint interval)
        {
            Print("UpgradeDetailsChanged({0}, {1}, {2}, {3})", manifestUrl, downloadPath, upgradeWhenReady, interval);
        }

        /// <summary>
        /// The ref run-state values and messagingResult are left as passed, and of the configs only
        /// whether a device config arrived is printed.
        /// </summary>
        public AnyConnectAPI.ErcError SwgConfigChanged(string orgId, string deviceId, string userGuid, string userUpn, string userSam,
                                                       string commonConfig, string orgConfig, string deviceConfig, bool fromAnyConnectNetwork,
                                                       bool ipv4Disabled, DnsBackoffReason ipv4Reason, bool ipv6Disabled, DnsBackoffReason ipv6Reason,
                                                       ref SwgRunState rs, ref SwgRunStateTransition rst, ref SwgRunStateError rse, ref int messagingResult)
        {
            Print("SwgConfigChanged(org {0}, device {1}, config {2}, IPv4 disabled {3} ({4}), IPv6 disabled {5} ({6}))", orgId, deviceId,
                deviceConfig != null, ipv4Disabled, ipv4Reason, ipv6Disabled, ipv6Reason);
            return AnyConnectAPI.ErcError.Success;
        }
    }
}
