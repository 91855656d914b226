/*
 * Uploads the files a TelemetryLogging instance writes into the probe beacon directory. Each timer
 * tick pauses telemetry writing, sends every file in the directory through UploadLogFiles, and
 * resumes writing if it had been running. The telemetry logger is supplied after construction
 * through SetTelemetryLogger, and ticks do nothing until it is set. Uploading follows the policy's
 * TelemetryConfig.ShouldSend. LoadTelemetryConfig builds a TelemetryConfig from the last sync
 * response and a local override file.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace Core
{
    public class TelemetryBeacon : BeaconBase
    {
        TelemetryLogging _telemetryLogger;

        public TelemetryBeacon(Logging logger, string orgInfoDir, string topLevelBeaconDirectory, bool initialEnableLogUpload, double uploadIntervalSec) :
            base(logger, orgInfoDir, topLevelBeaconDirectory, "probe", initialEnableLogUpload, uploadIntervalSec)
        {
            _telemetryLogger = null;
        }

        /// <summary>
        /// Uses the same pattern as LoadBeaconConfig. Sync errors are logged and skipped, while
        /// telemetry-config.json is merged second and its errors reach the caller.
        /// </summary>
        public static TelemetryConfig LoadTelemetryConfig(Logging logger, string configDir)
        {
            TelemetryConfig cfg = new TelemetryConfig();
            var syncLatestPath = Path.Combine(configDir, "sync-latest.json");
            if (File.Exists(syncLatestPath))
            {
                SyncResponseData syncResponse = null;
                try
                {
                    syncResponse = JSONHandler.SecureDeserialize<SyncResponseData>(File.ReadAllText(syncLatestPath));
                    if (syncResponse != null && syncResponse.TelemetryConfig != null)
                    {
                        cfg.MergeConfig(syncResponse.TelemetryConfig);
                    }
                    else
                    {
                        logger.LogDebug("latest sync on disk has no beacon config - {0}", JSONHandler.Serialize<SyncResponseData>(syncResponse));
                    }
                }
                catch (Exception e)
                {
                    logger.LogDebug("Error reading latest sync from {0}: {1}", syncLatestPath, e.Message);
                }
            }
            else
            {
                logger.LogTrace("no telemetry config from sync");
            }

            var telemetryConfigPath = Path.Combine(configDir, "telemetry-config.json");
            if (File.Exists(telemetryConfigPath))
            {
                var tcfg = JSONHandler.Deserialize<TelemetryConfig>(File.ReadAllText(telemetryConfigPath));
                cfg.MergeConfig(tcfg);
            }

            return cfg;
        }

        public void SetTelemetryLogger(TelemetryLogging telemetry)
        {
            _telemetryLogger = telemetry;
        }

        protected override void UploadIntervalElapsed()
        {
            if (_telemetryLogger == null)
            {
                return;
            }
            if (!this.SendLogs)
            {
                return;
            }

            // Captured before stopping, so the finally block restarts writing only if it was on.
            // The restart also runs after the early return for an empty directory and after an
            // exception.
            bool telemetryWasEnabled = _telemetryLogger.WriteEnabled;

            try
            {
                if (telemetryWasEnabled)
                {
                    _logger.LogDebug("{0} beacon: suspending telemetry logging for log upload", _beaconType);
                    _telemetryLogger.StopLogging();
                }

                // Upload all produced files on schedule
                string[] files = Directory.GetFiles(_path);
                if (files.Length == 0)
                {
                    return;
                }

                base.UploadLogFiles(files);
            }
            catch (Exception ex)
            {
                _logger.LogError("{0} beacon: exception while uploading telemetry (probe) files: {1}", _beaconType, ex);
            }
            finally
            {
                if (telemetryWasEnabled) // only restart telemetry logging if it was working at the start of the upload interval
                {
                    _logger.LogDebug("{0} beacon: resuming telemetry after log upload", _beaconType);
                    _telemetryLogger.StartLogging();
                }
            }
        }

        /// <summary>
        /// Telemetry writing is left alone here, and only uploading follows the policy.
        /// </summary>
        protected override void NewPolicyReceived(SyncResponseData policy, out bool enableLogUpload)
        {
            enableLogUpload = false;
            if (policy != null)
            {
                enableLogUpload = policy.TelemetryConfig != null && policy.TelemetryConfig.ShouldSend;
            }
        }

        protected override void InnerDispose()
        {

        }
    }
}
