/*
 * Uploads log files to a remote beacon API on a timer. Each tick rebuilds the beacon and telemetry
 * config from the latest sync file overlaid by a local file. For the "service" type, each tick
 * also aligns beacon log writing with the main log level. When sending is enabled, each tick
 * uploads every pending log as a multipart POST and deletes the file once the server answers 200.
 * The upload sets a new jittered interval that the tick then applies to the timer. The timer
 * handler and the public SendLogs share the cached config, org and device data, and the interval.
 * A lock keeps uploads from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Timers;

namespace Core
{
    public class Beacon
    {

        /// <summary>
        /// The type name is appended as a subdirectory, so each beacon type keeps its pending files
        /// apart. Types other than "service" upload from here.
        /// </summary>
        private readonly string _beaconDirectory;
        private readonly string _beaconType;
        private readonly string _configDirectory;

        /// <summary>
        /// Copied from the beacon config on every tick. Both the reachability check and the uploads
        /// use it.
        /// </summary>
        private string _beaconApi = "";

        private readonly Logging _logger;

        /// <summary>
        /// Lets SendLogs skip a run when another is still in progress instead of queuing behind it.
        /// </summary>
        private readonly object _sendLogsLock = new object();

        // Use and share this across the whole process
        private static readonly Random s_rand = new Random();

        /// <summary>
        /// Rebuilt by LoadBeaconConfig on every tick and null before the first one. JitterInterval
        /// reads it, so the config must be loaded first.
        /// </summary>
        private BeaconConfig _beaconConfig;
        private TelemetryConfig _telemetryConfig;
        private ConfigData _configData;
        /// <summary>
        /// Milliseconds until the next tick. Zero means it has not been computed yet. It is set on
        /// the first tick and again after each upload round that gets past the connectivity check.
        /// </summary>
        private double _nextInterval;
        /// <summary>
        /// Loaded lazily during the first upload and then cached. It is only reread while it is
        /// null.
        /// </summary>
        private OrgInfoData _orgInfo;
        /// <summary>
        /// Optional. When set with SendEnabled, uploads run even if the beacon config has SendLogs
        /// off. For "probe", its logging is paused while files are read and sent.
        /// </summary>
        private TelemetryLogging _telemetryLogger;

        private System.Timers.Timer _sendLogsHelperTimer;

        public Beacon(Logging logging, string beaconDir, string confDir, string type)
        {
            _logger = logging;

            _beaconDirectory = Path.Combine(beaconDir, type);
            _beaconType = type;
            _configDirectory = confDir;
            _telemetryLogger = null;

            try
            {
                // A failure here is only logged. Construction still completes and the timer still
                // starts.
                Directory.CreateDirectory(_beaconDirectory);
            }
            catch (Exception err)
            {
                _logger.Log(LogType.ERROR, string.Format("could not create beacon directory {0} got {1}", _beaconDirectory, err.Message));
            }


            // The first tick comes after 10 seconds (10000 ms), before any config has been read.
            // Later ticks switch to the jittered interval.
            _sendLogsHelperTimer = new ManagedTimer()
            {
                AutoReset = true,
                Interval = 10000
            };
            _sendLogsHelperTimer.Elapsed += (sender, arguments) => SendLogsHelper(sender, arguments);
            _sendLogsHelperTimer.Start();

        }

        public string BeaconDirectory
        {
            get { return _beaconDirectory; }
        }

        public void SetTelemetryLogger(TelemetryLogging tlogger)
        {
            _telemetryLogger = tlogger;
        }

        /// <summary>
        /// Only stops the timer. A later Start resumes ticks, and each tick reloads the config.
        /// </summary>
        public void Stop()
        {
            if (_sendLogsHelperTimer != null && _sendLogsHelperTimer.Enabled)
            {
                _sendLogsHelperTimer.Stop();
            }
        }

        public void Start()
        {
            _sendLogsHelperTimer.Start();
        }

        /// <summary>
        /// Returns the configured interval plus a random offset of up to a third of it, floored at
        /// 60 seconds and converted to milliseconds. Example: 300 gives Next(-100, 100), so
        /// -100..99, so 200..399 s. A value of 30 gives 20..39, which is clamped to 60000 ms. A
        /// value of 0 gives Next(0, 0) = 0, which is also clamped to 60000 ms.
        /// </summary>
        private double JitterInterval()
        {
            double jitterSeconds;
            // Random is not thread-safe, and every beacon's timer shares this one.
            lock (s_rand)
            {
                jitterSeconds = _beaconConfig.SendLogsInterval +
                    s_rand.Next((int)-(_beaconConfig.SendLogsInterval / 3.0), (int)(_beaconConfig.SendLogsInterval / 3.0));
            }
            if (jitterSeconds < 60)
            {
                jitterSeconds = 60;
            }
            return jitterSeconds * 1000;
        }

        /// <summary>
        /// Timer handler. It loads both configs first because every later step reads them.
        /// </summary>
        private void SendLogsHelper(object sender, ElapsedEventArgs e)
        {
            LoadBeaconConfig();
            LoadTelemetryConfig();
            if (string.Equals(_beaconType, "service"))
            {

                // The main logger being OFF disables beacon logs whatever WriteLogs says.
                // Otherwise WriteLogs on enables beacon logs or resyncs their level to the main
                // level, and WriteLogs off disables them.
                if (_logger.GetLogType() == LogType.OFF && _logger.GetBeaconLogType() != LogType.OFF)
                {
                    _logger.Log(LogType.DEBUG, "disabling writing of beacon logs");
                    _logger.SetBeaconLogging(LogType.OFF);
                }
                else if (_beaconConfig.WriteLogs == true && _logger.GetBeaconLogType() == LogType.OFF)
                {
                    _logger.Log(LogType.DEBUG, "enabling writing of beacon logs");
                    _logger.SetBeaconLogging(_logger.GetLogType());
                }
                else if (_beaconConfig.WriteLogs == true && _logger.GetLogType() != _logger.GetBeaconLogType())
                {
                    LogType level = _logger.GetLogType();
                    _logger.Log(LogType.INFO, string.Format("changing beacon log level to {0}", level));
                    _logger.SetBeaconLogging(level);
                }
                else if (_beaconConfig.WriteLogs == false && _logger.GetBeaconLogType() != LogType.OFF)
                {
                    _logger.Log(LogType.DEBUG, "disabling writing of beacon logs");
                    _logger.SetBeaconLogging(LogType.OFF);
                }
            }

            // Refreshed on every tick, so a changed API URL takes effect on the next upload.
            _beaconApi = _beaconConfig.APIUrl;

            // Only the first tick lands here. Every later value comes from the re-jitter at the
            // end of SendLogs.
            if (_nextInterval == 0)
            {
                _nextInterval = JitterInterval();
                _logger.LogDebug(string.Format("Initializing {0} beacon interval {1}", _beaconType, _nextInterval));
            }

            // Make sure the timer has started, either new or resume
            if (_beaconConfig.SendLogs || (_telemetryLogger != null && _telemetryLogger.SendEnabled))
            {
                // Send logs is enabled - make sure timer has the correct interval, and is started
                SendLogs();

                // Checked after SendLogs, so the interval applied is the one jittered by this
                // round's upload.
                if (_sendLogsHelperTimer != null && _sendLogsHelperTimer.Interval != _nextInterval)
                {
                    _logger.LogDebug(string.Format("Applying {0} beacon interval {1}", _beaconType, _nextInterval));
                    _sendLogsHelperTimer.Stop(); // Manually stop the timer because changing the interval doesn't re-jitter the counter
                    _sendLogsHelperTimer.Interval = _nextInterval;
                    _sendLogsHelperTimer.Start();
                }
                else if (_sendLogsHelperTimer != null && !_sendLogsHelperTimer.Enabled)
                {
                    // Restarts the timer if it was stopped through Stop.
                    _sendLogsHelperTimer.Start();
                }
                else if (_sendLogsHelperTimer == null)
                {
                    _sendLogsHelperTimer = new ManagedTimer()
                    {
                        AutoReset = true,
                        Interval = _nextInterval
                    };

                    _logger.Log(LogType.DEBUG, "Sending logs with interval = " + _sendLogsHelperTimer.Interval +
                        "ms for type " + _beaconType);
                    _sendLogsHelperTimer.Elapsed += (sender2, arguments) => SendLogsHelper(sender2, arguments);
                    _sendLogsHelperTimer.Start();
                }
            }
            // While sending is off the timer keeps running, so it rereads the config and a
            // re-enabled send takes effect.
        }

        /// <summary>
        /// Starts from defaults, merges the sync file's telemetry section, then merges the local
        /// file. Errors reading the sync file are logged and leave the defaults. The local file's
        /// read and parse have no catch here, so their exceptions reach the timer handler.
        /// </summary>
        private void LoadTelemetryConfig()
        {
            var newConfig = new TelemetryConfig();
            // load up the config from the latest sync
            string latestSyncFile = Path.Combine(_configDirectory, "sync-latest.json");

            if (File.Exists(latestSyncFile))
            {

                try
                {
                    var latestSync = JSONHandler.SecureDeserialize<SyncResponseData>(File.ReadAllText(latestSyncFile));
                    // When the file carries Whitelist, that value is copied into Allowlist.
                    if (latestSync.Whitelist != null)
                    {
                        latestSync.Allowlist = latestSync.Whitelist;
                    }
                    if (latestSync.TelemetryConfig != null)
                    {
                        newConfig.MergeConfig(latestSync.TelemetryConfig);
                    }
                    else
                    {
                        _logger.LogDebug("latest sync on disk has no telemetry config - {0}", JSONHandler.Serialize(latestSync));
                    }
                }
                catch (Exception err)
                {
                    _logger.LogDebug("Error reading latest sync from {0}: {1}", latestSyncFile, err.Message);
                }
            }
            else
            {
                _logger.LogTrace("no beacon config from sync");
            }

            // load up the local config file and merge it on top
            string localFileName = Path.Combine(_configDirectory, "beacon-config.json");
            if (File.Exists(localFileName))
            {
                var localConfig = JSONHandler.Deserialize<TelemetryConfig>(File.ReadAllText(localFileName));
                newConfig.MergeConfig(localConfig);
            }

            // Logs only on the first load or when Send or Write changed, so an unchanged config is
            // not logged every tick.
            if (_telemetryConfig == null ||
                _telemetryConfig.Send != newConfig.Send || _telemetryConfig.Write != newConfig.Write)
            {
                _logger.LogDebug("Telemetry Config: {0}", JSONHandler.Serialize(newConfig));
            }
            _telemetryConfig = newConfig;
        }

        /// <summary>
        /// Same sync-then-local layering as LoadTelemetryConfig, but for the beacon section. The
        /// result is stored even when nothing changed.
        /// </summary>
        private void LoadBeaconConfig()
        {
            BeaconConfig newConfig = new BeaconConfig();
            // load up the config from the latest sync
            string latestSyncFile = Path.Combine(_configDirectory, "sync-latest.json");

            if (File.Exists(latestSyncFile))
            {

                try
                {
                    var latestSync = JSONHandler.SecureDeserialize<SyncResponseData>(File.ReadAllText(latestSyncFile));
                    if (latestSync.Whitelist != null)
                    {
                        latestSync.Allowlist = latestSync.Whitelist;
                    }
                    if (latestSync.BeaconConfig != null)
                    {
                        newConfig.MergeConfig(latestSync.BeaconConfig);
                    }
                    else
                    {
                        _logger.LogDebug("latest sync on disk has no beacon config - {0}", JSONHandler.Serialize(latestSync));
                    }
                }
                catch (Exception err)
                {
                    _logger.LogDebug("Error reading latest sync from {0}: {1}", latestSyncFile, err.Message);
                }
            }
            else
            {
                _logger.LogTrace("no beacon config from sync");
            }

            // load up the local config file and merge it on top
            string localFileName = Path.Combine(_configDirectory, "beacon-config.json");
            if (File.Exists(localFileName))
            {
                var localConfig = JSONHandler.Deserialize<BeaconConfig>(File.ReadAllText(localFileName));
                newConfig.MergeConfig(localConfig);
            }

            // A change in any of these four fields, or the first load, logs the merged config
            // once.
            if (_beaconConfig == null ||
                !_beaconConfig.APIUrl.Equals(newConfig.APIUrl) ||
                _beaconConfig.SendLogs != newConfig.SendLogs ||
                _beaconConfig.SendLogsInterval != newConfig.SendLogsInterval ||
                _beaconConfig.WriteLogs != newConfig.WriteLogs)
            {
                _logger.LogDebug("Beacon Config: {0}", JSONHandler.Serialize(newConfig));
            }

            _beaconConfig = newConfig;
        }

        // Try sending a head request to beacon API
        // if it fails return false
        private bool CanReachBeaconApi()
        {
            // HEAD request where only a 200 status counts as reachable. Error statuses arrive as
            // exceptions from GetResponse and are handled in the catch. Other success or redirect
            // codes, such as 204, reach the else branch.
            bool canReach = false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_beaconApi);
                request.Method = "HEAD";

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        canReach = true;
                    }
                    else
                    {
                        _logger.Log(LogType.DEBUG, string.Format("failed to connect to beacon api - attempted to reach {0} and got {1}", _beaconApi, response.StatusCode));
                    }
                    response.Close();
                }

            }
            catch (Exception err)
            {
                _logger.Log(LogType.DEBUG, string.Format("failed to connect to beacon api - attempted to reach {0} and got {1}", _beaconApi, err.Message));
            }
            return canReach;
        }

        /// <summary>
        /// Uploads pending files for this beacon type. It returns early if another upload holds the
        /// lock or if the API is unreachable.
        /// </summary>
        public void SendLogs()
        {
            // Be sure we can only have a single SendLogs() method running at a time
            if (!Monitor.TryEnter(_sendLogsLock))
            {
                // Another upload is in progress. This run is skipped, not queued.
                _logger.Log(LogType.DEBUG, "SendLogs: lock in use - waiting until next run");
                return;
            }
            else
            {
                Monitor.Exit(_sendLogsLock);
            }

            lock (_sendLogsLock)
            {
                // This return comes before the try, so the finally does not run: the interval is
                // not re-jittered and no telemetry logging was paused.
                if (!CanReachBeaconApi())
                {
                    _logger.Log(LogType.DEBUG, "Refusing to send logs - no connectivity to beacon api");
                    return;
                }

                // Set only when probe telemetry was paused, so the finally knows to restart it.
                bool restartLogging = false;
                try
                {
                    string[] files = new string[0];
                    if (string.Equals(_beaconType, "service"))
                    {
                        // for beacon type service we can't use the log4net directory because we roll the log files
                        // which would cause duplicates, so we override with the directory of logs we send separately
                        files = _logger.GetRolledBeaconLogs();
                    }
                    else
                    {
                        // For probe type, since we stop the logging process it is ok
                        if (String.Equals(_beaconType, "probe") && _telemetryLogger != null)
                        {
                            // Pausing the telemetry logger before listing files keeps its files
                            // from changing during the upload.
                            _logger.LogDebug("Stopping telemetry for log upload");
                            _telemetryLogger.StopLogging();
                            restartLogging = true;
                        }

                        try
                        {
                            bool shouldSendFiles = true;

                            // With telemetry send off, the probe sends nothing. Its logger is
                            // still paused and restarted around this check.
                            if (String.Equals(_beaconType, "probe") && !_telemetryConfig.Send)
                            {
                                // Don't send telemetry logs if telemetry send is disabled
                                shouldSendFiles = false;
                            }

                            if (shouldSendFiles)
                            {
                                // Lists every file in the beacon directory, whatever its name or
                                // extension.
                                files = Directory.GetFiles(_beaconDirectory);
                            }
                        }
                        catch (Exception err)
                        {
                            // A listing failure is logged and treated as no files, so the round
                            // ends normally and still re-jitters.
                            _logger.Log(LogType.ERROR, string.Format("could not get filelist for {0}, got {1}", _beaconDirectory, err.Message));
                            files = new string[0];
                        }
                    }
                    // A non-empty round logs at DEBUG5 and an empty one at DEBUG6.
                    if (files.Length != 0)
                    {
                        _logger.Log(LogType.DEBUG5, "Sending " + files.Length + " logs for " + _beaconType);
                    }
                    else
                    {
                        _logger.Log(LogType.DEBUG6, "Sending " + files.Length + " logs for " + _beaconType);
                    }
                    foreach (var fileName in files)
                    {
                        // Org info and device data are loaded on the first file and cached. If
                        // either cannot be loaded, the remaining files are left for a later round.
                        // The finally still runs on this return.
                        if (_orgInfo == null && !LoadOrgInfo())
                        {
                            _logger.Log(LogType.DEBUG, "could not load orginfo data when sending logs");
                            return;
                        }
                        if (_configData == null && !LoadConfigData())
                        {
                            _logger.Log(LogType.DEBUG, "could not load config data when sending logs");
                            return;
                        }

                        if (_orgInfo == null || _configData == null)
                        {
                            _logger.LogDebug("failed to load either orginfo or config data");
                            return;
                        }


                        // SendLog deletes the file on success or when it is empty or oversized. A
                        // file that failed to send stays for the next round.
                        SendLog(_logger, _orgInfo.OrganizationId, _configData.DeviceId, _beaconApi, _beaconType, fileName);
                    }
                    if (files.Length != 0)
                    {
                        _logger.Log(LogType.DEBUG, "finished sending logs for " + _beaconType);
                    }
                    else
                    {
                        _logger.Log(LogType.TRACE, "No logs sent for " + _beaconType);
                    }
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns in the loop.
                    // SendLogsHelper then applies the new value to the timer.
                    _nextInterval = JitterInterval();
                    _logger.LogDebug(string.Format("Jittering {0} beacon interval {1}", _beaconType, _nextInterval));

                    if (restartLogging && _telemetryLogger != null)
                    {
                        _logger.LogDebug("Restarting telemetry after log upload");
                        _telemetryLogger.StartLogging();
                    }
                }
            }
        }

        /// <summary>
        /// Reads Config.json and normalises DeviceId to upper case. It succeeds only with a
        /// non-empty DeviceId. On failure it resets the cache to null so the next file or round
        /// tries again.
        /// </summary>
        public bool LoadConfigData()
        {
            string configFile = Path.Combine(_configDirectory, "Config.json");
            // Config.json exists
            if (File.Exists(configFile))
            {
                try
                {
                    _configData = JSONHandler.SecureDeserialize<ConfigData>(File.ReadAllText(configFile));
                    // If DeviceId is null, this throws into the catch. The object stays set with a
                    // null DeviceId, so the check below rejects it and the method returns false.
                    _configData.DeviceId = _configData.DeviceId.ToUpperInvariant();
                }
                catch (Exception err)
                {
                    _logger.Log(LogType.DEBUG, "deserialize error: " + err.Message);
                }

                // if org info and device id valid, return true
                if (_configData != null && !string.IsNullOrEmpty(_configData.DeviceId))
                {
                    return true;
                }
                _configData = null;
            }
            return false;
        }

        /// <summary>
        /// Succeeds only when OrganizationId parses as a 32-bit integer. For example, "12345"
        /// passes, while "abc", "" or null reset the cache and the method returns false.
        /// </summary>
        public bool LoadOrgInfo()
        {
            string orgInfoFile = Path.Combine(_configDirectory, "OrgInfo.json");
            if (File.Exists(orgInfoFile))
            {
                try
                {
                    _orgInfo = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(orgInfoFile));
                }
                catch (Exception err)
                {
                    _logger.Log(LogType.DEBUG, "deserialize error: " + err.Message);
                }

                int t;
                if (_orgInfo != null && Int32.TryParse(_orgInfo.OrganizationId, out t))
                {
                    return true;
                }
                _orgInfo = null;
            }
            return false;
        }

        /// <summary>
        /// Uploads one log file as a multipart form and deletes it after a 200 response. Every
        /// failure is logged and counted, and the file stays on disk.
        /// </summary>
        public static void SendLog(Logging logger, string orgId, string deviceId, string url, string type, string log)
        {
            HttpWebRequest req = null;
            string fileName = string.Empty;
            try
            {
                long fileSizeBytes = new FileInfo(log).Length;
                // 2097152 bytes is 2 × 1024 × 1024. Larger files are deleted without being sent.
                if (fileSizeBytes > 2097152)
                {
                    //delete it and skip
                    logger.Log(LogType.DEBUG, string.Format("{0} is greater than 2MB - deleting", log));
                    File.Delete(log);
                    return;
                }
                else if (fileSizeBytes == 0)
                {
                    // Empty files are deleted without being sent.
                    File.Delete(log);
                    return;
                }

                DateTime lastModified = File.GetLastWriteTimeUtc(log);
                // The upload name joins the org id, the device id and the file's UTC last-write
                // time, separated by dots.
                fileName = string.Format("{0}.{1}.{2}.log", orgId, deviceId, lastModified.ToString("yyyy-MM-dd'T'HH:mm:ssZ"));

                Dictionary<string, string> post = new Dictionary<string, string>()
                {
                    {"file", log },
                    {"filename", fileName },
                    {"orgid", orgId },
                    {"deviceid", deviceId },
                    {"type", type }
                };

                // Generates a boundary string.
                string boundary = "---------------------------" +
                    DateTime.Now.Ticks.ToString("x",
                        System.Globalization.NumberFormatInfo.InvariantInfo);

                // The url parameter is the API URL taken from the beacon config.
                req = (HttpWebRequest)WebRequest.Create(url);
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Method = "POST";

                // Creates a POST string
                string postString = GetPostString(post, boundary);

                // Writes POST string to a byte array
                byte[] data = System.Text.Encoding.UTF8.GetBytes(postString);

                // Sets the content length of the Web Request
                req.ContentLength = data.Length;

                // Create a stream and write the bytes
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // Get and verify the response
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                // Error statuses throw from GetResponse itself. Other non-200 codes are turned
                // into an exception here, so both paths reach the catch and keep the file.
                HttpStatusCode statusCode = response.StatusCode;
                response.Close();
                if (statusCode != HttpStatusCode.OK)
                {
                    throw new Exception(string.Format("invalid response code thrown, got {0}", statusCode));
                }

                logger.Log(LogType.DEBUG, string.Format("finished sending log {0} as {1}", log, fileName));
                
                // ContentLength is the full UTF-8 multipart body, so the byte counter includes
                // headers and boundaries, not just the file contents.
                Metrics.RunLocked(() => { Metrics.successfulLogUploads++; Metrics.logBytesUploaded += (ulong)req.ContentLength; });
                
                // Delete the sent file
                File.Delete(log);
            }
            catch (Exception err)
            {
                logger.Log(LogType.DEBUG, string.Format("failed to send log file {0} as {1}", log, fileName));
                logger.Log(LogType.DEBUG, err.Message);
                
                Metrics.RunLocked(() => { Metrics.failedLogUploads++; });
            }
        }

        /// <summary>
        /// Generates a standard post from the supplied parameters.
        /// Parameters must be in key/value format, NOT in key/byte format.
        /// </summary>
        private static string GetPostString(IDictionary<string, string> d, string boundary)
        {
            // Each part opens with "--" plus the boundary, and the body closes with the same
            // string followed by "--".
            boundary = "--" + boundary;
            StringBuilder sb = new StringBuilder();
            string filename = d["filename"];
            // Removes the key from the caller's dictionary, so "filename" is not sent as its own
            // field and appears only as the file part's filename attribute.
            d.Remove("filename");

            foreach (KeyValuePair<string, string> pair in d)
            {
                sb.AppendLine(boundary);
                sb.Append(string.Format("Content-Disposition: form-data; name=\"{0}\"", pair.Key));

                if (pair.Key.Equals("file"))
                {
                    // The file part's header line ends with its filename attribute, then a
                    // Content-Type line and a blank line, then the file's text as the body.
                    sb.AppendLine(string.Format("; filename=\"{0}\"", filename));
                    sb.AppendLine("Content-Type: text/plain");
                    sb.AppendLine();
                    sb.AppendLine(File.ReadAllText(pair.Value));
                }
                else
                {
                    // The first call ends the header line. The second call adds the blank line
                    // that separates the headers from the field value.
                    sb.AppendLine();
                    sb.AppendLine();
                    sb.AppendLine(pair.Value);
                }
            }

            sb.AppendLine(boundary + "--");

            return sb.ToString();
        }
    }
}
