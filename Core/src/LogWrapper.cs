/*
 * Wraps another ILogging and forwards each call with a fixed prefix joined to the front of the
 * format string; the arguments pass through unchanged. A null inner logger turns all logging calls
 * into no-ops and makes IsEnabledFor report false.
 */
using System;

namespace Core
{
    public class LogWrapper : ILogging
    {
        private readonly ILogging _logger;
        private readonly String _prefix;

        public LogWrapper(ILogging logger) : this(logger, null)
        {
        }

        public LogWrapper(ILogging logger, string logLinePrefix)
        {
            _logger = logger;
            // Stored as empty when null, so _prefix is never null.
            _prefix = logLinePrefix ?? string.Empty;
        }

        /// <summary>
        /// Gives callers the inner logger without the prefix; it may be null.
        /// </summary>
        public ILogging RawLogger { get { return _logger; } }
        /// <summary>
        /// Log takes the level as an argument, while each of the other methods forwards to the
        /// inner logger's method of the same name.
        /// </summary>
        public void Log(LogType level, string formatString, params object[] data)
        {
            if (_logger != null)
            {
                // Example: prefix [Sync] and formatString retry {0} are sent as [Sync] retry {0},
                // with the same data array.
                _logger.Log(level, _prefix + formatString, data);
            }
        }

        public void LogFatal(string formatString, params object[] data)
        {
            if (_logger!=null)
            {
                _logger.LogFatal(_prefix + formatString, data);
            }
        }

        public void LogError(string formatString, params object[] data)
        {
            if (_logger!=null)
            {
                _logger.LogError(_prefix + formatString, data);
            }
        }

        public void LogWarn(string formatString, params object[] data)
        {
            if (_logger!=null)
            {
                _logger.LogWarn(_prefix + formatString, data);
            }
        }

        public void LogNotice(string formatString, params object[] data)
        {
            if (_logger!=null)
            {
                _logger.LogNotice(_prefix + formatString, data);
            }
        }

        public void LogInfo(string formatString, params object[] data)
        {
            if (_logger!=null)
            {
                _logger.LogInfo(_prefix + formatString, data);
            }
        }

        public void LogDebug(string formatString, params object[] data)
        {
            if (_logger!=null)
            {
                _logger.LogDebug(_prefix + formatString, data);
            }
        }

        public void LogTrace(string formatString, params object[] data)
        {
            if (_logger!=null)
            {
                _logger.LogTrace(_prefix + formatString, data);
            }
        }

        public void LogVerbose(string formatString, params object[] data)
        {
            if (_logger!=null)
            {
                _logger.LogVerbose(_prefix + formatString, data);
            }
        }

        public bool IsEnabledFor(LogType type)
        {
            // Without an inner logger nothing can be written, so every level reports disabled.
            if (_logger==null)return false;
            return _logger.IsEnabledFor(type);
        }
    }
}
