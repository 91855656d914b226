/*
 * Uploads the service log written by a RotatingFileLogAppender. The policy decides both whether
 * the appender writes and whether files are sent. Each timer tick forces a rotation, and the
 * appender's rotation event then passes the rotated files to UploadLogFiles in numeric order.
 * Regular, unforced rotations are not uploaded. LoadBeaconConfig separately builds a BeaconConfig
 * from the last sync response and a local override file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace Core
{
    public class ServiceBeacon : BeaconBase
    {
        private readonly RotatingFileLogAppender _beaconAppender;
        private bool _writeLogs;

        public ServiceBeacon(Logging logger, string orgInfoDir, string beaconDir, RotatingFileLogAppender beaconAppender, bool initialWriteLogs, bool initialSendLogs, double sendLogsIntervalSec) :
            base(logger, orgInfoDir, beaconDir, "service", initialSendLogs, sendLogsIntervalSec)
        {
            // If the appender is null the object is left half set up; NewPolicyReceived and
            // InnerDispose then leave the appender out.
            if (beaconAppender == null)
            {
                logger.LogError("Unable able to properly initialize servicebeacon beacuse beaconAppender is null.");
                return;
            }
            _beaconAppender = beaconAppender;
            _beaconAppender.Enabled = initialWriteLogs;
            _beaconAppender.FileRotationOccurredEvent += FileRotationOccurred;
        }

        /// <summary>
        /// Both files are optional. The sync response is read first, and any read or parse error
        /// there is logged and skipped. beacon-config.json is merged second and is not wrapped in a
        /// try, so its errors reach the caller.
        /// </summary>
        public static BeaconConfig LoadBeaconConfig(Logging logger, string configDir)
        {
            BeaconConfig cfg = new BeaconConfig();
            var syncLatestPath = Path.Combine(configDir, "sync-latest.json");
            if (File.Exists(syncLatestPath))
            {
                try
                {
                    SyncResponseData syncResponse = JSONHandler.SecureDeserialize<SyncResponseData>(File.ReadAllText(syncLatestPath));
                    if (syncResponse != null && syncResponse.BeaconConfig != null)
                    {
                        cfg.MergeConfig(syncResponse.BeaconConfig);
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
                logger.LogTrace("no beacon config from sync");
            }

            var beaconConfigPath = Path.Combine(configDir, "beacon-config.json");
            if (File.Exists(beaconConfigPath))
            {
                var bcfg = JSONHandler.Deserialize<BeaconConfig>(File.ReadAllText(beaconConfigPath));
                cfg.MergeConfig(bcfg);
            }

            return cfg;
        }

        protected override void NewPolicyReceived(SyncResponseData policy, out bool enableLogUpload)
        {
            enableLogUpload = false;
            if (policy != null)
            {
                enableLogUpload = policy.BeaconConfig != null && policy.BeaconConfig.SendLogs;

                // Writing is turned on whenever sending is, since uploads only pick up files the
                // appender has rotated. A null policy leaves _writeLogs at its previous value.
                _writeLogs = policy.BeaconConfig != null && (policy.BeaconConfig.WriteLogs || policy.BeaconConfig.SendLogs);
            }
            if (_beaconAppender != null)
            {
                _beaconAppender.Enabled = this._writeLogs;
            }
        }

        /// <summary>
        /// This only triggers the rotation. The upload runs in FileRotationOccurred, which acts
        /// only on forced rotations.
        /// </summary>
        protected override void UploadIntervalElapsed()
        {
            _logger.LogDebug("{0} beacon: forcing file rotation for upload", _beaconType);
            if (this.SendLogs)
            {
                _beaconAppender.ForceFileRotation();
            }
        }

        private void FileRotationOccurred(RotatingFileLogAppender appender, string[] rotatedFiles, bool rotationWasForced)
        {
            if (!this.SendLogs)
            {
                return;
            }

            if (!rotationWasForced)
            {
                return; // don't bother uploading on regular rotation periods
            }

            if (appender != _beaconAppender)
            {
                return;
            }

            // send only files ending in a numeric extension, sorted in numerical order
            if (rotatedFiles.Length == 0)
            {
                return;
            }

            // Only names whose last dot-separated part parses as an int are kept, keyed by that
            // number, so a later file with the same number replaces an earlier one. Example:
            // svc.log.3, svc.log and svc.log.1 keep 1 and 3 and skip svc.log. With no numeric
            // names the bounds stay MaxValue and MinValue, the loop below adds nothing, and an
            // empty array is passed on.
            var fileNumDict = new Dictionary<int, string>();

            int smallest = Int32.MaxValue;
            int largest = Int32.MinValue;
            foreach (var f in rotatedFiles)
            {
                var tokens = f.Split('.');
                if (tokens.Length == 0)
                    continue;

                var ext = tokens[tokens.Length - 1];
                int num;
                if (Int32.TryParse(ext, out num))
                {
                    fileNumDict[num] = f;
                    if (num > largest)
                    {
                        largest = num;
                    }
                    if (num < smallest)
                    {
                        smallest = num;
                    }
                }
            }

            List<string> orderedList = new List<string>(fileNumDict.Count);
            // Walking every integer from smallest to largest gives ascending order: for 1 and 3 it
            // visits 1, 2 and 3 and adds two files.
            for (int i = smallest; i <= largest; i++)
            {
                if (fileNumDict.ContainsKey(i))
                    orderedList.Add(fileNumDict[i]);
            }

            _logger.LogDebug("{0} beacon: rotation complete, preparing to upload {1} files", _beaconType, orderedList.Count);

            // Files that fail to upload remain on disk, and nothing here retries them.
            base.UploadLogFiles(orderedList.ToArray());
        }

        /// <summary>
        /// Unhooks the rotation handler so the appender no longer calls into a disposed beacon.
        /// </summary>
        protected override void InnerDispose()
        {
            if (_beaconAppender != null)
            {
                _beaconAppender.FileRotationOccurredEvent -= FileRotationOccurred;
            }
        }
    }
}
