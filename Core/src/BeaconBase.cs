/*
 * Runs the shared upload cycle for one kind of log beacon: a subclass writes files under
 * beaconDir/type and supplies the tick, policy and dispose hooks. A one-shot timer fires
 * UploadIntervalElapsed, which calls the subclass hook and re-arms the timer while uploads stay
 * enabled. ApplyPolicyAndProfile takes each new policy, updates the API URL and interval, asks the
 * subclass whether to upload, and turns the timer on or off. Uploads stay off until SetOrgConfig
 * has supplied both org and config data. Subclasses call UploadLogFiles, which probes the API with
 * a HEAD request and then posts each file as multipart form data, deleting it once sent.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Timers;

namespace Core
{
    public abstract class BeaconBase : IDisposable
    {
        protected readonly Logging _logger;
        protected readonly string _beaconDirectory;
        protected readonly string _beaconType;
        protected readonly string _configFileDir;
        protected OrgInfoData _orgInfo;
        protected ConfigData _config;
        protected readonly string _path;
        protected SyncResponseData _policy;
        protected readonly Random _rand = new Random(DateTime.Now.Millisecond);
        protected readonly ManagedTimer _uploadTimer;
        protected string _beaconApi;
        bool _sendLogs;
        /// <summary>
        /// _sendLogsLock lets only one UploadLogFiles batch run at a time, and _configLock guards
        /// the org/config pair so readers take both together.
        /// </summary>
        private readonly object _sendLogsLock = new object();
        private readonly object _policyLock = new object();
        private readonly object _configLock = new object();
        bool _disposed;
        /// <summary>
        /// Holds the last interval before jitter, used to tell whether a new policy changes it; the
        /// timer itself runs on a jittered value drawn only when the interval changes.
        /// </summary>
        double _intervalSec;
        /// <summary>
        /// InnerDispose runs once from Dispose after the timer stops, UploadIntervalElapsed runs on
        /// each timer tick with its exceptions logged, and NewPolicyReceived runs for each non-null
        /// policy; its enableLogUpload answer is still ANDed with the presence of org and config
        /// data.
        /// </summary>
        protected abstract void InnerDispose();
        protected abstract void UploadIntervalElapsed();
        protected abstract void NewPolicyReceived(SyncResponseData policy, out bool enableLogUpload);
        protected BeaconBase(Logging logging, string configFileDir, string beaconDir, string type, bool initialEnableLogUpload, double uploadIntervalSec)
        {
            _logger = logging;
            _beaconDirectory = beaconDir;
            _beaconType = type;
            _beaconApi = null;
            _configFileDir = configFileDir;
            _orgInfo = null;
            _config = null;
            _path = Path.Combine(beaconDir, type);
            _disposed = false;
            this.SendLogs = initialEnableLogUpload;
            uploadIntervalSec = Math.Max(60, uploadIntervalSec); // min 60 seconds
            _intervalSec = uploadIntervalSec;
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }
            // The jitter is drawn once here, so every tick reuses this offset until a policy
            // changes the interval. AutoReset is off, so the timer re-arms only after the tick's
            // callback finishes, and two ticks from this timer never overlap. This constructor
            // does not enable the timer.
            _uploadTimer = new ManagedTimer(JitterIntervalSec(_intervalSec) * 1000);
            _uploadTimer.AutoReset = false;
            _uploadTimer.Elapsed += (sender, arguments) => { this.UploadIntervalElapsed(sender, arguments); };
        }

        /// <summary>
        /// A second call does nothing. Stopping the timer before InnerDispose keeps new ticks from
        /// reaching subclass state while it is torn down.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _uploadTimer.Stop();
                this.InnerDispose();
            }
        }

        /// <summary>
        /// Only stores the pair. It does not touch SendLogs or the timer, so uploads turn on only
        /// at the next ApplyPolicyAndProfile, and a null argument keeps them off there.
        /// </summary>
        public void SetOrgConfig(OrgInfoData orgInfo, ConfigData config)
        {
            lock (_configLock)
            {
                _orgInfo = orgInfo;
                _config = config;
            }
        }

        protected bool SendLogs
        {
            get
            {
                return _sendLogs;
            }
            private set
            {
                bool prev = _sendLogs;
                _sendLogs = value;
                if (value != prev)
                {
                    _logger.LogInfo("{0} beacon SendLogs changed: {1} => {2}", _beaconType, prev, value);
                }
            }
        }

        private void UploadIntervalElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                this.UploadIntervalElapsed();
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception while doing upload interval elapsed callback: {0}", ex);
            }
            finally
            {
                // The timer has AutoReset off, so this is the only re-arm after a tick; it runs
                // even when the callback throws, and stays stopped while SendLogs is false or
                // once Dispose has stopped it during this tick.
                _uploadTimer.Enabled = this.SendLogs && !_disposed;
            }
        }

        public string LogFileDirectory
        {
            get
            {
                return _path;
            }
        }

        /// <summary>
        /// Adds a uniform offset in [-base/3, base/3) using integer thirds, then raises the result
        /// to at least 60. Example: base 300 gives 200 to 399 seconds; base 60 gives 40 to 79, and
        /// anything below 60 becomes 60.
        /// </summary>
        private double JitterIntervalSec(double baseIntervalSec)
        {
            double jitteredInterval = baseIntervalSec + _rand.Next(0 - (int)(baseIntervalSec / 3), (int)(baseIntervalSec / 3));
            if (jitteredInterval < 60)
            {
                jitteredInterval = 60;
            }
            return jitteredInterval;
        }

        /// <summary>
        /// Order matters: the URL and interval change before the subclass sees the policy, and
        /// SendLogs is set last. A policy that turns uploads on still leaves them off until
        /// SetOrgConfig has set both values.
        /// </summary>
        public void ApplyPolicyAndProfile(SyncResponseData policy, RoamingDeviceProfileResponseData profile, bool newlyProvisionnedProfile)
        {
            if (policy == null)
            {
                return;
            }

            if (policy.BeaconConfig != null)
            {
                // The URL is replaced by the policy's value even when that is null;
                // WebRequest.Create then throws inside CanReachBeaconApi, and uploads are refused.
                _beaconApi = policy.BeaconConfig.APIUrl;

                // The comparison uses the value before jitter, so a repeated policy keeps the
                // current timer period. A value below 60 is stored as it is but still gives a
                // 60-second timer: 30 jitters to 20 to 39, which then becomes 60.
                if (_intervalSec != policy.BeaconConfig.SendLogsInterval)
                {
                    _uploadTimer.Interval = JitterIntervalSec(policy.BeaconConfig.SendLogsInterval) * 1000;
                    _intervalSec = policy.BeaconConfig.SendLogsInterval;
                }
            }

            bool nextSendLogs;
            this.NewPolicyReceived(policy, out nextSendLogs);
            OrgInfoData orgInfo;
            ConfigData config;
            lock (_configLock)
            {
                config = _config;
                orgInfo = _orgInfo;
            }
            this.SendLogs = nextSendLogs && config != null && orgInfo != null;
            _policy = policy;

            if (this.SendLogs != _uploadTimer.Enabled)
            {
                _uploadTimer.Enabled = this.SendLogs;
            }
        }

        /// <summary>
        /// Only a 200 response to the HEAD request counts as reachable. Any other returned status
        /// gives false. So does every exception, such as a null or malformed URL, a network
        /// failure, or an error status that HttpWebRequest raises as WebException. Each failure is
        /// logged at debug level.
        /// </summary>
        private bool CanReachBeaconApi()
        {
            bool ret = false;

            try
            {
                var req = (HttpWebRequest)WebRequest.Create(_beaconApi);
                req.Method = "HEAD";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        ret = true;
                    }
                    else
                    {
                        _logger.LogDebug("{0} beacon: failed to connect to beacon api - attempted to reach {1} and got {2}", _beaconType, _beaconApi, resp.StatusCode);
                    }
                    resp.Close();
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug("{0} beacon: failed to connect to beacon api - attempted to reach {1} and got {2}", _beaconType, _beaconApi, ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Returns false without sending when org or config data is missing, or when another batch
        /// holds _sendLogsLock, since TryEnter does not wait. It also returns false when the probe
        /// fails, or at the first file that fails; later files stay on disk for another run. An
        /// empty array still runs the probe and returns true.
        /// </summary>
        protected bool UploadLogFiles(String[] files)
        {
            OrgInfoData orgInfo = null;
            ConfigData config = null;
            lock (_configLock)
            {
                orgInfo = _orgInfo;
                config = _config;
            }
            if (orgInfo == null || config == null)
            {
                _logger.LogInfo("{0} beacon: no config or org data; upload aborted", _beaconType);
                return false;
            }

            if (!Monitor.TryEnter(_sendLogsLock))
            {
                _logger.LogDebug("{0} beacon: SendLogs: lock in use - waiting until next run", _beaconType);
                return false;
            }
            try
            {
                if (!CanReachBeaconApi())
                {
                    _logger.LogDebug("{0} beacon: Refusing to send logs - no connectivity to beacon api", _beaconType);
                    return false;
                }

                if (files.Length != 0)
                {
                    _logger.LogDebug("{0} beacon: sending logs", _beaconType);
                }
                else
                {
                    _logger.LogTrace("{0} beacon: sending logs", _beaconType);
                }

                foreach (string file in files)
                {
                    if (_orgInfo == null)
                    {
                        _logger.LogDebug("{0} beacon: could not load orginfo data when sending logs", _beaconType);
                        return false;
                    }
                    if (_config == null)
                    {
                        _logger.LogDebug("{0} beacon: could not load config data when sending logs", _beaconType);
                        return false;
                    }

                    if (!UploadAndDeleteLogFile(_logger, orgInfo.OrganizationId, config.DeviceId, _beaconApi, _beaconType, file))
                    {
                        _logger.LogDebug("{0} beacon: failed to upload {1}", _beaconType, file);
                        return false;
                    }
                }

                if (files.Length != 0)
                {
                    _logger.LogDebug("{0} beacon: finished sending logs", _beaconType);
                    return true;
                }
                else // quiet log
                {
                    _logger.LogTrace("{0} beacon: finished sending logs", _beaconType);
                    return true;
                }
            }
            finally
            {
                Monitor.Exit(_sendLogsLock);
            }
        }

        /// <summary>
        /// Success means the file is gone. Files over 2 MiB (2,097,152 bytes) and empty files are
        /// deleted without being sent and count as success. A sent file is deleted only after a 200
        /// response. A missing file, a non-200 status or a network error is logged, counted in
        /// failedLogUploads, and returns false with the file left in place.
        /// </summary>
        public static bool UploadAndDeleteLogFile(Logging logger, string orgId, string deviceId, string url, string type, string log)
        {
            string uploadFileName = String.Empty;

            try
            {
                long fileLength = new FileInfo(log).Length;
                if (fileLength > 2 * 1024 * 1024)
                {
                    logger.LogDebug("{0} is greater than 2MB - deleting", log);
                    File.Delete(log);
                    return true;
                }
                if (fileLength == 0)
                {
                    File.Delete(log);
                    return true;
                }

                DateTime lastModifiedTimestampUtc = File.GetLastWriteTimeUtc(log);
                uploadFileName = String.Format("{0}.{1}.{2}.log", orgId, deviceId, lastModifiedTimestampUtc.ToString("yyyy-MM-dd'T'HH:mm:ssZ"));

                // The "file" entry holds the local path; GetPostString swaps it for the file's
                // text and moves "filename" into that part's header.
                Dictionary<string, string> d = new Dictionary<string, string>()
                {
                    { "file", log },
                    { "filename", uploadFileName },
                    { "orgid", orgId },
                    { "deviceid", deviceId },
                    { "type", type}
                };

                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x", System.Globalization.NumberFormatInfo.InvariantInfo);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Method = "POST";
                String postString = GetPostString(d, boundary);
                byte[] postDataOctets = Encoding.UTF8.GetBytes(postString);
                req.ContentLength = postDataOctets.Length;
                using (Stream outputStream = req.GetRequestStream())
                {
                    outputStream.Write(postDataOctets, 0, postDataOctets.Length);
                }

                // HttpWebRequest throws for error statuses here, and other non-200 statuses are
                // turned into an exception below, so both end in the catch as failures.
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                HttpStatusCode s = resp.StatusCode;
                resp.Close();
                if (s != HttpStatusCode.OK)
                {
                    throw new Exception(String.Format("invalid response code thrown, got {0}", s));
                }
                logger.LogDebug("finished sending log {0} as {1}", log, uploadFileName);
                Metrics.RunLocked(() =>
                    {
                        Metrics.successfulLogUploads++;
                        // Adds the full multipart body length, headers and boundaries included,
                        // not just the file size.
                        Metrics.logBytesUploaded += (ulong)req.ContentLength;
                    }
                );
                File.Delete(log);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogDebug("{0} beacon: failed to send log file {1} as {2}", type, log, uploadFileName);
                logger.LogDebug(ex.Message);
                Metrics.RunLocked(() => { Metrics.failedLogUploads++; });
            }

            return false;
        }

        /// <summary>
        /// Requires a "filename" key, which is removed from d and used as the filename of the file
        /// part instead of being sent as its own field. Each remaining entry becomes one part, in
        /// the dictionary's enumeration order. The "file" part gets a text/plain content type and
        /// the whole text read from the path in its value. The closing boundary gets the trailing
        /// dashes.
        /// </summary>
        private static string GetPostString(IDictionary<string, string> d, String boundary)
        {
            boundary = "--" + boundary;

            StringBuilder sb = new StringBuilder();

            string outputFileName = d["filename"];
            d.Remove("filename");

            foreach (KeyValuePair<string, string> pair in d)
            {
                sb.AppendLine(boundary);
                sb.Append(String.Format("Content-Disposition: form-data; name=\"{0}\"", pair.Key));

                if (pair.Key.Equals("file"))
                {
                    sb.AppendLine(String.Format("; filename=\"{0}\"", outputFileName));
                    sb.AppendLine("Content-Type: text/plain");
                    sb.AppendLine();
                    sb.AppendLine(File.ReadAllText(pair.Value));
                }
                else
                {
                    // The first AppendLine ends the Content-Disposition line, and the second adds
                    // the blank line that separates headers from the value.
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
