/*
 * Shows a local service's status in a tray icon and a small window. OnLoad builds a WCF channel
 * factory from the app setting, polls once and starts a two-second timer. Each poll and each Stop
 * click goes through QueryStatus, which uses a fresh channel per call and passes the reply to
 * ApplyStatus to set labels, pictures and the tray icon. A failed connection returns null and
 * replaces the shared factory, while a service fault reaches ShowError. User closing only hides
 * the window, and the window's place is kept in user settings between runs.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Net.Sockets;
using System.ServiceModel;
using System.Windows.Forms;
using Core;
using GaltaZo.Properties;

namespace GaltaZo
{
    /// <summary>
    /// The tray icon and status window. It asks the service for its status over WCF every two
    /// seconds and shows the state of each address family, the ids and IP protection; the window
    /// also takes a stop key.
    /// </summary>
    public class ERCInterface : Form
    {
        /// <summary>
        /// App-settings key read every time CreateFactory runs, so a replacement factory after a
        /// failure uses the same configured endpoint.
        /// </summary>
        private const string AddressKey = "StatusMonitorAddress";
        private const string DumpFolder = "PririRen";
        /// <summary>
        /// In milliseconds. This is a Windows Forms timer, so Tick and Poll run on the UI thread:
        /// controls can be set directly, but a slow WCF call blocks the window for as long as it
        /// waits.
        /// </summary>
        private const int PollInterval = 2000;

        private readonly ILogging _log;
        private readonly bool _dump;
        private readonly bool _doNotAllowExitFromUI;
        /// <summary>
        /// Not readonly because QueryStatus swaps in a new factory after a communication failure.
        /// It stays null until OnLoad, which is why Dispose uses ?. on it.
        /// </summary>
        private ChannelFactory<IErcStatusDataMonitor> _factory;
        private readonly NotifyIcon _notifyIcon;
        private readonly Timer _timer;
        private readonly Label _connection;
        private readonly Label _dns4;
        private readonly Label _dns6;
        private readonly Label _device;
        private readonly Label _org;
        private readonly Label _ipProtection;
        private readonly Label _keyMessage;
        private readonly PictureBox _dns4Picture;
        private readonly PictureBox _dns6Picture;
        private readonly PictureBox _lockPicture;
        private readonly PictureBox _ipPicture;
        private readonly TextBox _key;

        /// <summary>
        /// Name of the icon_ERC_* resource the tray icon shows now.
        /// </summary>
        public string TrayIconName { get; private set; }

        /// <summary>
        /// Controls are placed at fixed pixel positions inside a 380×250 client area. No WCF call
        /// happens here; the factory and the first poll wait for OnLoad.
        /// </summary>
        public ERCInterface(Parameters parameters)
        {
            _log = parameters.log;
            _dump = parameters.dump;
            _doNotAllowExitFromUI = parameters.doNotAllowExitFromUI;

            Text = "ERC Interface";
            ClientSize = new Size(380, 250);
            _connection = AddLabel(10, 10, 360);
            _dns4Picture = AddPicture(10, 35);
            _dns4 = AddLabel(50, 43, 320);
            _dns6Picture = AddPicture(10, 70);
            _dns6 = AddLabel(50, 78, 320);
            _lockPicture = AddPicture(10, 105);
            _ipPicture = AddPicture(50, 105);
            _ipProtection = AddLabel(90, 113, 280);
            _device = AddLabel(10, 145, 360);
            _org = AddLabel(10, 165, 360);
            _key = new TextBox { Location = new Point(10, 190), Width = 200 };
            Controls.Add(_key);
            var keyButton = new Button { Text = "Stop", Location = new Point(220, 188), Width = 70 };
            keyButton.Click += KeyButton_Click;
            Controls.Add(keyButton);
            _keyMessage = AddLabel(10, 220, 280);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Show", null, (s, e) => ShowWindow());
            // With the flag set, there is neither an Exit button nor an Exit menu item, and
            // OnFormClosing cancels user closes, so the UI alone cannot end the program.
            if (!_doNotAllowExitFromUI)
            {
                var exitButton = new Button { Text = "Exit", Location = new Point(300, 188), Width = 70 };
                exitButton.Click += (s, e) => Application.Exit();
                Controls.Add(exitButton);
                menu.Items.Add("Exit", null, (s, e) => Application.Exit());
            }
            _notifyIcon = new NotifyIcon { ContextMenuStrip = menu, Text = Text, Visible = true };
            _notifyIcon.DoubleClick += (s, e) => ShowWindow();

            _timer = new Timer { Interval = PollInterval };
            _timer.Tick += (s, e) => Poll();

            // Runs before the form is shown, so a StartPosition of Manual still takes effect.
            RestoreWindowPlace();
            // Gives the tray icon an image before the first reply and sets TrayIconName to
            // NoConnection. As a result, a service already down at start is not logged by
            // QueryStatus; only a loss after a good reply is.
            ApplyStatus(null);
        }

        /// <summary>
        /// Shows a status reply; null means the service could not be reached.
        /// </summary>
        public void ApplyStatus(ErcStatusData status)
        {
            // Null clears every label except the connection text, greys both DNS pictures and
            // removes the IP picture, so no stale values stay on screen.
            if (status == null)
            {
                SetTrayIcon("icon_ERC_NoConnection");
                _connection.Text = "No connection to the ERC service";
                _dns4.Text = _dns6.Text = _ipProtection.Text = _device.Text = _org.Text = string.Empty;
                _dns4Picture.Image = _dns6Picture.Image = Resources.grey_32x32b;
                _lockPicture.Image = Resources.glyphicons_204_unlock;
                _ipPicture.Image = null;
                return;
            }

            // Either address family is enough. For example, dns4 Encrypted with dns6 FailOpen
            // still gives the ProtectedEncrypted icon, and Encrypted is checked before Protected.
            bool encrypted = status.dns4State == DnsRunState.Encrypted || status.dns6State == DnsRunState.Encrypted;
            bool protectedState = status.dns4State == DnsRunState.Protected || status.dns6State == DnsRunState.Protected;
            SetTrayIcon(encrypted ? "icon_ERC_ProtectedEncrypted"
                : protectedState ? "icon_ERC_ProtectedUnencrypted" : "icon_ERC_UnProtectedUnEncrypted");

            _connection.Text = "Connected to the ERC service " + status.version;
            _dns4.Text = "IPv4 DNS: " + status.dns4State;
            _dns6.Text = "IPv6 DNS: " + status.dns6State;
            _dns4Picture.Image = StateBitmap(status.dns4State);
            _dns6Picture.Image = StateBitmap(status.dns6State);
            _lockPicture.Image = encrypted ? Resources.glyphicons_203_lock : Resources.glyphicons_204_unlock;
            _ipProtection.Text = "IP protection: " + status.ipProtectionStatus;
            _ipPicture.Image = IpBitmap(status.ipProtectionStatus);
            _device.Text = "Device ID: " + status.deviceID;
            _org.Text = "Organization ID: " + status.orgID;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs once per window load, before the first poll.
            if (_dump)
            {
                _log.Log(LogType.Info, "Writing a minidump (--dump)");
                CrashHandler.CreateMiniDump(DumpFolder);
            }
            // The immediate Poll shows real state at once instead of after the first two-second
            // tick; the timer starts only after that.
            _factory = CreateFactory();
            Poll();
            _timer.Start();
        }

        /// <summary>
        /// Closing the window only hides it; the program ends through Exit, which --noDeactivate
        /// removes.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Saved on every close attempt, including ones that only hide the window.
            SaveWindowPlace();
            // Only a user close is cancelled; Application.Exit and other close reasons pass
            // through and really close the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _notifyIcon.Dispose();
                // Abort ends the factory at once without waiting on open channels; ?. covers a
                // form disposed before OnLoad ran.
                _factory?.Abort();
            }
            base.Dispose(disposing);
        }

        private static ChannelFactory<IErcStatusDataMonitor> CreateFactory()
        {
            // No transport security. Opening and sending are each limited to 5 seconds, which
            // bounds how long one tick can hold the UI thread.
            var binding = new NetTcpBinding(SecurityMode.None);
            binding.OpenTimeout = binding.SendTimeout = TimeSpan.FromSeconds(5);
            return new ChannelFactory<IErcStatusDataMonitor>(binding, new EndpointAddress(ConfigurationManager.AppSettings[AddressKey]));
        }

        /// <summary>
        /// One WCF call on a new channel. Returns null when the service can't be reached, and the
        /// next call goes through a new factory, as the failed call can leave this one disposed. A
        /// fault sent by the service is thrown on.
        /// </summary>
        private ErcStatusData QueryStatus(bool checkStopKey, string stopKey)
        {
            IErcStatusDataMonitor channel = null;
            try
            {
                channel = _factory.CreateChannel();
                // The last two arguments are the same for every call made from this window; only
                // the key check and the key vary.
                ErcStatusData status = channel.GetStatus(checkStopKey, stopKey, Core.Validate.validFor.stop, false);
                ((IClientChannel)channel).Close();
                return status;
            }
            catch (FaultException)
            {
                ((IClientChannel)channel).Abort();
                // The channel is aborted, but the factory is kept, because a fault is a reply from
                // a reachable service.
                throw;
            }
            catch (Exception e) when (e is CommunicationException || e is TimeoutException || e is SocketException)
            {
                (channel as IClientChannel)?.Abort();
                // CreateChannel may have thrown, leaving the channel null, hence the as/?. on the
                // abort just before. The factory is rebuilt so the next tick starts clean.
                _factory.Abort();
                _factory = CreateFactory();
                // Logs once per outage. The first failure after a good reply or an error state
                // logs; ApplyStatus(null) then sets NoConnection, so later failures in the same
                // outage stay quiet.
                if (TrayIconName != "icon_ERC_NoConnection")
                {
                    _log.Log(LogType.Info, "No connection to the service: {0}", e.Message);
                }
                return null;
            }
        }

        private void Poll()
        {
            try
            {
                ErcStatusData status = QueryStatus(false, null);
                // On no connection, the last stop-key message stays on screen.
                if (status != null)
                {
                    _keyMessage.Text = status.stopKeyMessage;
                }
                ApplyStatus(status);
            }
            catch (FaultException e)
            {
                ShowError(e);
            }
        }

        private void ShowError(FaultException e)
        {
            _log.Log(LogType.Error, "The service answered with an error: {0}", e.Message);
            // Order matters: ApplyStatus(null) clears everything first, then the Error icon and
            // text replace the NoConnection ones it set. Reversing the steps would leave
            // NoConnection showing.
            ApplyStatus(null);
            SetTrayIcon("icon_ERC_Error");
            _connection.Text = "The ERC service answered with an error";
        }

        private void KeyButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The same call as a poll, but with the key check on and the typed key.
                ErcStatusData status = QueryStatus(true, _key.Text);
                _keyMessage.Text = status == null ? "No connection to the ERC service" : status.stopKeyMessage;
                ApplyStatus(status);
            }
            catch (FaultException fault)
            {
                ShowError(fault);
                _keyMessage.Text = fault.Message;
            }
            // Reached after both a reply and a fault, so the typed key does not stay in the box.
            _key.Clear();
        }

        private void SetTrayIcon(string name)
        {
            // Skipping an unchanged name avoids reloading the icon resource on every two-second
            // tick.
            if (name == TrayIconName)
            {
                return;
            }
            TrayIconName = name;
            Icon icon = (Icon)Resources.ResourceManager.GetObject(name, Resources.Culture);
            _notifyIcon.Icon = icon;
            Icon = icon;
            // The tooltip drops the resource prefix; for example, icon_ERC_ProtectedEncrypted
            // becomes "ERC: ProtectedEncrypted".
            _notifyIcon.Text = "ERC: " + name.Substring("icon_ERC_".Length);
        }

        /// <summary>
        /// Any state other than the three named ones, including values added later, shows yellow.
        /// </summary>
        private static Bitmap StateBitmap(DnsRunState state)
        {
            switch (state)
            {
                case DnsRunState.Encrypted:
                    return Resources.green_32x32b;
                case DnsRunState.Protected:
                    return Resources.blue_32x32b;
                case DnsRunState.FailOpen:
                    return Resources.red_32x32b;
                default:
                    return Resources.yellow_32x32b;
            }
        }

        /// <summary>
        /// Disabled shows no picture, Warning and WaitingForBFEToStart show yellow, and every other
        /// value shows green.
        /// </summary>
        private static Bitmap IpBitmap(ErcStatusData.IPProtectionStatus status)
        {
            switch (status)
            {
                case ErcStatusData.IPProtectionStatus.Disabled:
                    return null;
                case ErcStatusData.IPProtectionStatus.Error:
                    return Resources.lightRed;
                case ErcStatusData.IPProtectionStatus.Warning:
                case ErcStatusData.IPProtectionStatus.WaitingForBFEToStart:
                    return Resources.lightYellow;
                default:
                    return Resources.lightGreen;
            }
        }

        /// <summary>
        /// Show alone would leave a minimized window minimized; resetting to Normal and activating
        /// brings it to the front.
        /// </summary>
        private void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void RestoreWindowPlace()
        {
            Point location = Settings.Default.WindowLocation;
            Size size = Settings.Default.WindowSize;
            // A saved location is used only if both coordinates are zero or more. A window saved
            // partly left of or above the primary screen therefore opens at the default place;
            // size is used only if both sides are positive.
            if (location.X >= 0 && location.Y >= 0)
            {
                StartPosition = FormStartPosition.Manual;
                Location = location;
            }
            if (size.Width > 0 && size.Height > 0)
            {
                Size = size;
            }
        }

        private void SaveWindowPlace()
        {
            // Only normal-state bounds are stored, so a minimized or maximized close keeps the
            // last normal place.
            if (WindowState == FormWindowState.Normal)
            {
                Settings.Default.WindowLocation = Location;
                Settings.Default.WindowSize = Size;
                Settings.Default.Save();
            }
        }

        private Label AddLabel(int x, int y, int width)
        {
            var label = new Label { Location = new Point(x, y), Size = new Size(width, 18) };
            Controls.Add(label);
            return label;
        }

        private PictureBox AddPicture(int x, int y)
        {
            // Zoom fits each bitmap into 32×32 without changing its aspect ratio.
            var picture = new PictureBox { Location = new Point(x, y), Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom };
            Controls.Add(picture);
            return picture;
        }
    }
}
