/*
 * Installs upgrades on its own: a timer fires every two minutes and, when conditions allow,
 * launches msiexec on a downloaded installer. UpgradeDownloader supplies the upgrade directory,
 * the upgrade-window flag, the upgrade lock and new manifests, and the manifest arrives through an
 * event and is kept under a lock. Each tick takes the downloader's upgrade lock and then runs
 * Upgrade_IsReady, which checks the window and the manifest and looks for a matching installer.
 * Upgrade_Perform then checks the file's SHA1 and Authenticode signature, reads deployment flags
 * from OrgInfo.json, and starts msiexec with a log file. Start must be called with non-null org
 * and config data before any of this runs. Start also imports installer logs left over from the
 * previous upgrade.
 */
using System;
using System.IO;


using System.Timers;
using System.Diagnostics;

#pragma warning disable 162

namespace Core
{
    public class ServiceUpgrader
    {
        private readonly ILogging _logger;
        private readonly TelemetryLogging _telemetryLogger;
        private readonly AssetSync _assetSync;
        private readonly string _workingdir;
        private readonly UpgradeDownloader _upgradeDownloader;
        private readonly System.Text.RegularExpressions.Regex _installerRegex;
        /// <summary>
        /// Set to AutoReset with a 120000 ms interval, so the upgrade check repeats every 2 minutes
        /// from Start until Stop.
        /// </summary>
        private readonly ManagedTimer _upgradeTimer;
        private OrgInfoData _orgInfo;
        private ConfigData _config;
        private readonly bool _consoleMode;
        private readonly Object _manifestLock = new Object();
        /// <summary>
        /// Written by the manifest event handler and read by the timer handler, so every access
        /// goes through _manifestLock.
        /// </summary>
        private ManifestHandler.Manifest _manifest;

        private const string InstallLogPrefix = "UpgradeLog";

        public ServiceUpgrader(ILogging logger, TelemetryLogging telemetryLogger, string workingdir, AssetSync assetSync, UpgradeDownloader downloader, bool inConsoleMode)
        {
            _logger = new LogWrapper(logger, "Service Upgrader: ");
            _telemetryLogger = telemetryLogger;
            _assetSync = assetSync;
            _workingdir = workingdir;
            _manifest = null;

            _upgradeTimer = new ManagedTimer()
            {
                Interval = 120000,
                AutoReset = true
            };
            _upgradeTimer.Elapsed += ((sender, arguments) => UpgradeTimer_Elapsed(sender, arguments));

            _upgradeDownloader = downloader;
            _consoleMode = inConsoleMode;

            // Clean up the upgrade directory, removing the installer we're currently running.
            _installerRegex = new System.Text.RegularExpressions.Regex("RoamingClient_WIN_".ToUpperInvariant() + "(\\d+\\.\\d+\\.\\d+).MSI");
            // Builds the installer name for the running version from VersionInfo.FullVersion. If
            // that installer is still in the upgrade directory, it is deleted, because it is the
            // one already installed.
            String currentInstallerName = "RoamingClient_WIN_" + Core.VersionInfo.FullVersion + ".msi";
            currentInstallerName = Path.Combine(_upgradeDownloader.UpgradeDirectory, currentInstallerName);
            if (File.Exists(currentInstallerName))
            {
                try
                {
                    File.Delete(currentInstallerName);
                }
                catch (Exception e)
                {
                    _logger.LogError("Error deleting old .msi file {0}: {1}", currentInstallerName, e);
                }
            }
        }

        /// <summary>
        /// Handler for asset-sync events. It only sets the out parameter to null and changes no
        /// other state.
        /// </summary>
        private void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile, out OrgInfoData toOrgMigration)
        {
            toOrgMigration = null;
        }

        /// <summary>
        /// Replaces the stored manifest under the lock. The next timer tick reads the newest
        /// manifest that has arrived.
        /// </summary>
        private void UpgradeManifestReceived(ManifestHandler.Manifest manifest)
        {
            lock (_manifestLock)
            {
                _manifest = manifest;
            }
        }

        /// <summary>
        /// If either argument is null, this logs and returns without starting the timer or
        /// subscribing to events. Otherwise the order is: store the data, import old upgrade logs,
        /// start the timer, then subscribe to the two events.
        /// </summary>
        public void Start(OrgInfoData orgInfo, ConfigData config)
        {
            if (orgInfo == null || config == null)
            {
                _logger.LogError("Start: aborting; org data or config is null");
                return;
            }
            _orgInfo = orgInfo;
            _config = config;

            PerformUpgradeCleanupTasks(); // this is fairly fast; okay to do it synchronously on the service startup thread.

            // Start trying to upgrade.
            _upgradeTimer.Start();

            // Let us know when new manifests show up so we can update our state about whether an upgrade is allowed or not allowed right now.
            _upgradeDownloader.ManifestReceivedEvent += UpgradeManifestReceived;

            // If assets are updated, try to upgrade too - in case the downloader changed the state about whether an upgrade is allowed or not allowed right now.
            _assetSync.NewPolicyOrProfileEvent += ApplyPolicyAndProfile;
        }

        /// <summary>
        /// Unsubscribes from both events and stops the timer. A tick that is already running is not
        /// waited for.
        /// </summary>
        public void Stop()
        {
            _upgradeDownloader.ManifestReceivedEvent -= UpgradeManifestReceived;
            _assetSync.NewPolicyOrProfileEvent -= ApplyPolicyAndProfile;
            _upgradeTimer.Stop();
        }

        // Simple function for part of comparing the MSI version numbers.  The given arrays must be the same length.
        private static bool VersionNumberIsGreater(uint[] lesser, uint[] greater)
        {
            if (lesser.Length != greater.Length)
            {
                throw new ArgumentException("incompatible version numbers; formats differ");
            }

            // Compares the parts from most significant to least, and the first pair that differs
            // decides. For example, {1,9,5} against {1,10,0} returns true at index 1, and the last
            // part is never looked at.
            for (int i = 0; i < lesser.Length; ++i)
            {
                if (lesser[i] < greater[i])
                {
                    return true;
                }

                if (lesser[i] > greater[i])
                {
                    return false;
                }
            }

            // All parts are equal, so the versions are the same and the test version is not
            // greater.
            return false;
        }

        // Given a base installer path and a test installer path, return true if the latter has a greater version number than the former.
        // That is:  for an MSI named 'RoamingClient_WIN_x.y.z.msi', let a = x.y.z for the base installer, and b = x.y.z for the test.  Return TRUE if b > a.  Return FALSE on parsing errors or identical version numbers.
        // This only checks the numbers in the file names since the installer's ProductCode changes between builds & releases and is thus useless for this.
        private bool InstallerIsNewer(string baseInstaller, string testInstaller)
        {
            try
            {
                // Both names are upper-cased before matching, because the pattern is upper case
                // and the file-name case can vary.
                System.Text.RegularExpressions.Match a = _installerRegex.Match(baseInstaller.ToUpperInvariant());
                System.Text.RegularExpressions.Match b = _installerRegex.Match(testInstaller.ToUpperInvariant());
                if (!a.Success)
                {
                    return false;
                }
                if (!b.Success)
                {
                    return false;
                }

                // A successful match has two groups: group 0 is the whole match and group 1 is the
                // captured version.
                if (2 != a.Groups.Count)
                {
                    return false;
                }

                if (2 != b.Groups.Count)
                {
                    return false;
                }

                // The next character sequence should show up as x.y.z, where x is the major version, y is the minor version, and .z is the maintenance release number.
                String dottedA = a.Groups[1].Value;
                String dottedB = b.Groups[1].Value;

                String[] splitA = dottedA.Split('.');
                String[] splitB = dottedB.Split('.');

                // The capture is digits, any character, digits, any character, digits, so
                // splitting on '.' can give fewer than three parts when a separator is not a dot.
                // Such names are treated as not newer.
                if (3 != splitA.Length || 3 != splitB.Length)
                {
                    return false;
                }

                // Put the numbers into some integer containers for easy comparison.
                uint[] vA = { uint.Parse(splitA[0]), uint.Parse(splitA[1]), uint.Parse(splitA[2]) };
                uint[] vB = { uint.Parse(splitB[0]), uint.Parse(splitB[1]), uint.Parse(splitB[2]) };

                // For example, base "RoamingClient_WIN_1.9.5.msi" and test "…_1.10.0.msi" give
                // {1,9,5} and {1,10,0}, and the method returns true. The comparison is numeric, so
                // "10" ranks above "9".
                return ServiceUpgrader.VersionNumberIsGreater(vA, vB);
            }
            catch (Exception)
            { }

            // Any exception, such as a part that overflows uint.Parse, ends up here and is
            // reported as "not newer".
            return false;
        }

        private void PerformUpgradeCleanupTasks()
        {
            _logger.LogInfo("Checking for post-upgrade artifacts...");
            Cleanup_ImportUpgradeLogs();
        }

        // Find the logs from the last upgrade (if they exist) and append them to the log this service has been writing to.
        private void Cleanup_ImportUpgradeLogs()
        {
            // Searches only the working directory for files named "UpgradeLog*.log". Each file's
            // text is written to this service's debug log.
            String[] filenames = Directory.GetFiles(_workingdir, InstallLogPrefix + "*.log");
            if (0 < filenames.Length)
            {
                _logger.LogDebug("Inserting logs from prior upgrade...");

                foreach (String name in filenames)
                {
                    try
                    {
                        _logger.LogDebug("Log start from: " + name);
                        _logger.LogDebug(File.ReadAllText(name));
                        // The file is deleted right after its text is logged, so each upgrade log
                        // is imported once. If reading or deleting fails, the file stays and is
                        // tried again at the next start.
                        File.Delete(name);
                        _logger.LogDebug("Log end from: " + name);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("Could not read log file: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the timer's thread every 2 minutes. Every exception is caught and logged, so one
        /// failed tick does not stop later ticks.
        /// </summary>
        private void UpgradeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logger.LogVerbose("Checking for upgrade package and window...");
            try
            {
                // Takes the downloader's upgrade lock for the whole check-and-launch sequence. The
                // finally block always releases it, even when an exception occurs.
                _upgradeDownloader.LockUpgrades();

                string installerToSpawn;
                if (Upgrade_IsReady(out installerToSpawn))
                {
                    _logger.LogDebug("Upgrade will launch: " + installerToSpawn);
                    Upgrade_Perform(installerToSpawn);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception while performing upgrade tasks: {0}", ex);
            }
            finally
            {
                _upgradeDownloader.UnlockUpgrades();
            }
        }

        private bool Upgrade_IsReady(out string installerPath)
        {
            // This function checks several conditions that control whether we should upgrade:
            // 1. The organization's upgrade window must be open
            // 2. We must have a manifest loaded
            // 3. We must have an upgrade file ready for install, whose name matches the manifest's download file name

            installerPath = String.Empty;

            // The timer handler returns false at the first unmet condition: the asset sync is
            // missing, the upgrade window is closed, no manifest is loaded, or no installer file
            // is present.
            if (_assetSync == null)
            {
                _logger.LogError("Upgrade timer fired when _assetSync is null!");
                return false;
            }

            if (!_upgradeDownloader.UpgradeWhenReady)
            {
                _logger.LogTrace("Upgrade window is currently closed.");
                return false;
            }

            ManifestHandler.Manifest localManifest = null;
            // Copies the manifest reference under the lock so the checks below use one consistent
            // snapshot.
            lock (_manifestLock)
            {
                localManifest = _manifest;
            }

            if (null == localManifest)
            {
                _logger.LogTrace("manifest not yet available; cannot upgrade");
                return false;
            }

            try
            {
                // Get the installer files in our installer download directory
                String[] installerFiles = Directory.GetFiles(_upgradeDownloader.UpgradeDirectory, "RoamingClient_WIN_*.msi");
                
                if (0 == installerFiles.Length)
                {
                    _logger.LogVerbose("No upgrade files present in " + _upgradeDownloader.UpgradeDirectory);
                    return false;
                }

                // Only the file-name part is compared. The full path is kept in candidateInstaller
                // and is what gets launched.
                String currentInstallerName = "RoamingClient_WIN_" + Core.VersionInfo.FullVersion + ".msi";
                String upgradeInstallerPath = null;
                String currentInstallerFileName = Path.GetFileName(currentInstallerName);

                foreach (String candidateInstaller in installerFiles)
                {
                    String candidateName = Path.GetFileName(candidateInstaller);
                    _logger.LogVerbose("Looking at upgrade file " + candidateName);
                    // The first file whose name equals the manifest's DownloadFilename, ignoring
                    // case, is chosen. The version comparison that follows changes only the log
                    // message, because both branches select the same candidate and stop the loop.
                    if (candidateName.Equals(_manifest.DownloadFilename, StringComparison.InvariantCultureIgnoreCase))
                    {
                        _logger.LogVerbose("upgrade file matches our manifest filename" + candidateName);
                        if (InstallerIsNewer(currentInstallerFileName, candidateName))
                        {
                            _logger.LogVerbose("upgrade file is newer than our current installer file - upgrading" + currentInstallerFileName + " - " + candidateName);
                            upgradeInstallerPath = candidateInstaller;
                            break;
                        }
                        else
                        {
                            _logger.LogVerbose("upgrade file is NOT newer than our current installer file - downgrading" + currentInstallerFileName + " - " + candidateName);
                            upgradeInstallerPath = candidateInstaller;
                            break;
                        }
                    }
                }

                if (null != upgradeInstallerPath)
                {
                    installerPath = upgradeInstallerPath;
                    _logger.LogVerbose("Using upgrade file " + installerPath);
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error checking if upgrade is ready: " + e);
            }

            // Reached when no file matched the manifest name, or when an exception (for example, a
            // missing upgrade directory) was logged above.
            _logger.LogVerbose("Cound not find an acceptable upgrade file");

            return false;
        }

        /// <summary>
        /// Checks run in this order: the skip flag, that the installer exists, that a manifest is
        /// present, the SHA1, the Authenticode signature, then the OrgInfo.json flags. Only then is
        /// msiexec launched. Each failed check returns without launching.
        /// </summary>
        private void Upgrade_Perform(String sInstallerPath)
        {
            if (Flags.GetFlags(_logger).SkipUpgradesIsSet)
            {
                _logger.LogInfo("skipping upgrade due to flag");
                return;
            }

            if (!File.Exists(sInstallerPath))
            {
                return;
            }

            ManifestHandler.Manifest localManifest = null;
            lock (_manifestLock)
            {
                localManifest = _manifest;
            }

            if (null == localManifest)
            {
                //this condition should not be possible, because we already checked in Upgrade_IsReady()... but we check again anyway.
                _logger.LogDebug("upgrade manifest has not yet been downloaded; will try again later");
                return;
            }

            ManifestHandler mHandler = new ManifestHandler(localManifest);

            // Download verification
            bool allGood = true;

            // The SHA1 from the manifest is checked first. The Authenticode check runs only if the
            // checksum passes, and a failure of either marks the file as bad.
            if (UpgradeDownloader.VerifyChecksum(sInstallerPath, localManifest.DownloadSHA1))
            {
                _logger.LogInfo("upgrade archive {0} manifest SHA1 validated", sInstallerPath);

                if (AuthenticodeTools.IsTrusted(sInstallerPath))
                {
                    _logger.LogInfo("upgrade archive {0} Authenticode validated", sInstallerPath);
                }
                else
                {
                    _logger.LogDebug("upgrade archive {0} failed Authenticode validation; deleting archive", sInstallerPath);
                    allGood = false;
                }
            }
            else
            {
                _logger.LogDebug("upgrade archive {0} failed manifest SHA1 validation; deleting archive", sInstallerPath);
                allGood = false;
            }

            // A file that fails either check is deleted, so later ticks do not choose it again. If
            // the delete fails, that is logged and the method still returns.
            if (!allGood)
            {
                // Delete it so we don't run it later on
                try
                {
                    File.Delete(sInstallerPath);
                }
                catch (Exception e)
                {
                    _logger.LogError("Exception while attempting to delete {0}: {1}", sInstallerPath, e);
                }
                return;
            }

            // Parse config file and build HIDE_UI flag variable
            String hideuiflag = "0";
            // Each flag defaults to "0" and is replaced only by a non-empty value from
            // OrgInfo.json. If the file is missing or cannot be parsed, all four defaults stay.
            String hidearpflag = "0";
            String nonxdomainflag = "0";
            String noautosuffixflag = "0";
            try
            {
                // Get paramters out of the generated config file, if available
                OrgInfoData orgconfigdata = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(Path.Combine(_workingdir, "OrgInfo.json")));
                if (!String.IsNullOrEmpty(orgconfigdata.HideUI))
                    hideuiflag = orgconfigdata.HideUI.Replace("\"", "");
                if (!String.IsNullOrEmpty(orgconfigdata.HideARP))
                    hidearpflag = orgconfigdata.HideARP.Replace("\"", "");
                if (!String.IsNullOrEmpty(orgconfigdata.NoNXDOMAIN))
                    nonxdomainflag = orgconfigdata.NoNXDOMAIN.Replace("\"", "");
                if (!String.IsNullOrEmpty(orgconfigdata.NoAutoSuffix))
                    noautosuffixflag = orgconfigdata.NoAutoSuffix.Replace("\"", "");
            }
            catch (Exception oe)
            {
                _logger.LogError("Could not read OrgInfo.json, HIDE_UI not set: " + oe.Message);
            }

            _logger.LogInfo("Upgrade launching: " + sInstallerPath);

            String logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PririRen\\ERC");
            String timestamp = DateTime.Now.ToString("yyyyMMddTHHmmss");
            // For example, "UpgradeLog_From_<running version>_To_<installer name without
            // .msi>_20240101T120000.log". It begins with InstallLogPrefix, the same prefix
            // Cleanup_ImportUpgradeLogs searches for in the working directory.
            String fileName = String.Format("{0}_From_{1}_To_{2}_{3}.log", InstallLogPrefix, VersionInfo.FullVersion, Path.GetFileNameWithoutExtension(sInstallerPath), timestamp);
            String installerLogPath = Path.Combine(logFolder, fileName);

            // The standard msiexec switches /qn, /norestart, /i and /l run a quiet install with no
            // reboot and write a log to the given path. The remaining public properties pass the
            // flag values to the installer.
            string cmdargs = string.Format("/qn /norestart /i \"{0}\" /l \"{1}\" ISSELFUPGRADE=1 HIDE_UI=\"{2}\" HIDE_ARP=\"{3}\" NO_NXDOMAIN=\"{4}\" NO_AUTOSUFFIX=\"{5}\"", sInstallerPath, installerLogPath, hideuiflag, hidearpflag, nonxdomainflag, noautosuffixflag);

            _logger.LogInfo("Upgrade running with args: " + cmdargs);

            // In console mode the arguments are built and logged but msiexec is not started.
            if (false == _consoleMode)
            {
                // Reads the skip flag again just before launch, this time without a logger.
                if (Flags.GetFlags(null).SkipUpgradesIsSet)
                {
                    _logger.LogInfo("skip_upgrades.flag found; skipping upgrade.");
                    return;
                }

                string msiExec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");

                if (!File.Exists(msiExec))
                {
                    _logger.LogError("could not find msiexec.exe; cannot perform upgrade");
                    return;
                }

                ProcessStartInfo info = new ProcessStartInfo(msiExec, cmdargs);
                // We need the new installer to run, even though it's spawned by this service.  It should 
                // still be completely silent unless the installer is configured to show its own UI.
                info.WindowStyle = ProcessWindowStyle.Normal;

                // The installer is started without being waited for. The timer keeps running, and
                // the lock is released when the tick ends.
                Process.Start(info);
                _logger.LogInfo("Upgrade executed!  If successful, the service should restart shortly...");
            }
            else
            {
                _logger.LogDebug("(not actually launching due to being in console mode)");
            }
        }
    }
}
