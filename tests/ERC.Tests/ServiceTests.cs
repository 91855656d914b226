using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Core;
using Xunit;

namespace ERC.Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The service's own endpoint, which the channel factory must match.
        /// </summary>
        private const string Address = "net.tcp://localhost:8731/ERCService/StatusMonitor";
        /// <summary>
        /// A fixed path, deleted first so that nothing from an earlier run, such as Config.json,
        /// carries over.
        /// </summary>
        private const string WorkingDirectory = "/tmp/erc-tests/service";
        /// <summary>
        /// The same address that resolver_candidates.flag names below.
        /// </summary>
        private readonly CloudStandIn _cloud = new CloudStandIn { DnsHost = "127.0.0.53" };
        private HostedService _service;

        private class HostedService : ERCService.ERCService
        {
            public void Begin()
            {
                OnStart(new string[0]);
            }

            public void End()
            {
                OnStop();
            }
        }

        public ServiceTests()
        {
            if (Directory.Exists(WorkingDirectory))
            {
                Directory.Delete(WorkingDirectory, true);
            }
            Directory.CreateDirectory(WorkingDirectory);
            CloudStandIn.WriteOrgInfo(WorkingDirectory);
            File.WriteAllText(Path.Combine(WorkingDirectory, "resolver_candidates.flag"), "127.0.0.53\n");
            File.WriteAllText(Path.Combine(WorkingDirectory, "force_transparent.flag"), "");
            File.WriteAllText(Path.Combine(_cloud.Policies, CloudStandIn.OrgId + ".json"),
                "{\"syncInterval\":60,\"bundleId\":\"1001\",\"stopKeySeed\":\"stop-seed\",\"uninstallKeySeed\":\"uninstall-seed\"}");
            _cloud.Start();
        }

        public void Dispose()
        {
            // _service is still null if the test failed before creating the service.
            _service?.End();
            _cloud.Dispose();
        }

        [Fact]
        public void ServiceRegistersSyncsAndChecksStopKeysOverWcf()
        {
            _service = new HostedService();
            ERCService.Program.Service = _service;
            _service.Begin();
            var factory = new ChannelFactory<IErcStatusDataMonitor>(new NetTcpBinding(SecurityMode.None), Address);
            IErcStatusDataMonitor monitor = factory.CreateChannel();

            ErcStatusData status = null;
            // Polls for up to 150 s, until the status has a device id and Flags holds the policy's
            // stop seed, meaning registration and the first sync are both done.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                status = monitor.GetStatus(false, null, Validate.validFor.none, false);
                return status.deviceID.Length > 0 && Flags.GetFlags(null).CannotStopServiceWithoutKey == "stop-seed";
            }, 150000), "no registration and policy; cloud log:\n" + _cloud.Log);
            Assert.Equal(CloudStandIn.OrgId, status.orgID);
            Assert.Matches("^[0-9A-F]{16}$", status.deviceID);

            // A wrong key fails validation and comes back with the INVALID KEY message.
            ErcStatusData refused = monitor.GetStatus(true, "0000000000000000", Validate.validFor.stop, false);
            Assert.False(refused.stopKeyValidated);
            Assert.StartsWith("INVALID KEY", refused.stopKeyMessage);

            // KeyFor derives a key from the seed, the organization id and the device id, so these
            // must be the values the service reported.
            string stopKey = ValidateTests.KeyFor("stop-seed", status.orgID, status.deviceID);
            Assert.True(monitor.GetStatus(true, stopKey, Validate.validFor.stop, false).stopKeyValidated);
            // After a valid stop key, even a plain status call reports the countdown.
            Assert.StartsWith("Key Validated - stopping service in", monitor.GetStatus(false, null, Validate.validFor.none, false).stopKeyMessage);

            string uninstallKey = ValidateTests.KeyFor("uninstall-seed", status.orgID, status.deviceID);
            // The uninstall key is accepted for a stop when usingUninstallKeyForStop is true, and
            // the service then writes its stopped line to ERCService.log.
            Assert.True(monitor.GetStatus(true, uninstallKey, Validate.validFor.uninstall, true).stopKeyValidated);
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(Path.Combine(WorkingDirectory, "ERCService.log")).Contains("ERC service stopped"), 30000));
        }
    }
}
