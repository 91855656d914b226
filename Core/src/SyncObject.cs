/*
 * Wraps Monitor.Enter and Monitor.Exit in a disposable object, so a using block holds a lock and
 * can trace locking at a configurable log level. The constructor takes the lock and Dispose
 * releases it. Exceptions from either step are logged as warnings and are not rethrown. Missing
 * names default to "<unknown>".
 */
using System;
using System.Threading;


namespace Core
{
    class SyncObject : IDisposable
    {
        private readonly ILogging _logger;
        private readonly object _lockObject;
        private readonly string _name;
        private readonly string _location;

        public SyncObject(ILogging logger, object lockObject, string lockName, string location)
        {
            _logger = logger;
            _lockObject = lockObject;
            _name = lockName ?? Unknown;
            _location = location ?? Unknown;

            if (_logger != null) { _logger.Log(LogLevel, "locking '{0}' at {1}", _name, _location); }
            try
            {
                // Blocks until the lock is free. If Enter throws, the object is still constructed
                // without holding the lock, and only a warning is logged.
                Monitor.Enter(_lockObject);
                if (_logger != null) { _logger.Log(LogLevel, "LOCKED '{0}' at {1}", _name, _location); }
            }
            catch (Exception e)
            {
                if (_logger != null) { _logger.LogWarn("Exception while attempting to lock '{0}' at {1}: {2}", _name, _location, e); }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_logger != null) { _logger.Log(LogLevel, "unlocking '{0}' at {1}", _name, _location); }

            try
            {
                // Exit must run on the thread that entered. Otherwise Monitor throws
                // SynchronizationLockException, which is caught here and logged as a warning.
                Monitor.Exit(_lockObject);
                if (_logger != null) { _logger.Log(LogLevel, "UNLOCKED '{0}' at {1}", _name, _location); }
            }
            catch (Exception e)
            {
                if (_logger != null) { _logger.LogWarn("Exception while attempting to unlock '{0}' at {1}: {2}", _name, _location, e); }
            }
        }

        #endregion

        private static string Unknown = "<unknown>";
        /// <summary>
        /// A static setting shared by every instance. It controls the level of the locking and
        /// unlocking trace messages but not the warnings.
        /// </summary>
        public static LogType LogLevel
        {
            get;
            set;
        }
        static SyncObject()
        {
            // Starts at OFF, so the locking trace messages are off until a caller raises the
            // level.
            LogLevel = LogType.OFF;
        }
    }
}
