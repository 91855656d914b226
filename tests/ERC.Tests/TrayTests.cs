/*
 * Checks the tray form ERCInterface in two ways: its icon name follows the ErcStatusData it is
 * given, and its polling of the service over WCF recovers once the service is back. Monitor plays
 * the service side on the status address, and it can stall its replies. Shows pumps the form's
 * message loop until the icon changes or the time runs out. The form starts with, and falls back
 * to, the no-connection icon.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using Core;
using GaltaZo;
using Xunit;

namespace ERC.Tests
{
    public class TrayTests
    {
        /// <summary>
        /// Each row pairs the two DNS states with the icon they select; a null status always shows
        /// the no-connection icon.
        /// </summary>
        [Theory]
        [InlineData(DnsRunState.FailOpen, DnsRunState.Encrypted, "icon_ERC_ProtectedEncrypted")]
        [InlineData(DnsRunState.Protected, DnsRunState.FailOpen, "icon_ERC_ProtectedUnencrypted")]
        [InlineData(DnsRunState.FailOpen, DnsRunState.BehindVA, "icon_ERC_UnProtectedUnEncrypted")]
        public void TrayIconFollowsTheStatus(DnsRunState dns4, DnsRunState dns6, string icon)
        {
            var parameters = new Parameters { log = new Logging("tray", TestDirs.Make(), true) };
            using (var form = new ERCInterface(parameters))
            {
                Assert.Equal("icon_ERC_NoConnection", form.TrayIconName);
                form.ApplyStatus(new ErcStatusData { dns4State = dns4, dns6State = dns6, deviceID = "d1", orgID = "o1" });
                Assert.Equal(icon, form.TrayIconName);
                Assert.NotNull(form.Icon);
                form.ApplyStatus(null);
                Assert.Equal("icon_ERC_NoConnection", form.TrayIconName);
            }
        }

        /// <summary>
        /// The service's side of the status calls, at the address of the tests' App.config: a
        /// countdown message as after a right stop key, and a reply later than the tray's timeout
        /// when told, as when the service stops during a call.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class Monitor : IErcStatusDataMonitor
        {
            /// <summary>
            /// Volatile because the test thread sets it while WCF calls read it on another thread.
            /// </summary>
            public volatile bool Stall;

            public ErcStatusData GetStatus(bool checkStopKey, string stopKey, Validate.validFor restrictToMask, bool usingUninstallKeyForStop)
            {
                if (Stall)
                {
                    // Stalling holds the WCF call thread, so the tray's call times out as it would
                    // if the service stopped mid-call.
                    Thread.Sleep(7000);
                }
                return new ErcStatusData { dns4State = DnsRunState.Protected, stopKeyMessage = "Key Validated - stopping service in 42 seconds" };
            }

            public ServiceHost Open()
            {
                // Hosting this instance requires InstanceContextMode.Single, and the test's Stall
                // flag reaches calls because of it.
                var host = new ServiceHost(this);
                host.AddServiceEndpoint(typeof(IErcStatusDataMonitor), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:8731/ERCService/StatusMonitor");
                host.Open();
                return host;
            }
        }

        /// <summary>
        /// Calls Application.DoEvents every 50 ms so the form can process its updates on this
        /// thread. Returns whether the icon reached the wanted name within millis.
        /// </summary>
        private static bool Shows(ERCInterface form, string icon, int millis)
        {
            var watch = Stopwatch.StartNew();
            while (form.TrayIconName != icon && watch.ElapsedMilliseconds < millis)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return form.TrayIconName == icon;
        }

        [Fact]
        public void TrayPollsShowTheKeyMessageAndOutliveTheService()
        {
            var monitor = new Monitor();
            ServiceHost host = monitor.Open();
            var parameters = new Parameters { log = new Logging("tray", TestDirs.Make(), true) };
            using (var form = new ERCInterface(parameters))
            {
                form.Show();
                // Monitor reports DNS4 as Protected, which gives the protected but unencrypted
                // icon, and the form shows its key message as a label.
                Assert.True(Shows(form, "icon_ERC_ProtectedUnencrypted", 10000));
                Assert.Contains(form.Controls.OfType<Label>(), label => label.Text == "Key Validated - stopping service in 42 seconds");

                monitor.Stall = true;
                // With replies stalled, the tray's timeouts make it show no connection.
                Assert.True(Shows(form, "icon_ERC_NoConnection", 15000));
                host.Abort();
                monitor.Stall = false;
                // While no host is open, the icon stays at no connection for the whole 5 s.
                Assert.False(Shows(form, "icon_ERC_ProtectedUnencrypted", 5000));

                // A new host on the same address is enough for the tray's next poll to recover.
                host = monitor.Open();
                Assert.True(Shows(form, "icon_ERC_ProtectedUnencrypted", 10000));
                host.Abort();
            }
        }
    }
}
