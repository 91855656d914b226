/*
 * Drives the plug-in end to end through AnyConnectAPI's Init, Start, Stop and Uninit against
 * CloudStandIn. RecordingCallback plays the host and records the redirections and IPv4 protection
 * states the plug-in reports. The second test builds AnyConnectNicManager over NicLayerTests'
 * FakeNic and FakeNetwork to check its ignored adapters and its stored redirection choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Core;
using Xunit;
using ErcError = Core.AnyConnectAPI.ErcError;

namespace ERC.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The plug-in driven through AnyConnectAPI as a VPN client would, against the cloud stand-in
        /// (API and cloud resolver on 127.0.0.53, the system resolver of tests/run.sh's namespace).
        /// </summary>
        [Fact]
        public void PluginStartsProtectsAndStops()
        {
            string work = TestDirs.Make();
            string data = Path.Combine(work, "data");
            Directory.CreateDirectory(data);
            // Lists one resolver candidate, the address the server's DNS is given below.
            File.WriteAllText(Path.Combine(data, "resolver_candidates.flag"), "127.0.0.53\n");
            File.WriteAllText(Path.Combine(data, "force_transparent.flag"), ""); // the proxy stand-in has no encrypted transport
            // The plug-in reads its flags from data, and the process's flags may already be built.
            Flags.FlagFolder = data;
            Flags.GetFlags(null).Refresh(null);
            var host = new RecordingCallback();
            var api = new AnyConnectAPI();
            // Init needs no org info. Start does, and fails with ConfigurationNotFound until
            // WriteOrgInfo puts that info in the work folder.
            Assert.Equal(ErcError.Success, api.Init(AppDomain.CurrentDomain.BaseDirectory, work, "5.1.0.0", host));
            Assert.Equal(ErcError.ConfigurationNotFound, api.Start());

            using (var cloud = new CloudStandIn { DnsHost = "127.0.0.53" })
            {
                // A policy holding only a sync interval.
                File.WriteAllText(Path.Combine(cloud.Policies, CloudStandIn.OrgId + ".json"), "{\"syncInterval\":60}");
                cloud.Start();
                CloudStandIn.WriteOrgInfo(work);
                Assert.Equal(ErcError.Success, api.Start());
                // Waits up to about 60 seconds for an IPv4 Protected state.
                bool isProtected = host.WaitFor(AnyConnectDnsProtectionState.Protected);
                // On timeout the plug-in is stopped and uninitialised before the assertion throws,
                // so it does not keep running. The message lists every call recorded.
                if (!isProtected)
                {
                    api.Stop();
                    api.Uninit();
                }
                Assert.True(isProtected, string.Join("\n", host.Calls));

                // The last IPv4 call that turned redirection on must carry exactly one process id
                // to ignore, and that id must match the dnscrypt-proxy-4.pid file in data.
                uint pid = host.Redirections.Last(r => r.Item1 == AddressFamily.InterNetwork && r.Item2).Item3.Single();
                Assert.Equal(pid.ToString(), File.ReadAllText(Path.Combine(data, "dnscrypt-proxy-4.pid")).Trim());
                // A truncated JSON body is refused with BadArguments.
                Assert.Equal(ErcError.BadArguments, api.VpnStateChanged("{\"vpn_ipv4\": "));
                Assert.Equal(ErcError.Success, api.Stop());
                // A second Stop reports AlreadyStopped.
                Assert.Equal(ErcError.AlreadyStopped, api.Stop());
                Assert.Equal(ErcError.Success, api.Uninit());
            }
        }

        /// <summary>
        /// The plug-in's NIC manager over the test's adapters: the active adapters the watcher
        /// ignores are reported apart, and a stop with no listener stores the default choice.
        /// Uninit right after Init succeeds.
        /// </summary>
        [Fact]
        public void NicManagerReportsIgnoredAdaptersAndTheStoredChoice()
        {
            string dir = TestDirs.Make();
            var host = new RecordingCallback();
            var main = new AnyConnectMain();
            // Init followed straight by Uninit must not throw; nothing else is checked.
            main.Init(AppDomain.CurrentDomain.BaseDirectory, dir, "5.1.0.0", host);
            main.Uninit();

            var log = new Logging("nic", dir, true, false, false);
            var shown = new NicLayerTests.FakeNic("shown", System.Net.NetworkInformation.OperationalStatus.Up, "192.0.2.53");
            var ignored = new NicLayerTests.FakeNic("ignored", System.Net.NetworkInformation.OperationalStatus.Up, "192.0.2.53");
            var net = new NicLayerTests.FakeNetwork(shown, ignored);
            using (var watcher = new NicWatcher(log, net))
            {
                watcher.SetIgnoreList(new[] { ignored.Id });
                var manager = new AnyConnectNicManager(log, net, watcher, dir, true, true, 20000, 2, host);
                // The active adapters for IPv4 leave out the ignored one, which comes back on its
                // own in ignoredIds.
                Assert.Equal(new[] { shown.Id }, manager.GetActiveNicIds(AddressFamily.InterNetwork, out List<string> ignoredIds));
                Assert.Equal(new[] { ignored.Id }, ignoredIds);

                // Proxy details are set before the localhost choice is applied.
                manager.SetDnsCryptProxyDetails(AddressFamily.InterNetwork, 4242, new DnsCryptProxy.ExecutionParameters());
                Assert.True(manager.EnsureNicState(AddressFamily.InterNetwork, DnsRedirectionChoice.UseLocalhost, out _));
                // With no listener, the restore leaves UseDefault as the stored choice.
                Assert.True(manager.RestoreNicDefaults(AddressFamily.InterNetwork));
                Assert.Equal(DnsRedirectionChoice.UseDefault, manager.GetCurrentRedirectionChoice(AddressFamily.InterNetwork));
            }
            log.MyDispose();
        }

        private class RecordingCallback : IAnyConnectAPICallback
        {
            /// <summary>
            /// Calls also serves as the lock for every list, since the plug-in calls back from its
            /// own threads.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public readonly List<Tuple<AddressFamily, bool, uint[]>> Redirections = new List<Tuple<AddressFamily, bool, uint[]>>();
            /// <summary>
            /// Only IPv4 states are kept.
            /// </summary>
            private readonly List<AnyConnectDnsProtectionState> _states4 = new List<AnyConnectDnsProtectionState>();

            public bool WaitFor(AnyConnectDnsProtectionState state)
            {
                // Checks, then sleeps 100 ms, up to 600 times, so about 60 seconds in all. It
                // returns true once the state has been seen, even if a later state has replaced
                // it.
                for (int i = 0; i < 600; i++, Thread.Sleep(100))
                {
                    lock (Calls)
                    {
                        if (_states4.Contains(state))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            public int ChangeDnsRedirection(AddressFamily af, bool redirect, string[] allowlist, uint[] ignorePids, string[] resolvers)
            {
                lock (Calls)
                {
                    Calls.Add(string.Format("redirect {0} {1} [{2}] [{3}]", af, redirect, string.Join(",", ignorePids), string.Join(",", resolvers)));
                    Redirections.Add(Tuple.Create(af, redirect, ignorePids));
                }
                // Returns 0 to every redirect request.
                return 0;
            }

            public void DnsProtectionStateChanged(AddressFamily af, AnyConnectDnsProtectionState state)
            {
                lock (Calls)
                {
                    Calls.Add("state " + af + " " + state);
                    if (af == AddressFamily.InterNetwork)
                    {
                        _states4.Add(state);
                    }
                }
            }

            public void EffectiveUserChanged(string username) { }
            public void IpProtectionStateChanged(AddressFamily af, AnyConnectIpProtectionState state) { }
            public void IpProtectionConnectionFailed(AddressFamily af, bool failed) { }
            public void UpgradeDetailsChanged(string manifestUrl, string downloadPath, bool upgradeWhenReady, uint interval) { }

            public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile, out OrgInfoData toOrgMigration)
            {
                // No org migration is ever asked for.
                toOrgMigration = null;
            }

            public ErcError SwgConfigChanged(string orgId, string deviceId, string userGuid, string userUpn, string userSam, string commonConfig, string orgConfig,
                string deviceConfig, bool fromAnyConnectNetwork, bool ipv4Disabled, DnsBackoffReason ipv4Reason, bool ipv6Disabled, DnsBackoffReason ipv6Reason,
                ref SwgRunState rs, ref SwgRunStateTransition rst, ref SwgRunStateError rse, ref int messagingResult)
            {
                // Accepts every config and leaves the ref state untouched.
                return ErcError.Success;
            }
        }
    }
}
