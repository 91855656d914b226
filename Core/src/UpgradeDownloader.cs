/*
 * Downloads client installer upgrades and stores them in an Upgrades folder under the working
 * directory; it never runs them. Policy from AssetSync, delivered through ApplyPolicyAndProfile,
 * supplies the manifest URL, download path and interval. Start arms a one-shot initiator timer
 * with a per-device delay; once policy exists, that timer creates a repeating download timer whose
 * ticks call HandleDownloadState. HandleDownloadState fetches and saves the manifest, compares
 * versions, and while holding _upgradeLock clears stale installers and downloads, checks and moves
 * the new one. OSVersionHelper reports the Windows version, asking cmd's ver command when the
 * runtime reports 6.2.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using static Core.ManifestHandler;
using Timer = System.Timers.Timer;

#endregion

namespace Core
{
    /// <summary>
    ///     This class performs the task of downloading and storing upgrades to the client.
    ///     It doesn't perform the upgrades as it doesn't have upgrade capabilities outside
    ///     of the installer
    /// </summary>
    public class UpgradeDownloader : IUpgradeStatsProvider
    {
        /// <summary>
        /// Signature of ManifestReceivedEvent, raised with each manifest that deserializes
        /// successfully.
        /// </summary>
        public delegate void UpgradeManifestReceived(Manifest manifest);

        /// <summary>
        /// Installer names are this prefix, the version and ".msi"; the constructor uses it to find
        /// the installer for the running version.
        /// </summary>
        public const string InstallerBaseName = "RoamingClient_WIN_";

        /// <summary>
        /// Smallest start delay in milliseconds that DetermineDownloadStartJitter returns for a
        /// non-empty device id; with SkipDownloadJitter set it returns a thirtieth of it, 10000.
        /// </summary>
        private const int JitterBase = 300000;

        /// <summary>
        /// Largest spread in milliseconds added on top of JitterBase, so hashed delays fall between
        /// 300000 and 1200000.
        /// </summary>
        private const int JitterMax = 900000;

        //Private Vars
        private readonly AssetSync _assetSync;
        /// <summary>
        /// Full path of manifest.json in the working directory; it is written after each good
        /// download and read back when manifest handling throws.
        /// </summary>
        private readonly string _manifestPath;
        /// <summary>
        /// Transport used to GET the manifest text; installer files go through the static
        /// Transport.RetrieveFile.
        /// </summary>
        private readonly ITransport _transport;
        private readonly string _upgradeDir;
        /// <summary>
        /// Held while installers are deleted or downloaded, and by callers between LockUpgrades and
        /// UnlockUpgrades, so both never touch the folder at once.
        /// </summary>
        private readonly object _upgradeLock = new object();
        private readonly string _workingDirectory;
        /// <summary>
        /// Set while ProcessDownloadTimerElapsed runs HandleDownloadState, so a tick that lands
        /// during a slow download is skipped.
        /// </summary>
        private bool _downloadBlocked;

        /// <summary>
        /// One-shot timer that waits out the start delay and then creates _downloadTimer; it is
        /// started again each time it fires before any policy is present.
        /// </summary>
        private Timer _downloadInitiatorTimer;
        /// <summary>
        /// Interval the download timer gets when it is created; starts at
        /// defaultDownloadTimerInterval and is replaced by ChangeInterval.
        /// </summary>
        private TimeSpan _downloadInterval;
        /// <summary>
        /// Repeating timer that drives HandleDownloadState; it stays null until policy exists when
        /// the initiator fires.
        /// </summary>
        private Timer _downloadTimer;

        private readonly object _manifestLock = new object();
        private Manifest _manifest;
        /// <summary>
        /// Interval, in milliseconds, copied into the download timer on every tick, so a new value
        /// from ChangeInterval takes effect from the next tick.
        /// </summary>
        private double _nextInterval;

        /// <summary>
        /// Latest policy from AssetSync; until set, no manifest is fetched and UpgradeWhenReady is
        /// false.
        /// </summary>
        public SyncResponseData _lastSyncData;

        public ILogging _logger;

        /// <summary>
        /// No installer is downloaded before this moment; it starts at MaxValue and only moves
        /// earlier, either to now in Start when policy exists or to now plus the interval in
        /// ApplyPolicyAndProfile.
        /// </summary>
        private DateTime _upgradeBlockedUntil = DateTime.MaxValue;

        /// <summary>
        /// Fallback interval of 10 seconds, used wherever a computed interval is below 1 ms.
        /// </summary>
        public static TimeSpan defaultDownloadTimerInterval = new TimeSpan(0, 0, 10);

        /// <summary>
        ///     Class constructor - operational fields are set from the values in the ConfigData record delivered by Sync
        /// </summary>
        public UpgradeDownloader(ILogging log, AssetSync assetSync, ITransport transport, string workingDirectory)
        {
            // The interval starts at the 10-second default; policy later replaces it through
            // ChangeInterval.
            _assetSync = assetSync;
            _downloadInterval = defaultDownloadTimerInterval;
            _logger = log;
            _workingDirectory = workingDirectory;
            _transport = transport;
            _manifestPath = Path.Combine(_workingDirectory, "manifest.json");
            _upgradeDir = Path.Combine(_workingDirectory, "Upgrades");

            if (!Directory.Exists(_upgradeDir))
            {
                Directory.CreateDirectory(_upgradeDir);
            }

            // An installer named for the running version has already been applied, so it is
            // deleted on startup; for version 1.2.3 the file is RoamingClient_WIN_1.2.3.msi.
            string installer = InstallerBaseName + VersionInfo.FullVersion + ".msi";
            string expectedInstallPath = Path.Combine(_upgradeDir, installer);
            if (File.Exists(expectedInstallPath))
            {
                _logger.LogInfo("Removing existing upgrade file: {0}", expectedInstallPath);
                File.Delete(expectedInstallPath);
            }
        }

        /// <summary>
        /// Handler for AssetSync policy events. It saves the policy, converts its DownloadInterval
        /// from minutes (60 becomes 3600000 ms) unless the override flag sets another value, and
        /// moves _upgradeBlockedUntil earlier when now plus that interval comes sooner.
        /// toOrgMigration is always null and the profile is not read.
        /// </summary>
        private void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile,
            bool newlyProvisionnedProfile, out OrgInfoData toOrgMigration)
        {
            // The out parameter is set before the null check, so every return leaves it null.
            toOrgMigration = null;
            if (policy == null)
            {
                return;
            }

            _lastSyncData = policy;

            double newInterval = _lastSyncData.DownloadInterval*60d*1000d;
            //Convert from mins to milliseconds
            double oldInterval = _downloadInterval.TotalMilliseconds;

            //if the flag to override the download interval has been set...
            if (Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride > 0)
            {
                newInterval = Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride*60*1000;
                _logger.LogDebug("UpgradeDownloadIntervalInMinutesOverride overriding to {0} in ApplyPolicyAndProfile",
                    newInterval);
            }

            //Ensure that if the user is required to upgrade they can never be *more* stuck than they already were...
            DateTime newBlockedUntil = DateTime.Now.AddMilliseconds(newInterval);
            // Worked case: blocked until MaxValue, new interval 3600000, so the block becomes now
            // plus one hour; a later policy with a longer interval leaves it unchanged.
            TimeSpan ts = _upgradeBlockedUntil.Subtract(newBlockedUntil);
            if (ts.TotalMilliseconds > 0)
            {
                _upgradeBlockedUntil = newBlockedUntil;
            }

            // The comparison is against the interval held before this policy, so the same value
            // twice does not call ChangeInterval again.
            if (newInterval != oldInterval)
            {
                _logger.LogDebug("Changing DownloadInterval to: {0} ms", newInterval);
                ChangeInterval(newInterval);
            }

            lock (_manifestLock)
            {
                // Before the first manifest, a separate thread fetches at once so the timers need
                // not be waited for; once _manifest is set, later policies only change timing.
                if (_manifest == null)
                {
                    new Thread(() => HandleDownloadState()).Start();
                }
            }
        }

        /// <summary>
        /// Raised on the thread that ran HandleDownloadState, after the manifest is saved to disk
        /// and stored in _manifest.
        /// </summary>
        public event UpgradeManifestReceived ManifestReceivedEvent;

        public string UpgradeDirectory
        {
            get { return _upgradeDir; }
        }

        /// <summary>
        /// Takes _upgradeLock through Monitor, so HandleDownloadState blocks at its installer
        /// section until UnlockUpgrades is called on the same thread.
        /// </summary>
        public void LockUpgrades()
        {
            Monitor.Enter(_upgradeLock);
        }

        /// <summary>
        /// Must pair with an earlier LockUpgrades on the same thread; Monitor.Exit throws when that
        /// thread does not hold the lock.
        /// </summary>
        public void UnlockUpgrades()
        {
            Monitor.Exit(_upgradeLock);
        }

        /// <summary>
        ///     Starts downloader object
        /// </summary>
        public void Start(OrgInfoData orgInfo, ConfigData config)
        {
            // With either argument null nothing is subscribed or started.
            if (orgInfo == null || config == null)
            {
                return;
            }
            if (_assetSync != null)
            {
                // Subscribing here means policy only reaches this object between Start and Stop.
                _assetSync.NewPolicyOrProfileEvent += ApplyPolicyAndProfile;
            }

            if (_lastSyncData != null)
            {
                // If policy arrived before Start, downloads stop being blocked from now on.
                _upgradeBlockedUntil = DateTime.Now;
            }

            if (_downloadInitiatorTimer == null)
            {
                // The delay is spread by device id so that devices do not all start downloading at
                // the same moment.
                double timeInterval = DetermineDownloadStartJitter(config.DeviceId);

                //if the flag to override the download interval has been set...
                if (Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride > 0)
                {
                    timeInterval = Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride*60*1000;
                    _logger.LogDebug("UpgradeDownloadIntervalInMinutesOverride overriding to {0} in UpgradeDownloader::start",
                        timeInterval);
                }

                // An empty device id makes the jitter 1, so this fallback only catches a zero or
                // negative override.
                if (timeInterval < 1)
                {
                    var oldInterval = timeInterval;
                    timeInterval = defaultDownloadTimerInterval.TotalMilliseconds;
                    _logger.LogWarn("timeInterval overriding to {0} in UpgradeDownloader::Start because it was less than 1 '{1}'", timeInterval, oldInterval);
                }

                _downloadInitiatorTimer = new ManagedTimer
                {
                    AutoReset = false,
                    Interval = timeInterval
                };

                _downloadInitiatorTimer.Elapsed += (sender, arguments) => { m_InitiateDownloadTimer(sender, arguments); };

                //create our initial timer to periodically attempt to trigger the actual download timer
                _downloadInitiatorTimer.Start();
            }
            else
            {
                // A second Start only re-enables a download timer that Stop disabled; the
                // initiator is never recreated.
                if (_downloadTimer != null && !_downloadTimer.Enabled)
                {
                    _downloadTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        ///     Stops downloader object
        /// </summary>
        public void Stop()
        {
            // Unsubscribing stops policy updates; the initiator timer is left alone, so it can
            // still create and start a download timer later.
            if (_assetSync != null)
            {
                _assetSync.NewPolicyOrProfileEvent -= ApplyPolicyAndProfile;
            }

            if (_downloadTimer != null)
            {
                _downloadTimer.Stop();
            }
        }

        /// <summary>
        /// Returns the start delay in milliseconds. An empty id gives 1 and the SkipDownloadJitter
        /// flag gives 10000; otherwise the last and first bytes of a hash of the UTF-8 id form a
        /// 16-bit value scaled into 0..900000 and added to 300000. For example, a value of 32767
        /// gives about 449993, so the delay is about 749993 ms.
        /// </summary>
        private static int DetermineDownloadStartJitter(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return 1;
                //this allows us to be able to call this method from anywhere that does not explicitly *need* the value to trigger the download timer, useful for testing
            }
            if (Flags.GetFlags(null).SkipDownloadJitter)
            {
                return JitterBase/30;
            }
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(deviceId));
            var myMd5 = new MyMD5();
            byte[] hash = myMd5.ComputeHash(stream);
            double seedShort = 0;
            if (hash.Length > 4)
            {
                // The first byte is the high byte, so bytes 0x12 and 0x34 give 0x1234, which is
                // 4660.
                seedShort = (ushort) (hash[hash.Length - 1] | (hash[0] << 8));
                // Dividing by 65535 gives a fraction from 0 to 1, so the result never exceeds
                // JitterMax.
                seedShort = (seedShort/ushort.MaxValue)*JitterMax;
            }
            return (int) seedShort + JitterBase;
        }

        /// <summary>
        ///     Method that forces a recalculation of the download interval and forces a restart of the download timer.
        ///     Sync will mostly use this method to overwrite values given by the installer based on server definitions.
        /// </summary>
        public void ChangeInterval(double intervalMilliseconds)
        {
            // Called from ApplyPolicyAndProfile when the policy interval changes. It stores the
            // value for the timer that has not been created yet and for the next tick of the
            // existing one.
            _logger.LogInfo("We have received a new download interval from sync {0}", intervalMilliseconds);

            //if the flag to override the download interval has been set...
            if (Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride > 0)
            {
                intervalMilliseconds = Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride*60*1000;
                _logger.LogDebug("UpgradeDownloadIntervalInMinutesOverride overriding to {0} in ChangeInterval",
                    intervalMilliseconds);
            }

            // A timer interval must be positive, as in m_InitiateDownloadTimer.
            if (intervalMilliseconds < 1)
            {
                // A value below 1 ms, such as a policy interval of 0, becomes the 10-second
                // default.
                intervalMilliseconds = defaultDownloadTimerInterval.TotalMilliseconds;
            }

            _downloadInterval = new TimeSpan((long) (TimeSpan.TicksPerMillisecond*intervalMilliseconds));

            if (_downloadTimer == null)
            {
                //if the timer hasn't been created yet... just record this value and the timer would be created with the right setting when it was created
                _downloadInterval = new TimeSpan((long) (TimeSpan.TicksPerMillisecond*intervalMilliseconds));
            }
            else
                //if it was created, then lets check the setting and update it and reset the timer if necessary
            {
                // Only a large cut is applied at once: with the timer at 60000, a new 20000 is
                // applied now, while a new 40000 waits for the next tick, which copies
                // _nextInterval in.
                if (intervalMilliseconds*2 < _downloadTimer.Interval)
                {
                    _logger.LogInfo(
                        "Download timer has been reduced to less than half the old value {0} - resetting timer to new value {1}",
                        _downloadTimer.Interval, intervalMilliseconds);
                    _downloadTimer.Interval = intervalMilliseconds;
                }
            }

            _nextInterval = intervalMilliseconds;
        }

        ///<summary>
        ///     Method that detects if any upgrades are ready to be installed
        ///</summary>
        public bool IsUpgradeReady()
        {
            // Any .msi left in the folder counts as ready; the file name and version are not
            // checked.
            return Directory.Exists(_upgradeDir) && Directory.GetFiles(_upgradeDir, "*.msi").Length > 0;
        }

        //Private Methods
        private void m_InitiateDownloadTimer(object sender, ElapsedEventArgs e)
        {
            // Runs when the one-shot initiator fires, on a timer thread.
            _logger.LogDebug("m_InitiateDownloadTimer Entered");

            // The download timer already exists, so this firing has nothing to do and the
            // initiator stays stopped.
            if (_downloadTimer != null)
            {
                return;
            }

            if (_lastSyncData == null)
            {
                //policy hasn't been downloaded yet, retry at next iteration and try again...
                _downloadInitiatorTimer.Start();
                return;
            }
            _logger.LogDebug("m_InitiateDownloadTimer _nextInterval");

            // The download interval stored by ChangeInterval, or the 10-second default, is the
            // starting period.
            _nextInterval = _downloadInterval.TotalMilliseconds;

            //if the flag to override the download interval has been set...
            if (Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride > 0)
            {
                _nextInterval = Flags.GetFlags(_logger).UpgradeDownloadIntervalInMinutesOverride*60*1000;
                _logger.LogDebug("UpgradeDownloadIntervalInMinutesOverride overriding to {0} in m_InitiateDownloadTimer",
                    _nextInterval);
            }

            if (_nextInterval < 1)
            {
                var oldInterval = _nextInterval;
                _nextInterval = defaultDownloadTimerInterval.TotalMilliseconds;
                _logger.LogWarn("_nextInterval overriding to {0} in Beacon::m_InitiateDownloadTimer because it was less than 1 '{1}'", _nextInterval, oldInterval);
            }

            //_nextInterval has been validated by here to not be 0...	
            _downloadTimer = new ManagedTimer
            {
                AutoReset = true,
                Interval = _nextInterval
            };

            _downloadTimer.Elapsed += (sender2, arguments) => { DownloadTimerElapsed(sender2, arguments); };

            //This section handles an edge case that was occurring when device upgraded and the rsa process was terminated before the next sleep on switching off the downloadinitiator
            try
            {
                // The first check runs straight away, so nothing waits a whole interval after the
                // start delay.
                ProcessDownloadTimerElapsed(); //Make sure that we don't wait to act since this is the first call
            }
            finally
            {
                // In finally, so the repeating timer starts even when the first check throws.
                _downloadTimer.Start();
            }
        }

        /// <summary>
        /// Copies _nextInterval into the timer before working, which is how interval changes of
        /// less than half reach a running timer.
        /// </summary>
        private void DownloadTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _logger.LogDebug("DownloadTimerElapsed Entered");
            _downloadTimer.Interval = _nextInterval;
            ProcessDownloadTimerElapsed();
        }

        /// <summary>
        /// The flag is cleared only if HandleDownloadState returns normally; an exception leaves it
        /// set, and every later tick then takes the skip branch.
        /// </summary>
        private void ProcessDownloadTimerElapsed()
        {
            _logger.LogDebug("ProcessDownloadTimerElapsed Entered");
            if (!_downloadBlocked)
            {
                _downloadBlocked = true;
                HandleDownloadState();
                _downloadBlocked = false;
            }
            else
            {
                _logger.LogInfo("Download timer still blocked, skipping this execution...");
            }
            _logger.LogDebug("ProcessDownloadTimerElapsed Exiting");
        }

        /// <summary>
        /// Fetches the manifest from the policy URL, applying any track override, and saves and
        /// publishes it. When the block time has passed, it decides from the version comparison
        /// whether an installer is wanted, deletes stale ones under _upgradeLock, and calls
        /// DeployNewFilesFromManifest. It may run both on a new thread from ApplyPolicyAndProfile
        /// and on timer ticks.
        /// </summary>
        private void HandleDownloadState()
        {
            _logger.LogDebug("HandleDownloadState Entered");
            if (_lastSyncData == null)
            {
                return;
            }

            // A local copy, so a policy that arrives during the run does not mix URLs from two
            // policies.
            SyncResponseData syncResponseData = _lastSyncData;

            string manifestUrl = syncResponseData.ManifestUrl;
            string downloadPath = syncResponseData.DownloadPath;
            // Altering URLs for the Upgrade Track flag
            string track = Flags.GetFlags(_logger).UpgradeTrackOverride;
            if (!string.IsNullOrEmpty(track))
            {
                _logger.LogInfo("downloading using upgrade track override from track '{0}'", track);
                // Group 1 runs up to /upgrade/win/ or /upgrade/win_anyconnect/, group 2 is the
                // next path segment and group 3 is the rest. With track beta,
                // x/upgrade/win/stable/manifest.json becomes x/upgrade/win/beta/manifest.json; a
                // URL that does not match is used unchanged.
                var track_regex = new Regex(@"(.+/upgrade/win/|.+/upgrade/win_anyconnect/)(.+?)(/.*)");
                if (!string.IsNullOrEmpty(manifestUrl))
                {
                    Match t = track_regex.Match(manifestUrl);
                    if (t != null && t.Success && t.Groups.Count == 4)
                    {
                        manifestUrl =
                            Uri.EscapeUriString(t.Groups[1].Value + track + t.Groups[3].Value);
                    }
                }

                if (!string.IsNullOrEmpty(downloadPath))
                {
                    Match t = track_regex.Match(downloadPath);
                    if (t != null && t.Success && t.Groups.Count == 4)
                    {
                        downloadPath =
                            Uri.EscapeUriString(t.Groups[1].Value + track + t.Groups[3].Value);
                    }
                }
            }

            if (string.IsNullOrEmpty(downloadPath))
            {
                _logger.LogWarn("download path is NULL or empty");
                return;
            }

            // A trailing slash is added because the installer URL is built by appending the file
            // name.
            if (!downloadPath.EndsWith("/"))
            {
                downloadPath = downloadPath + "/";
            }

            string manifestRaw;
            if (!_transport.SendWebGET(manifestUrl, false, out manifestRaw))
            {
                _logger.LogError("Error downloading manifest from: {0}", manifestUrl);
                return;
            }

            Manifest manifest = null;
            try
            {
                manifest =
                    JSONHandler.Deserialize<Manifest>(manifestRaw);
                // The raw text is saved only after it deserializes, so a bad download leaves the
                // file that was there before.
                File.WriteAllText(_manifestPath, manifestRaw);
                _logger.LogInfo("Manifest downloaded successfully, saved to {0}", _manifestPath);

                lock (_manifestLock)
                {
                    _manifest = manifest;
                }

                if (ManifestReceivedEvent != null)
                {
                    ManifestReceivedEvent.Invoke(manifest);
                }
            }

            catch (Exception e)
            {
                // A failed save or an exception from an event handler also lands here and ends the
                // run.
                _logger.LogError("Error deserializing upgrade manifest : {0}", e.Message);
                _logger.LogInfo("Manifest contents is '{0}'", manifestRaw);
                return;
            }

            DateTime now = DateTime.Now;
            TimeSpan ts = _upgradeBlockedUntil.Subtract(now);
            // The manifest is always fetched, and only the installer download waits for the block
            // time to pass.
            if (ts.TotalMilliseconds > 0)
            {
                _logger.LogTrace("download of upgrade archive is currently blocked");
                return;
            }

            _logger.LogTrace("checking for updates...");
            try
            {
                var handler = new ManifestHandler(manifest);
                bool downloadInstallerAlreadyExists = false;
                bool isNewVersionAvailable = false;
                // A manifest URL on a track whose last folder ends in _lock or -lock will not give
                // a downgrade.
                string lowerManifestUrl = manifestUrl.ToLower();
                switch (handler.CompareCurrentVersionToManifest(VersionInfo.FullVersion))
                {
                    case IsNewer.OlderThanManifest:
                        _logger.LogInfo("We will performing upgrade based on version numbers");
                        isNewVersionAvailable = true;
                        break;
                    case IsNewer.NewerThanManifest:
                        if (lowerManifestUrl.EndsWith("_lock/manifest.json") ||
                            lowerManifestUrl.EndsWith("-lock/manifest.json"))
                        {
                            _logger.LogInfo(
                                "We will NOT perform a downgrade based on version numbers and locked track");
                            isNewVersionAvailable = false;
                        }
                        else
                        {
                            _logger.LogInfo("We will perform a downgrade based on version numbers");
                            isNewVersionAvailable = true;
                        }
                        break;
                    case IsNewer.SameVersion:
                        _logger.LogInfo("We will NOT perform an update as version numbers match");
                        isNewVersionAvailable = false;
                        break;
                    case IsNewer.NotEqual:
                        _logger.LogInfo("We will perform an update as version numbers are not equal");
                        isNewVersionAvailable = true;
                        break;
                }

                lock (_upgradeLock)
                {
                    string nextVersion, fileToDownload, checksum;
                    // Old .msi files are swept only when the manifest lists an update for the
                    // running version.
                    if (handler.GetUpdateForVersion(VersionInfo.FullVersion, out nextVersion, out fileToDownload,
                        out checksum))
                        //cleanup any old files off and remove them
                    {
                        foreach (string path in Directory.GetFiles(_upgradeDir, "*.msi"))
                        {
                            downloadInstallerAlreadyExists = Path.GetFileName(path)
                                .Equals(fileToDownload, StringComparison.InvariantCultureIgnoreCase);
                            // A file is deleted when no new version is wanted, or when its name
                            // differs from the file the manifest names, case ignored.
                            if (!isNewVersionAvailable || !downloadInstallerAlreadyExists)
                            {
                                try
                                {
                                    _logger.LogInfo("Removing old installer {0}", path);
                                    File.Delete(path);
                                    downloadInstallerAlreadyExists = false;
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogInfo("failed to delete old installer package {0}: {1}", path, ex);
                                    // don't worry: this point in time is *before* the new installer is saved into the directory
                                }
                            }
                        }
                    }

                    if (isNewVersionAvailable && !downloadInstallerAlreadyExists)
                    {
                        // The SkipUpgrades flag still lets the manifest be fetched and old
                        // installers be removed, but nothing new is downloaded.
                        if (Flags.GetFlags(_logger).SkipUpgradesIsSet)
                        {
                            _logger.LogInfo("Skipping upgrade due to flag");
                        }
                        else
                        {
                            var newFile = string.Empty;
                            if (DeployNewFilesFromManifest(handler, downloadPath, ref newFile) && !string.IsNullOrEmpty(newFile))
                            {
                                _logger.LogInfo("New version downloaded to: {0}", newFile);
                            }
                        }
                    }
                }
            }

            catch (Exception e)
            {
                _logger.LogError("Problem reading manifest: {0}", e);
                // Reads the saved manifest back; if that file is missing this read throws out of
                // the method.
                _logger.LogError("Manifest text: {0}", File.ReadAllText(_manifestPath));
                return;
            }
        }

        /// <summary>
        /// Downloads the manifest's installer for the running version into the working directory,
        /// checks its SHA-1 when a checksum is given, empties the upgrade folder and moves the file
        /// in. It returns true with an empty path when there is no update, true with the existing
        /// path when the file is already present, and false on any failure.
        /// </summary>
        private bool DeployNewFilesFromManifest(ManifestHandler manifest,
            string downloadPathUrl, ref string sNewPath)
        {
            try
            {
                string nextVersion, fileToDownload, checksum;
                if (!manifest.GetUpdateForVersion(VersionInfo.FullVersion, out nextVersion, out fileToDownload,
                    out checksum))
                {
                    sNewPath = string.Empty;
                    return true;
                }

                // Only a bare file name is accepted: a name with a directory part differs from its
                // own GetFileName, and "." and ".." are refused, so the download and move stay in
                // the working and upgrade folders.
                if (string.IsNullOrEmpty(fileToDownload) ||
                    !string.Equals(fileToDownload, Path.GetFileName(fileToDownload), StringComparison.Ordinal) ||
                    fileToDownload == "." || fileToDownload == "..")
                {
                    _logger.LogError("Invalid installer file name in manifest: {0}", fileToDownload);
                    return false;
                }
                string tempPath = Path.Combine(_workingDirectory, fileToDownload);

                sNewPath = Path.Combine(_upgradeDir, fileToDownload);
                if (File.Exists(sNewPath))
                {
                    _logger.LogDebug("Already downloaded {0}, skipping...", fileToDownload);
                    return true;
                }

                string binaryFileUriString = downloadPathUrl + fileToDownload;
                _logger.LogDebug("Downloading: {0}", binaryFileUriString);

                if (!Transport.RetrieveFile(binaryFileUriString, tempPath))
                {
                    _logger.LogError("Problem downloading file: {0}", fileToDownload);
                    return false;
                }

                // An empty checksum in the manifest means the file is moved without verification.
                if (!string.IsNullOrEmpty(checksum))
                {
                    if (!VerifyChecksum(tempPath, checksum))
                    {
                        _logger.LogError("Checksum not verified!");
                        return false;
                    }
                }
                _logger.LogInfo("Download passed checksum, moving to Upgrade directory");

                // Everything in the upgrade folder is removed first, so after the move the new
                // installer is the only file left there.
                CleanUpgradeDir();

                File.Move(tempPath, sNewPath);
                return true;
            }

            catch (Exception e)
            {
                _logger.LogError("Error Downloading new file: {0}", e);
                return false;
            }
        }

        /// <summary>
        /// Hashes the file with SHA-1 and compares the hex with the given checksum, ignoring case.
        /// BitConverter gives "0A-1B-..." and removing dashes gives "0A1B...". A missing file
        /// throws from FileStream.
        /// </summary>
        public static bool VerifyChecksum(string archivePath, string checksum)
        {
            using (var hashFunc = new SHA1CryptoServiceProvider())
            {
                string verification;
                using (var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read))
                    //SHA-1 not for security. Used for eaching detecting file corruption
                {
                    verification = BitConverter.ToString(hashFunc.ComputeHash(fs)).Replace("-", string.Empty);
                }

                return (checksum.ToUpperInvariant() == verification.ToUpperInvariant());
            }
        }

        // removes all files from the upgrade directory
        public void CleanUpgradeDir()
        {
            // Errors deleting single files are ignored, so files in use stay behind and the loop
            // goes on.
            if (Directory.Exists(_upgradeDir))
            {
                foreach (string f in Directory.GetFiles(_upgradeDir))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // expects the last '_'-separated part of the filename to be a '.'-separated version number
        public static uint[] GetVersionNumberFromFilename(string path)
        {
            //Get just the version number out of the filename (without its extension)
            string filename = Path.GetFileNameWithoutExtension(path);
            // Path.GetFileNameWithoutExtension returns null only for a null path.
            if (filename == null)
            {
                return null;
            }
            try
            {
                // The last underscore part is taken: RoamingClient_WIN_1.2.3.msi gives "1.2.3" and
                // then [1, 2, 3]; any part that is not a whole number gives null.
                string[] filenameSplit = filename.Split('_');
                string[] uintSplit = filenameSplit[filenameSplit.Length - 1].Split('.');
                var versionAry = new List<uint>();
                foreach (string s in uintSplit)
                {
                    versionAry.Add(uint.Parse(s));
                }
                return versionAry.ToArray();
            }

            catch (Exception)
            {
            }
            return null;
        }

        //Properties 
        public bool UpgradeWhenReady
        {
            get
            {
                // False until policy has arrived; after that the policy's own flag is returned.
                if (_lastSyncData == null)
                {
                    return false;
                }
                return _lastSyncData.UpgradeWhenReady;
            }
        }
    }

    /// <summary>
    /// Reports the Windows version, consulting cmd's ver output only when the runtime reports 6.2.
    /// </summary>
    public static class OSVersionHelper
    {
        /// <summary>
        /// this method only attempts an 'alternate' methodology where there is reason to and the host OS version is 6.2.
        /// this will *also* not return the error Windows 8, but the correct one
        /// it will only be different than the standard methodology in the case that the app has not been manifested properly in this environment
        /// this error can occur in cases such as:
        /// Windows 8.1 as it does no longer supports 8.
        /// Windows server 2012 R2, as there is no version 7 manifest
        /// Windows server 2012, currently there exists no manifest for 2012 either
        /// </summary>
        public static string GetVersion()
        {
            string result = Environment.OSVersion.ToString();
            // Only 6.2 is cross-checked; the ver line replaces the runtime string only when it is
            // non-empty and does not itself contain " 6.2.".
            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 2)
            {
                string alternate = GetVer();
                if (!string.IsNullOrEmpty(alternate) && !alternate.Contains(" 6.2."))
                {
                    result = alternate;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs cmd.exe /c ver from the system directory and returns the first non-blank output
        /// line, or an empty string if cmd.exe is missing or prints nothing.
        /// </summary>
        private static string GetVer()
        {
            string filePath = Path.Combine(Environment.SystemDirectory, "cmd.exe");

            if (!File.Exists(filePath))
            {
                return string.Empty;
            }

            var startInfo = new System.Diagnostics.ProcessStartInfo()
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                FileName = filePath,
                Arguments = "/c ver"
            };

            var process = new System.Diagnostics.Process { StartInfo = startInfo };
            process.Start();

            // Output is read to the end before WaitForExit, so the process cannot stall on a full
            // output pipe while this waits for it.
            var Result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();

            foreach (var line in Result.Split('\n'))
            {
                string t = line.Trim();
                if (t.Length > 0)
                {
                    return t;
                }
            }

            return string.Empty;
        }
    }
}
