/*
 * Registers this device with a cloud roaming-device API and keeps the resulting device identity
 * cached in Config.json under the working directory. The constructor sets up a watcher on
 * OrgInfo.json and two WorkThreads. Start queues workthread_StartRegistration on the first thread.
 * That method loads and validates the org info, then tries the cached config in secured form and
 * then in plain form. It verifies the cached config, or creates or looks up the device over
 * ITransport, writes the config back in secured form, and retries with a growing delay on failure.
 * Once a config is accepted, it is stored with the org info in fields, and the second thread calls
 * each deviceRegistrationCompleted subscriber.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using System.Collections.Generic;

namespace Core {
    public class DeviceRegistration {
        const int DefaultTimerInterval = 10000;
        /// <summary>
        /// Sent as the api-key query parameter on every request and masked as "***" before URLs are
        /// logged.
        /// </summary>
        private const string ApiKey = "YOUR_API_KEY";
        private readonly ILogging _logger;
        private readonly ITransport _transport;
        private readonly string _orgInfoFilePath;
        private readonly string _configFilePath;
        /// <summary>
        /// Watches only OrgInfo.json. Raising is switched on only while the org info is missing or
        /// invalid, and switched off again by the first event handled.
        /// </summary>
        private readonly FileSystemWatcher _fileSystemWatcher;
        private readonly string _anyConnectVersion;
        /// <summary>
        /// Fetched once in the constructor. It is sent as deviceKey when creating a device and when
        /// looking one up by key.
        /// </summary>
        private readonly string _deviceKey;
        private readonly OrgMigrator _orgMigrator;

        private readonly string _userAgent;
        private readonly IServiceRestarter _restarter;

        /// <summary>
        /// Null until a valid OrgInfo.json has been read. Once set, it is not re-read for the life
        /// of this instance.
        /// </summary>
        private OrgInfoData _validatedOrgInfo = null;
        /// <summary>
        /// Set only when registration completes. With _validatedOrgInfo also set, Start and
        /// workthread_StartRegistration return at once.
        /// </summary>
        private ConfigData _validatedConfig = null;

        private readonly IDeviceKeyProvider _deviceKeyProvider;

        /// <summary>
        /// Serializes Start and Stop so the IsAlive checks and the thread Start/Stop calls cannot
        /// interleave.
        /// </summary>
        private readonly object _registrationLock = new object();
        /// <summary>
        /// Runs registration, verification and every retry task, so those steps happen one at a
        /// time on this thread.
        /// </summary>
        public readonly WorkThread _workthread;
        /// <summary>
        /// Separate thread for the completion callbacks, so subscriber code does not run on the
        /// registration thread.
        /// </summary>
        public readonly WorkThread _workthreadForRegistrationSucceeded;

        /// <summary>
        /// While true, OrgInfo.json events are ignored rather than scheduling a retry.
        /// </summary>
        private bool _paused = false;

        private string _workingDir;

        /// <summary>
        /// Counts consecutive failed registration passes for the retry delay. It is capped at 10
        /// and reset to 0 when a config is accepted.
        /// </summary>
        private int _registrationErrorCount = 0;

        /// <summary>
        /// Cleared at the start of every ContinueVerify call. It is set true only when a
        /// verification with orgMigrationRegistrationPending succeeds.
        /// </summary>
        public bool _orgMigrationRegistrationCompleted = false;

        public delegate void DeviceRegistrationCompleted(OrgInfoData orgData, ConfigData configData);

        public event DeviceRegistrationCompleted deviceRegistrationCompleted;

        /// <summary>
        /// Only prepares state: no network call is made and neither thread is started until Start.
        /// </summary>
        public DeviceRegistration(ILogging logger, string workingDir, ITransport transport, OrgMigrator migrator, IDeviceKeyProvider deviceKeyProvider, string anyConnectVersion, IServiceRestarter restarter) {
            _workingDir = workingDir;
            _logger = new LogWrapper(logger, "Device Registration: ");
            _orgInfoFilePath = Path.Combine(workingDir, "OrgInfo.json");
            _configFilePath = Path.Combine(workingDir, "Config.json");
            _validatedConfig = null;
            _validatedOrgInfo = null;
            _anyConnectVersion = anyConnectVersion;
            _deviceKeyProvider = deviceKeyProvider;
            _transport = transport;
            _registrationErrorCount = 0;
            // Receives the unwrapped logger, so its messages carry no "Device Registration: "
            // prefix.
            _deviceKey = _deviceKeyProvider.GetDeviceKey(logger, workingDir);
            _logger.LogInfo("Using device_name {0}", _deviceKey);
            _orgMigrator = migrator;
            _restarter = restarter;
            // FileSystemWatcher starts with EnableRaisingEvents false, so no events arrive until
            // workthread_StartRegistration finds the org info missing or invalid.
            _fileSystemWatcher = new FileSystemWatcher(workingDir, "OrgInfo.json");
            _fileSystemWatcher.Created += new FileSystemEventHandler(orgInfoFileEventOccurred);
            _fileSystemWatcher.Changed += new FileSystemEventHandler(orgInfoFileEventOccurred);
            this._workthread = new WorkThread(_logger, "device registration thread");
            this._workthreadForRegistrationSucceeded = new WorkThread(_logger, "device registration Succeeded thread");

            string runtimeVersion, frameworkVersion;
            DotNetVersionCheck.GetDotNetFrameworkVersion(out runtimeVersion, out frameworkVersion);
            // Yields a string like "Win-ERC/<FullVersion> (Windows) .Net/<frameworkVersion>", sent
            // on every GET and POST. Only the framework version from the check is used.
            _userAgent = String.Format("Win-ERC/{0} (Windows) .Net/{1}", VersionInfo.FullVersion, frameworkVersion);
        }

        /// <summary>
        /// Runs on the watcher's thread rather than the work thread. It only queues the
        /// registration attempt on _workthread, with a 1000 ms delay.
        /// </summary>
        private void orgInfoFileEventOccurred(object sender, FileSystemEventArgs e) {
            _logger.LogInfo("File change detected for {0}", _orgInfoFilePath);
            if (_paused) {
                _logger.LogDebug("paused, will continue with registration on resume");
                return;
            }
            this._workthread.ScheduleTask(() => {
                workthread_StartRegistration();
            }, "retry registration after orgInfo update", 1000);

            // disable subsequent events
            _fileSystemWatcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Returns true on every path. The first check reads the validated fields without the lock,
        /// so an already-registered instance returns without touching the threads.
        /// </summary>
        public bool Start() {
            if (_validatedOrgInfo != null && _validatedConfig != null) {
                _logger.LogDebug("already registered...");
                return true;
            }
            lock (_registrationLock) {
                // A live work thread means registration was already started, so starting the
                // threads again or queuing a second pass is skipped.
                if (_workthread.IsAlive) {
                    return true;
                }
                _logger.LogInfo("Device registration starting...");
                // Both threads are started before any task is queued, so the completion task
                // scheduled later has a running thread.
                _workthread.Start();
                _workthreadForRegistrationSucceeded.Start();
                _workthread.ScheduleTask(() => {
                    workthread_StartRegistration();
                }, "start registration");
                return true;
            } // lock
        }

        /// <summary>
        /// Validated org info and config are left in place, so a later Start after a completed
        /// registration returns at once without restarting the threads.
        /// </summary>
        public void Stop() {
            lock (_registrationLock) {
                // Events are disabled first so a file change arriving during shutdown cannot queue
                // work onto a thread that is stopping.
                _fileSystemWatcher.EnableRaisingEvents = false;
                if (_workthread.IsAlive) {
                    _workthread.Stop();
                }
                if (_workthreadForRegistrationSucceeded.IsAlive) {
                    _workthreadForRegistrationSucceeded.Stop();
                }
            } // lock
        }

        /// <summary>
        /// With orgMigrationRegistrationPending set, a failed verification is retried every 30000 ms on
        /// the work thread until it succeeds, and success sets _orgMigrationRegistrationCompleted.
        /// </summary>
        public void ContinueVerify(ConfigData config, string configFilePath, OrgInfoData orgInfo, bool
                restartOnSuccess, out bool success, bool orgMigrationRegistrationPending) {
            // Only serves as the out target for the rescheduled call below. That call's result is
            // not read anywhere.
            bool succeeded;
            success = false;
            // Only read when VerifyDevice has run and overwritten it, since every use sits inside
            // the config != null branch.
            bool deviceNotFound = true;
            bool commsFailed = false;
            _orgMigrationRegistrationCompleted = false;
            if (config != null) {
                // VerifyDevice reports commsFailed for an empty response. The log lines below are
                // written only when the server actually answered.
                success = VerifyDevice(config, out deviceNotFound, out commsFailed, orgInfo);
                if (!success && !commsFailed) {
                    if (deviceNotFound) {
                        _logger.LogInfo(
                            "ContinueVerify: device id '{0}' not found during verification",
                            config.DeviceId);
                    } else {
                        _logger.LogInfo(
                            "ContinueVerify: device failed verification: DeviceId '{0}' OriginId '{1}' ProfileHost '{2}'",
                            config.DeviceId,
                            config.OriginId,
                            config.ProfileHost);
                    }
                }
                // Without a pending migration the call ends here, and the result reaches the
                // caller only through success.
                if (orgMigrationRegistrationPending) {
                    if (success) {
                        _orgMigrationRegistrationCompleted = true;
                        return;
                    }
                    // Reads _validatedOrgInfo, so this path requires the local org info to have
                    // been validated already.
                    _logger.LogDebug("Starting ContinueVerify for org move of {0} TO: {1}", _validatedOrgInfo.OrganizationId, orgInfo.OrganizationId);
                    succeeded = false;
                    // The same arguments are queued again with a 30000 ms delay. Meanwhile this
                    // call has already returned success false to its caller.
                    _workthread.ScheduleTask(() => {
                            this.ContinueVerify(config, configFilePath, orgInfo, restartOnSuccess, out succeeded, orgMigrationRegistrationPending);
                        }, "ContinueVerify", 30000);

                }
            }
        }

        /// <summary>
        /// One registration pass, meant to run on _workthread. Each exit either completes
        /// registration, waits for OrgInfo.json, or queues another pass.
        /// </summary>
        public void workthread_StartRegistration() {
            if (_validatedConfig != null && _validatedOrgInfo != null) {
                _logger.LogDebug("workthread_StartRegistration called but nothing to do");
                return;
            }

            // make sure org info exists
            if (_validatedOrgInfo == null) {
                OrgInfoData orgInfo = null;
                bool fileInvalid = false;
                // fileInvalid starts true in both branches. It becomes false only when the file
                // both deserializes and passes Validate.OrgInfo.
                if (!File.Exists(_orgInfoFilePath)) {
                    fileInvalid = true;
                } else {
                    fileInvalid = true;
                    try {
                        orgInfo = JSONHandler.Deserialize<OrgInfoData>(File.ReadAllText(_orgInfoFilePath));
                        fileInvalid = !Validate.OrgInfo(_logger, orgInfo);
                    } catch (Exception e) {
                        _logger.LogWarn("Exception occurred while trying to deserialize {0}; the file may have been corrupted.\n{1}",
                            _orgInfoFilePath, e);
                    }
                }

                if (fileInvalid) {
                    _logger.LogInfo("{0} is either missing or invalid; waiting for it to change before registering...",
                        _orgInfoFilePath);
                    // FileSystemWatcher-related
                    _fileSystemWatcher.EnableRaisingEvents = true;
                    // Besides the watcher, another pass is queued with no delay argument, so org
                    // info can still be picked up without a file event.
                    _workthread.ScheduleTask(() => {
                        workthread_StartRegistration();
                    }, "start registration");
                    return;
                } else {
                    _validatedOrgInfo = orgInfo;
                }
            }

            // introduce some state vars for clarity
            bool gotLocalConfig = false;
            // Set only when the secured form parsed and validated. Such a config is used now and
            // verified in the background.
            bool haveValidatedConfig = false;
            // True when the config must be written back in secured form: a plain cached config
            // that passed verification, or a fresh registration.
            bool needToSaveSecured = false;

            ConfigData config = null;
            if (File.Exists(_configFilePath)) {
                try {
                    // The secured form is tried first. DeviceId is upper-cased before validation,
                    // so case differences in the cached id are ignored.
                    config = JSONHandler.SecureDeserialize<ConfigData>(File.ReadAllText(_configFilePath));
                    config.DeviceId = config.DeviceId.ToUpperInvariant();
                    if (Validate.Config(_logger, config)) {
                        _logger.LogDebug("Using secured cached {0} - will start before verifying",
                            _configFilePath);
                        gotLocalConfig = true;
                        haveValidatedConfig = true;
                    } else {
                        _logger.LogDebug("Could not validate cached {0} - will reregister",
                            _configFilePath);
                        // A secured file that parses but fails validation is dropped without
                        // trying the plain form. The fallback below runs only when secure
                        // deserialization throws.
                        config = null;
                    }
                } catch (Exception e1) {
                    try {
                        // Plain JSON fallback. A valid plain config is not trusted yet: it must
                        // pass the synchronous verification below before it is used and rewritten
                        // in secured form.
                        config = JSONHandler.Deserialize<ConfigData>(File.ReadAllText(_configFilePath));
                        config.DeviceId = config.DeviceId.ToUpperInvariant();
                        if (Validate.Config(_logger, config)) {
                            gotLocalConfig = true;
                            needToSaveSecured = true;
                            _logger.LogDebug("Using unsecured cached {0} - will verify before starting",
                                _configFilePath);
                        } else {
                            _logger.LogWarn("Exception occurred while trying to deserialize secured {0}; the file may have been corrupted.\n{1}",
                                _configFilePath, e1);
                            config = null;
                        }
                    } catch (Exception e2) {
                        _logger.LogWarn("Exception occurred while trying to deserialize unsecured {0}; the file may have been corrupted.\n{1}", _configFilePath, e2);
                    }
                }
            }

            /* Test driver for 0x200C,0x300C fail scenarios */
            if (config != null && Core.Flags.GetFlags(_logger).dumpTestConfigFiles) {
                String jsonStringOld = JSONHandler.Serialize<ConfigData>(config);
                // Round-tripping through JSON gives independent copies, so changing DeviceId on a
                // copy leaves config itself untouched.
                ConfigData configOld = JSONHandler.Deserialize<ConfigData>(jsonStringOld);
                ConfigData configOldBadDeviceId = JSONHandler.Deserialize<ConfigData>(jsonStringOld);
                ConfigData configOldBadDeviceIdValue = JSONHandler.Deserialize<ConfigData>(jsonStringOld);
                configOldBadDeviceId.DeviceId = "MAERRYHADALITTELAMB";
                configOldBadDeviceIdValue.DeviceId = "0000000000000000";

                String jsonStringNewGood = JSONHandler.Serialize<ConfigData>(configOld);
                String jsonStringNew = JSONHandler.SecureSerialize<ConfigData>(configOld);
                String jsonStringOldBadDeviceId = JSONHandler.Serialize<ConfigData>(configOldBadDeviceId);
                String jsonStringNewBadDeviceId = JSONHandler.SecureSerialize<ConfigData>(configOldBadDeviceId);
                String jsonStringOldBadDeviceIdValue = JSONHandler.Serialize<ConfigData>(configOldBadDeviceIdValue);
                String jsonStringNewBadDeviceIdValue = JSONHandler.SecureSerialize<ConfigData>(configOldBadDeviceIdValue);

                try {
                    _logger.LogInfo("Writing config to {0} using secured json", (_configFilePath + ".old.good"));
                    File.WriteAllText((_configFilePath + ".old.good"), jsonStringNewGood);
                } catch (Exception e) {
                    _logger.LogWarn("exception while writing {0}: {1}", (_configFilePath + ".old.good"), e);
                }
                try {
                    _logger.LogInfo("Writing config to {0} using secured json", (_configFilePath + ".old.bad-deviceid-format"));
                    File.WriteAllText((_configFilePath + ".old.bad-deviceid-format"), jsonStringOldBadDeviceId);
                } catch (Exception e) {
                    _logger.LogWarn("exception while writing {0}: {1}", (_configFilePath + ".old.bad-deviceid-format"), e);
                }
                try {
                    _logger.LogInfo("Writing config to {0} using secured json", (_configFilePath + ".old.bad-deviceid-value"));
                    File.WriteAllText((_configFilePath + ".old.bad-deviceid-value"), jsonStringOldBadDeviceIdValue);
                } catch (Exception e) {
                    _logger.LogWarn("exception while writing {0}: {1}", (_configFilePath + ".old.bad-deviceid-value"), e);
                }
                try {
                    _logger.LogInfo("Writing config to {0} using secured json", (_configFilePath + ".new.good"));
                    File.WriteAllText((_configFilePath + ".new.good"), jsonStringNew);
                } catch (Exception e) {
                    _logger.LogWarn("exception while writing {0}: {1}", (_configFilePath + ".new.good"), e);
                }
                try {
                    _logger.LogInfo("Writing config to {0} using secured json", (_configFilePath + ".new.bad-deviceid-format"));
                    File.WriteAllText((_configFilePath + ".new.bad-deviceid-format"), jsonStringNewBadDeviceId);
                } catch (Exception e) {
                    _logger.LogWarn("exception while writing {0}: {1}", (_configFilePath + ".new.bad-deviceid-format"), e);
                }
                try {
                    _logger.LogInfo("Writing config to {0} using secured json", (_configFilePath + ".new.bad-deviceid-value"));
                    File.WriteAllText((_configFilePath + ".new.bad-deviceid-value"), jsonStringNewBadDeviceIdValue);
                } catch (Exception e) {
                    _logger.LogWarn("exception while writing {0}: {1}", (_configFilePath + ".new.bad-deviceid-value"), e);
                }
            }

            // Only a config that validated reaches here, from either the secured or the plain
            // path.
            if (gotLocalConfig) {
                if (haveValidatedConfig) {
                    _logger.LogDebug("Verifying cached secured {0} in background",
                        _configFilePath);
                    bool succeeded = false;
                    // The secured config is accepted immediately and verified later on the work
                    // thread. That later result does not change this pass, and with
                    // orgMigrationRegistrationPending false it is not retried.
                    _workthread.ScheduleTask(() => {
                        this.ContinueVerify(config, _configFilePath, _validatedOrgInfo, true,
                            out succeeded, false);
                    }, "Verify configurtion");
                } else {
                    _logger.LogDebug("Verifying cached unsecured {0} before starting",
                        _configFilePath);
                    // The plain config is verified synchronously, and only a successful result
                    // keeps it.
                    bool succeeded = false;

                    // Bit 1 of failOrgMigrateOnVerify skips verification entirely, so succeeded
                    // stays false and the cached config is dropped whether or not the migration
                    // file exists. For example, with flag value 1 the device always re-registers
                    // here.
                    if((Core.Flags.GetFlags(_logger).failOrgMigrateOnVerify & 1) != 0)
                    {
                        // skip the call to ContinueVerify() in the org migrate case
                        if(_orgMigrator.ToOrgInfoFileExists())
                        {
                            succeeded = false;
                        }
                    }
                    else
                    {
                        this.ContinueVerify(config, _configFilePath, _validatedOrgInfo, false,
                            out succeeded, false);
                    }

                    // always zero out succeeded here in org migrate case to get bad flows
                    if((Core.Flags.GetFlags(_logger).failOrgMigrateOnVerify & 2) != 0)
                    {
                        if(_orgMigrator.ToOrgInfoFileExists())
                        {
                            succeeded = false;
                        }
                    }

                    // A config that failed verification is not used; the device registers anew.
                    if (!succeeded) {
                        config = null;
                        needToSaveSecured = false;
                    }
                }
            }

            // if still no local config, contact cloud
            if (config == null) {
                // Creates the device in the cloud, or on a 409 conflict looks up the existing one
                // by device key. It returns null on any failure.
                ConfigData registeredConfig = RegisterDevice();
                if (registeredConfig == null) {
                    _logger.LogWarn("Device registration failed");
                } else {
                    _logger.LogWarn("Device registration succeeded");
                    config = registeredConfig;
                    needToSaveSecured = true;
                }
            }
            // A write failure is only logged. The in-memory config is still used, and the next
            // start would read the older file again.
            if (needToSaveSecured) {
                String jsonString = JSONHandler.SecureSerialize<ConfigData>(config);
                try {
                    _logger.LogInfo("Writing config to {0} using secured json", _configFilePath);
                    File.WriteAllText(_configFilePath, jsonString);
                } catch (Exception e) {
                    _logger.LogWarn("exception while writing {0}: {1}", _configFilePath, e);
                }
            }
            // A null config here means no usable cached config and no successful registration, so
            // another pass is queued with backoff.
            if (config == null) {
                _registrationErrorCount++;
                //will be 30 sec at 1, 60 at 2, 90 at 3 ... and 300 for all greater than 10
                if (_registrationErrorCount > 10) {
                    _registrationErrorCount = 10;
                }
                // Delay is 30000 ms per error: count 3 gives 15000 * 6 = 90000 ms, logged as 90
                // sec, and the cap of 10 limits it to 300000 ms.
                double errorCountAssessedInterval = 15000 * (2 * _registrationErrorCount);
                _logger.LogDebug(
                    "device registration/verification will retry in {0} sec",
                    errorCountAssessedInterval / 1000);
                _workthread.ScheduleTask(() => {
                    this.workthread_StartRegistration();
                }, "retry validation after timer", errorCountAssessedInterval);
                return;
            }

            _logger.LogInfo("device registration completed");

            _validatedConfig = config;
            // Upper-cased again because a config returned by RegisterDevice did not pass through
            // the upper-casing applied to cached files.
            _validatedConfig.DeviceId = _validatedConfig.DeviceId.ToUpperInvariant();
            _registrationErrorCount = 0;
            // Completion is handed to the second thread, so subscriber callbacks do not delay the
            // registration thread.
            this._workthreadForRegistrationSucceeded.ScheduleTask(() => {
                this.workthread_RegistrationSucceeded();
            }, "complete registration");
        }

        /// <summary>
        /// Copies the event delegate into a local before iterating, so a subscribe or unsubscribe
        /// during the loop does not change the list being called. Each subscriber is invoked
        /// separately, so one that throws is logged and the rest still run.
        /// </summary>
        private void workthread_RegistrationSucceeded()
        {
            if (this.deviceRegistrationCompleted != null)
            {
                DeviceRegistrationCompleted deviceRegistrationCompletedDelegate = this.deviceRegistrationCompleted;
                foreach (DeviceRegistrationCompleted d in deviceRegistrationCompletedDelegate.GetInvocationList())
                {
                    try
                    {
                        d(this._validatedOrgInfo, this._validatedConfig);
                    }
                    catch(Exception e)
                    {
                        this._logger.LogError("exception when calling deviceRegistrationCompleted on registered delegate: {0}", e);
                    }
                }
            }
        }

        /// <summary>
        /// With missing org info or config it returns false and leaves both flags false, so
        /// ContinueVerify logs it as a failed verification rather than a communication failure.
        /// </summary>
        private bool VerifyDevice(
                ConfigData config,
                out bool notFound,
                out bool commsFailed,
                OrgInfoData localOrgInfo) {
            bool success = false;
            notFound = false;
            commsFailed = false;

            if (localOrgInfo == null) {
                _logger.LogWarn("VerifyDevice: can not verify a device without org data");
            } else if (config == null) {
                _logger.LogError("VerifyDevice: can not verify a device without config; can not proceed");
            } else {
                success = this.CloudApiVerifyDevice(localOrgInfo, config, out notFound, out commsFailed);
            }

            return success;
        }

        /// <summary>
        /// A create response that fails Validate.Config is treated like no response. The lookup
        /// fallback runs only when CloudApiCreateDevice reported a 409 conflict.
        /// </summary>
        private ConfigData RegisterDevice() {
            bool conflict = false;
            ConfigData config = this.CloudApiCreateDevice(_validatedOrgInfo, out conflict);
            if (config != null && !Validate.Config(_logger, config)) {
                _logger.LogInfo("device registration produced invalid config");
                config = null;
            }

            if (config == null) {
                if (conflict) {
                    bool notFound = false;
                    _logger.LogInfo("device registration failed due to device key conflict; looking up existing registration details...");
                    // The lookup goes by this machine's _deviceKey and returns the identifiers the
                    // cloud already holds for it.
                    config = this.CloudApiGetDevice(_validatedOrgInfo, out notFound);
                    if (config != null && !Validate.Config(_logger, config)) {
                        _logger.LogError("device lookup produced invalid config");
                        config = null;
                    }
                    if (notFound) {
                        _logger.LogError(
                            "could not find device named {0} in org {1}",
                            _deviceKey,
                            _validatedOrgInfo.OrganizationId);
                    }
                } else {
                    _logger.LogInfo("device registration failed for unknown reason");
                }
            }
            return config;
        }

        /// <summary>
        /// Looks the device up by the cached DeviceId. An empty body sets commsFailure, while a
        /// body with an error code, or one that throws while parsing, returns false without it.
        /// </summary>
        private bool CloudApiVerifyDevice(OrgInfoData orgData, ConfigData config,
                out bool deviceNotFound, out bool commsFailure) {
            deviceNotFound = false;
            commsFailure = false;
            ITransport transport = _transport;
            String url = Endpoint.ApiRoot + String.Format("organizations/{0}/roamingdevices/lookup?api-key={1}&deviceKey={2}&userId={3}&fingerprint={4}&platform=Windows",
                Uri.EscapeDataString(orgData.OrganizationId),
                Uri.EscapeDataString(ApiKey),
                Uri.EscapeDataString(config.DeviceId),
                Uri.EscapeDataString(orgData.UserId),
                Uri.EscapeDataString(orgData.Fingerprint)
            );
            _logger.LogDebug("Sending GET to " + url.Replace(Uri.EscapeDataString(ApiKey), "***"));
            Dictionary<String, String> headersOnlyIfWanted = null;
            String respString = null;
            bool apiSuccess = transport.SendWebGET(url, true, _userAgent, out headersOnlyIfWanted, out respString);
            if (String.IsNullOrEmpty(respString)) {
                // communications failure
                _logger.LogDebug("no or empty response received");
                commsFailure = true;
                return false;
            } else {
                try {
                    _logger.LogDebug("received response: {0}",
                        respString);
                    RoamingDeviceLookupResponseData regResponse = JSONHandler.Deserialize<RoamingDeviceLookupResponseData>(respString);
                    if (regResponse != null) {
                        // A body that parses but comes from a failed call, or fails validation,
                        // falls to the error branch. There a 404 code marks the device as not
                        // found.
                        if (apiSuccess && Validate.DeviceLookupResponse(_logger, regResponse)) {
                            ConfigData cloudConfig = new ConfigData();
                            cloudConfig.DeviceId = regResponse.DeviceId;
                            cloudConfig.OriginId = regResponse.OriginId;
                            cloudConfig.ProfileHost = regResponse.ProfileHostname;
                            // DeviceId and OriginId are compared case-insensitively, so cached
                            // "ab12" matches cloud "AB12". ProfileHost is not compared.
                            if (config.DeviceId.ToUpperInvariant() != cloudConfig.DeviceId.ToUpperInvariant()) {
                                return false;
                            }
                            if (config.OriginId.ToUpperInvariant() != cloudConfig.OriginId.ToUpperInvariant()) {
                                return false;
                            }
                            return true; //all good
                        } else {
                            deviceNotFound = (404 == regResponse.Code);
                            if (!String.IsNullOrEmpty(regResponse.Error)) {
                                _logger.LogWarn("failed to lookup device id by device id ({0}).  Api error: {1} {2}: '{3}'",
                                    config.DeviceId,
                                    regResponse.Code,
                                    regResponse.Error ?? String.Empty,
                                    regResponse.CodeText ?? String.Empty
                                );
                            } else {
                                _logger.LogWarn("failed to lookup device id by device id {0}",
                                    config.DeviceId
                                );
                            }
                        }
                    }
                } catch (Exception e) {
                    // Ends in the final return false with commsFailure still false.
                    _logger.LogWarn("Exception while deserializing verification response for device id ({0}); there was likely a problem with the communication channel.  Verification will be reattempted later.\n{1}",
                        config.DeviceId,
                        e);
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the POST body by hand. userId and organizationId are appended without quotes, so
        /// they must already be valid JSON values such as numbers. Conflict is set only when the
        /// transport reports a JSON reply carrying code 409.
        /// </summary>
        private ConfigData CloudApiCreateDevice(OrgInfoData orgData, out bool conflict) {
            conflict = false;
            ITransport transport = _transport;
            string displayName = _deviceKeyProvider.GetDisplayName(_logger, _workingDir);
            String url = Endpoint.ApiRoot + String.Format("organizations/{0}/roamingdevices?api-key={1}",
                Uri.EscapeDataString(orgData.OrganizationId),
                ApiKey
            );
            StringBuilder jsonBuilder = new StringBuilder("{");
            jsonBuilder.Append("\"userId\":").Append(orgData.UserId);
            jsonBuilder.Append(",\"organizationId\":").Append(orgData.OrganizationId);
            jsonBuilder.Append(",\"fingerprint\":\"").Append(orgData.Fingerprint).Append("\"");
            jsonBuilder.Append(",\"deviceKey\":\"").Append(_deviceKey).Append("\"");
            // A label is sent only when the display name is non-empty and differs from the device
            // key.
            if (_deviceKey != displayName && !String.IsNullOrEmpty(displayName)) {
                jsonBuilder.Append(",\"label\":\"").Append(displayName).Append("\"");
            }
            jsonBuilder.Append(",\"platform\":\"Windows\"");
            // originTypeName is added only when a non-empty version string was passed to the
            // constructor.
            if (!String.IsNullOrEmpty(_anyConnectVersion)) {
                jsonBuilder.Append(",\"originTypeName\":\"anyconnect\"");
            }
            if (orgData.Tags != null && orgData.Tags.Length > 0) {
                try {
                    // Tags go out as a JSON array. If serialization throws, the device registers
                    // without tags instead of failing.
                    string tagJson = JSONHandler.Serialize<string[]>(orgData.Tags);
                    jsonBuilder.Append(",\"tags\":").Append(tagJson);
                    _logger.LogInfo("This device will register with the following tags: {0}", string.Join(", ", orgData.Tags));
                } catch (Exception e) {
                    _logger.LogWarn("Exception while serializing tags to json for registration; this device will not be tagged.");
                    _logger.LogWarn("JSON serialization exception: {0}", e);
                }
            }
            jsonBuilder.Append("}");
            String jsonString = jsonBuilder.ToString();

            _logger.LogDebug("sending POST to " + url.Replace(ApiKey, "***"));
            _logger.LogDebug("POST data: " + jsonString);
            String respString = null;
            bool jsonMessage = false;
            // jsonMessage tells whether the reply body is JSON. Only then is it parsed for device
            // fields or a conflict code.
            bool posted = transport.SendWebPOST(url, true, false,
                jsonString,
                this._userAgent,
                out respString, out jsonMessage);
            _logger.LogWarn("SendWebPOST returned {0} with jsonMessage {1}", posted ? "TRUE" : "FALSE", jsonMessage ? "TRUE" : "FALSE");
            if (String.IsNullOrEmpty(respString)) {
                _logger.LogDebug("no or empty response received");
                return null;
            } else {
                _logger.LogDebug("received response: {0}", respString);
                bool isMessageOutputAlreadyProcessed = false;
                try {
                    if(jsonMessage)
                    {
                        RoamingDeviceCreateResponseData regResponse = JSONHandler.Deserialize<RoamingDeviceCreateResponseData>(respString);
                        if (Validate.RegistrationResponse(_logger, regResponse)) {
                            return new ConfigData { DeviceId = regResponse.DeviceId, OriginId = regResponse.OriginId, ProfileHost = regResponse.ProfileHostname };
                        }

                        // See if the failure is due to a device name conflict
                        conflict = (409 == regResponse.Code);
                        if (!String.IsNullOrEmpty(regResponse.Error)) {
                            _logger.LogWarn("failed to create device id.  Api error: {0} {1}: '{2}'",
                                    regResponse.Code,
                                    regResponse.Error ?? String.Empty,
                                    regResponse.CodeText ?? String.Empty
                                    );
                            isMessageOutputAlreadyProcessed = true;
                        }
                    }
                    // Covers a non-JSON reply and a JSON reply with no error text, so a single
                    // generic warning is logged.
                    if(!isMessageOutputAlreadyProcessed)
                    {
                        _logger.LogWarn("failed to create device id");
                    }
                } catch (Exception e) {
                    _logger.LogWarn("Exception occurred while deserializing device registration response message; there was likely a problem with the communications channel.  Registration will be reattempted later.\n{0}", e);
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup endpoint as CloudApiVerifyDevice, but it queries by this machine's
        /// _deviceKey and builds a new config from the reply. A 404 code in the reply sets
        /// notFound.
        /// </summary>
        private ConfigData CloudApiGetDevice(OrgInfoData orgInfo, out bool notFound) {
            notFound = false;
            ITransport transport = _transport;
            String url = Endpoint.ApiRoot + String.Format("organizations/{0}/roamingdevices/lookup?api-key={1}&deviceKey={2}&userId={3}&fingerprint={4}&platform=Windows",
                Uri.EscapeDataString(orgInfo.OrganizationId),
                Uri.EscapeDataString(ApiKey),
                Uri.EscapeDataString(_deviceKey),
                Uri.EscapeDataString(orgInfo.UserId),
                Uri.EscapeDataString(orgInfo.Fingerprint)
            );
            _logger.LogDebug("Sending GET to " + url.Replace(Uri.EscapeDataString(ApiKey), "***"));
            Dictionary<String, String> headersOnlyIfWanted = null;
            String respString = null;
            bool apiSuccess = transport.SendWebGET(url, true, _userAgent, out headersOnlyIfWanted, out respString);
            if (String.IsNullOrEmpty(respString)) {
                _logger.LogWarn("no or invalid response from device id lookup by device key");
                return null;
            } else {
                try {
                    _logger.LogDebug("received response: {0}",
                        respString);
                    RoamingDeviceLookupResponseData regResponse = JSONHandler.Deserialize<RoamingDeviceLookupResponseData>(respString);
                    // On a failed call or an invalid reply, the error branch reads Code. An
                    // exception there is caught below, and the method returns null.
                    if (apiSuccess && Validate.DeviceLookupResponse(_logger, regResponse)) {
                        return new ConfigData { DeviceId = regResponse.DeviceId, OriginId = regResponse.OriginId, ProfileHost = regResponse.ProfileHostname };
                    } else {
                        notFound = (404 == regResponse.Code);
                        if (!String.IsNullOrEmpty(regResponse.Error)) {
                            _logger.LogWarn("failed to lookup device id by device key ({0}).  Api error: {1} {2}: '{3}'",
                                _deviceKey,
                                regResponse.Code,
                                regResponse.Error ?? String.Empty,
                                regResponse.CodeText ?? String.Empty
                            );
                        } else {
                            _logger.LogWarn("failed to lookup device id by device key {0}",
                                _deviceKey
                            );
                        }
                    }
                } catch (Exception e) {
                    _logger.LogWarn("Exception occurred while deserializing device lookup response (by key {0}); there was likely a problem with the communications channel.  Registration will be attempated again later.\n{1}",
                        _deviceKey,
                        e);
                }
            }

            return null;
        }
    }
}
