/*
 * Watches one service's registry key and, when the key changes, sets that service's Start value
 * back to Automatic if its Restrictions subkey holds a non-empty UninstallHash. The constructor
 * subscribes to RegistryWatcher and registers the key. Watching begins only when Start is called.
 * A static field lets only one instance be started at a time, and Stop clears that field. A
 * _stopping flag makes change callbacks do nothing once Stop has begun.
 */
using System;
using System.ServiceProcess;

using Microsoft.Win32;

#pragma warning disable 162

namespace Core
{
    public class ServiceWatcher
    {
        private readonly Object _notifyLock = new Object();
        private readonly RegistryWatcher _registryWatcher;
        private readonly ILogging _logger;

        private void LogError(string formatString, params object[] data)
        {
            if (_logger != null) { _logger.LogError(formatString, data); }
        }
        private void LogInfo(string formatString, params object[] data)
        {
            if (_logger != null) { _logger.LogInfo(formatString, data); }
        }
        private void LogDebug(string formatString, params object[] data)
        {
            if (_logger != null) { _logger.LogDebug(formatString, data); }
        }
        private void LogTrace(string formatString, params object[] data)
        {
            if (_logger != null) { _logger.LogTrace(formatString, data); }
        }
        private void LogVerbose(string formatString, params object[] data)
        {
            if (_logger != null) { _logger.LogVerbose(formatString, data); }
        }

        public ServiceWatcher(ILogging log)
        {
            // The wrapper puts a fixed prefix on every message. The private Log helpers still
            // check for null before logging.
            _logger = new LogWrapper(log, "ServiceWatcher: ");

            _registryWatcher = new RegistryWatcher(log);
            // Subscribe before WatchRegKey and Start, so that no change notification is raised
            // before a handler is attached.
            _registryWatcher.KeyChangedEvent += RegistryKeyChangeCallback;

            string rcServiceKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Umbrella_RC";
            _registryWatcher.WatchRegKey(rcServiceKey);
        }

        public void MyDispose()
        {
            LogInfo("ServiceWatcher Dispose");

            Stop();
        }

        /// <summary>
        /// The key is opened writable because the handler may write the Start value. If the service
        /// key or the Restrictions subkey is missing, or UninstallHash is empty, nothing is
        /// written.
        /// </summary>
        private void RegistryKeyChangeCallback(string changedKey)
        {
            LogTrace("service settings changed");

            // Don't bother to react to keys that change while we are trying to stop, since that's what we'll likely do as a result of this test failing.
            if (!this._stopping)
            {
                RegistryKey rc = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Umbrella_RC", true);
                if (rc != null)
                {
                    RegistryKey rcRestrictions = rc.OpenSubKey("Restrictions", true);
                    if (rcRestrictions != null && !string.IsNullOrEmpty((string)rcRestrictions.GetValue("UninstallHash", "")) && rc != null)
                        rc.SetValue("Start", (Int32)ServiceStartMode.Automatic);
                }
            }
        }

        // This class has a single static field that can be filled by the first call to Start().  Subsequent calls to Start()
        // will fail, since the singleton instance is already set.  Subsequent calls to Stop() will succeed, and null out the singleton instance.
        private static readonly Object s_singletonLock = new Object();
        /// <summary>
        /// Holds the started instance. Start throws while this field is non-null, whichever
        /// instance set it. Both Start and Stop read and write it only while holding
        /// s_singletonLock.
        /// </summary>
        private static ServiceWatcher s_singleton = null;
        private bool _started = false;
        private bool _stopping = false;     // After Stop() is called, callbacks do nothing rather than waste effort.
        /// <summary>
        /// Under the static lock, this throws if any instance is already started, and returns early
        /// if this instance is already started. Otherwise it clears _stopping, starts the registry
        /// watcher, and records this instance as the singleton.
        /// </summary>
        public void Start()
        {
            lock (s_singletonLock)
            {
                if (null != s_singleton)
                {
                    throw new SystemException("ServiceWatcher has already been started.");
                }

                if (_started)
                {
                    return;
                }

                _stopping = false;

                _registryWatcher.Start();

                _started = true;
                s_singleton = this;
            }
        }

        /// <summary>
        /// If the instance was never started, this only logs. Otherwise _stopping is set before the
        /// watcher stops, so callbacks that are still queued see the flag and return without
        /// touching the registry.
        /// </summary>
        public void Stop()
        {
            lock (s_singletonLock)
            {
                if (!_started)
                {
                    LogDebug("Why is stop being called on an unstarted registry watcher?");
                    return;
                }

                _stopping = true;

                LogInfo("Preparing to stop watching registry");
                _registryWatcher.Stop();

                // Just for safety, clear out the static so any subsequent callbacks do nothing.
                _started = false;
                s_singleton = null;
            }
        }
    }
}
