/*
 * Wraps one Logger with up to three rotating file appenders under one base location and file
 * prefix: a main log, an optional beacon log under beacon-logs/service and an optional dart log
 * under dart. The constructor builds them in that order, and only the logger has a level set here;
 * the beacon appender starts disabled and is switched through SetBeaconLogging, and its reported
 * level follows the main one. Writes go through Log and the per-level shortcuts, and the internal
 * extension class adds condition-gated variants on ILogging. MyDispose releases the logger once.
 */
using System;
using System.IO;

namespace Core
{
    public class Logging : ILogging
    {
        #region Private Members

        /// <summary>
        /// Created on every constructor path, so it is never null after construction even when
        /// logging is off; every Log call goes through it.
        /// </summary>
        private readonly Logger _logger;
        private const string BeaconDir = "beacon-logs";
        private const string BeaconType = "service";
        private const string DartDir = "dart";

        /// <summary>
        /// Null unless the beacon flag was set and its construction succeeded; every beacon member
        /// below checks for null first.
        /// </summary>
        private readonly RotatingFileLogAppender _beaconAppender;
        /// <summary>
        /// Null when logging is off or its construction threw, and GetLogType then reports OFF.
        /// </summary>
        private readonly RotatingFileLogAppender _defaultAppender;
        private readonly RotatingFileLogAppender _dartAppender;
        // this is a flag toi determine whether the class has been previously disposed
        private bool _disposed;

        #endregion

        #region Properties

        /// <summary>
        /// Returns an empty string, not null, when no beacon appender exists.
        /// </summary>
        public string BeaconDirectory
        {
            get { return _beaconAppender == null ? string.Empty : _beaconAppender.LoggingDirectory; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// A plain file log, without the beacon and dart appenders.
        /// </summary>
        public Logging(string fileNamePrefix, string sLocation, bool bUseLogging)
            : this(fileNamePrefix, sLocation, bUseLogging, false, false)
        {
        }

        /// <summary>
        /// Builds the appenders in a fixed order (main, then beacon, then dart), so a failure in a
        /// later one is logged through the main appender if that was added. All three use the
        /// prefix plus ".log" and a 1048576-byte size; the main one passes 2 where the other two
        /// pass 10.
        /// </summary>
        public Logging(string fileNamePrefix, string sLocation,
                bool bUseLogging, 
                bool bUseBeacon,
                bool dartIntegration)
        {
           _disposed = false;
            _logger = new Logger();
            // With logging off the constructor stops here, so the beacon and dart flags are
            // ignored and the logger is left with no appenders and no level set by this class.
            if (!bUseLogging)
            {
                return;
            }

            // Starts at ALL; SetLogging can narrow it later.
            _logger.LogLevel = LogType.ALL;
            // A failure building the main appender is swallowed without any record, leaving
            // _defaultAppender null.
            try
            {
                RotatingFileLogAppender fileLoggerAppender = new RotatingFileLogAppender(
                                                                    sLocation, 
                                                                    fileNamePrefix + ".log",
                                                                    1048576, // 1mb
                                                                    0, 
                                                                    2,
                                                                    false);

                _logger.AddAppender(fileLoggerAppender);
                fileLoggerAppender.Enabled = true;
                _defaultAppender = fileLoggerAppender;
            }
            catch (Exception) { }

            if (bUseBeacon)
            {
                try
                {
                    // For a location L this yields L, then beacon-logs, then service as nested
                    // directories.
                    var beaconDirectory = Path.Combine(sLocation, BeaconDir);
                    beaconDirectory = Path.Combine(beaconDirectory, BeaconType);

                    _beaconAppender = new RotatingFileLogAppender(
                                                                    beaconDirectory, 
                                                                    fileNamePrefix + ".log",
                                                                    1048576, // 1mb
                                                                    0,      //only add a new log after restart
                                                                    10,
                                                                    false);

                    _logger.AddAppender(_beaconAppender);
                    // Added disabled, so nothing reaches the beacon log until SetBeaconLogging
                    // passes a level above OFF.
                    _beaconAppender.Enabled = false;
                }
                catch (Exception e)
                {
                    // Reported through the logger itself, which reaches the main file only if that
                    // appender was added.
                    _logger.Log(LogType.ERROR, "Exception while constructing beacon appender: {0}", e);
                }
            }

            if (dartIntegration)
            {
                try
                {
                    var dartDirectory = Path.Combine(sLocation, DartDir);

                    _dartAppender = new RotatingFileLogAppender(
                                                            dartDirectory,
                                                            fileNamePrefix + ".log",
                                                            1048576, // 1mb
                                                            0,      //only add a new log after restart
                                                            10,
                                                            false);

                    _logger.AddAppender(_dartAppender);
                    // Unlike the beacon, the dart appender writes from the start and has no switch
                    // in this class.
                    _dartAppender.Enabled = true;
                }
                catch (Exception e)
                {
                    _logger.Log(LogType.ERROR, "Exception wihle constructing dart appender: {0}", e);
                }
            }
        }

        #endregion


        /// <summary>
        /// The flag turns repeated calls into no-ops; only the logger is disposed here.
        /// </summary>
        public void MyDispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _logger.Dispose();
            }
        }

        /// <summary>
        /// Deligate so consumers of this logger can get file rotation events
        /// </summary>
        public delegate void FileRotationOccurred(RotatingFileLogAppender appender, string[] rotatedFiles, bool rotationWasForced);

        public RotatingFileLogAppender GetBeaconAppender()
        {
            return _beaconAppender;
        }

        /// <summary>
        /// The beacon appender has no level of its own: it writes what the main level lets through
        /// while it is enabled, so its level is the main one, or OFF while disabled or absent.
        /// </summary>
        public LogType GetBeaconLogType()
        {
            // Because it defers to GetLogType, this is also OFF when the main appender is missing,
            // even while the beacon appender is enabled.
            return _beaconAppender == null || !_beaconAppender.Enabled ? LogType.OFF : GetLogType();
        }

        /// <summary>
        /// OFF (or NONE) disables the beacon appender, any other level enables it at the main level.
        /// </summary>
        public void SetBeaconLogging(LogType level)
        {
            if (_beaconAppender != null)
            {
                // Relies on the numeric order of LogType: any value greater than OFF enables the
                // appender, and OFF or anything below it disables it.
                _beaconAppender.Enabled = level > LogType.OFF;
            }
        }

        /// <summary>
        /// The rotated beacon log files (those with a numbered extension), not the one being written.
        /// </summary>
        public string[] GetRolledBeaconLogs()
        {
            if (_beaconAppender == null)
            {
                return new string[0];
            }
            // Matches the base file name followed by a dot and anything else, in the appender's
            // own directory.
            string[] files = Directory.GetFiles(_beaconAppender.LoggingDirectory, Path.GetFileName(_beaconAppender.BaseLogFile) + ".*");
            // Keeps only names whose last extension is a whole number: with a base name of
            // app.log, app.log.3 stays and app.log.bak is dropped.
            return Array.FindAll(files, f => int.TryParse(Path.GetExtension(f).TrimStart('.'), out int number));
        }

        /// <summary>
        /// Method to log events to local log files
        /// </summary>
        /// <param name="formatString">Format of the string</param>
        /// <param name="data">Data to substitute in the format string</param>
        public void Log(LogType level, string formatString, params object[] data)
        {
            _logger.Log(level, formatString, data);
        }

        #region Shortcut Functions

        public void LogFatal(string formatString, params object[] data) { _logger.Log(LogType.FATAL, formatString, data); }
        public void LogError(string formatString, params object[] data) { _logger.Log(LogType.ERROR, formatString, data); }
        public void LogWarn(string formatString, params object[] data) { _logger.Log(LogType.WARN, formatString, data); }
        public void LogNotice(string formatString, params object[] data) { _logger.Log(LogType.NOTICE, formatString, data); }
        public void LogInfo(string formatString, params object[] data) { _logger.Log(LogType.INFO, formatString, data); }
        public void LogDebug(string formatString, params object[] data) { _logger.Log(LogType.DEBUG, formatString, data); }
        public void LogTrace(string formatString, params object[] data) { _logger.Log(LogType.TRACE, formatString, data); }
        public void LogVerbose(string formatString, params object[] data) { _logger.Log(LogType.VERBOSE, formatString, data); }

        public bool IsEnabledFor(LogType type)
        {
            return _logger.LevelIsEnabled(type);
        }

        /// <summary>
        /// The beacon appender has no level of its own, so this also changes what GetBeaconLogType
        /// returns while that appender is enabled.
        /// </summary>
        public void SetLogging(LogType level)
        {
            _logger.LogLevel = level;
        }

        public LogType GetLogType()
        {
            // Reports OFF whenever the main appender was not created, even though the logger's own
            // level may be set.
            if (_defaultAppender == null || _logger == null)
            {
                return LogType.OFF;
            }
            else
            {
                return _logger.LogLevel;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive after double quotes are stripped from both ends:
        /// "\"debug\"" gives DEBUG, but "Debug", " debug" or any unknown text gives OFF. A null
        /// argument throws on the Trim call.
        /// </summary>
        public static LogType GetLogTypeFromString(string logLevel)
        {
            logLevel = logLevel.Trim(new char[] { '\"' });
            LogType retval = LogType.OFF;
            if ("fatal".Equals(logLevel)) { retval = LogType.FATAL; }
            else if ("error".Equals(logLevel)) { retval = LogType.ERROR; }
            else if ("warn".Equals(logLevel)) { retval = LogType.WARN; }
            else if ("notice".Equals(logLevel)) { retval = LogType.NOTICE; }
            else if ("info".Equals(logLevel)) { retval = LogType.INFO; }
            else if ("debug".Equals(logLevel)) { retval = LogType.DEBUG; }
            else if ("trace".Equals(logLevel)) { retval = LogType.TRACE; }
            else if ("verbose".Equals(logLevel)) { retval = LogType.VERBOSE; }
            return retval;
        }

        /// <summary>
        /// Counts the beacon log only; the main and dart files are not included, and the result is
        /// 0 when there is no beacon appender.
        /// </summary>
        public ulong CalculateLogBytesUsed()
        {
            return _beaconAppender == null ? 0 : _beaconAppender.GetLogSize(true);
        }

        #endregion
    }

    /// <summary>
    /// C# 3.0 extension methods for ILogging interface
    /// </summary>
    internal static class ILoggingExtensions
    {
        /// <summary>
        /// Each of the *When methods logs at its own level only when the condition is true and does
        /// nothing otherwise.
        /// </summary>
        public static void LogFatalWhen(this ILogging logger, bool condition, string formatString, params object[] data)
        {
            if (condition)
            {
                logger.LogFatal(formatString, data);
            }
        }

        public static void LogErrorWhen(this ILogging logger, bool condition, string formatString, params object[] data)
        {
            if (condition)
            {
                logger.LogError(formatString, data);
            }
        }

        public static void LogWarnWhen(this ILogging logger, bool condition, string formatString, params object[] data)
        {
            if (condition)
            {
                logger.LogWarn(formatString, data);
            }
        }

        public static void LogNoticeWhen(this ILogging logger, bool condition, string formatString, params object[] data)
        {
            if (condition)
            {
                logger.LogNotice(formatString, data);
            }
        }

        public static void LogInfoWhen(this ILogging logger, bool condition, string formatString, params object[] data)
        {
            if (condition)
            {
                logger.LogInfo(formatString, data);
            }
        }

        public static void LogDebugWhen(this ILogging logger, bool condition, string formatString, params object[] data)
        {
            if (condition)
            {
                logger.LogDebug(formatString, data);
            }
        }

        public static void LogTraceWhen(this ILogging logger, bool condition, string formatString, params object[] data)
        {
            if (condition)
            {
                logger.LogTrace(formatString, data);
            }
        }

        public static void LogVerboseWhen(this ILogging logger, bool condition, string formatString, params object[] data)
        {
            if (condition)
            {
                logger.LogVerbose(formatString, data);
            }
        }

        /// <summary>
        /// Picks the level by condition: Log(ok, INFO, ERROR, ...) writes at INFO when ok is true
        /// and at ERROR when it is false, so the message is always written at one of the two.
        /// </summary>
        public static void Log(this ILogging logger, bool condition, LogType first, LogType second, string formatString, params object[] data)
        {
            if (condition)
            {
                logger.Log(first, formatString, data);
            }
            else
            {
                logger.Log(second, formatString, data);
            }
        }
    }
}
