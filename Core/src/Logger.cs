/*
 * Formats log lines with a timestamp, process ID, level and thread ID, filters them by a
 * configurable level, and sends them to a set of appenders. The appender list is copy-on-write:
 * AddAppender and RemoveAppender build a new ReadOnlyCollection under a lock and swap it in. Log
 * therefore works on a snapshot without holding the lock while other threads change the list.
 * Dispose disposes every appender and clears the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;

namespace Core
{

    public class Logger : IDisposable 
    {
        /// <summary>
        /// Replaced whole, never changed in place, and null after Dispose.
        /// </summary>
        private System.Collections.ObjectModel.ReadOnlyCollection<ILogAppender> _appenders;
        /// <summary>
        /// Volatile, so a level set on one thread is seen by Log on other threads without locking.
        /// </summary>
        private volatile LogType _level;
        private readonly object _lock = new object();
        private readonly string _timeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// {3,3} right-aligns the thread ID in three characters, so thread 7 shows as "&lt;
        /// 7&gt;".
        /// </summary>
        private readonly string _headerFormatWithString = "{0} [{1}] [{2}] <{3,3}> {4}";
        private readonly string _headerFormatNoString = "{0} [{1}] [{2}] <{3,3}> <no log message>";

        public Logger()
        {
            _appenders = new ReadOnlyCollection<ILogAppender>(new List<ILogAppender>());
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_appenders != null)
            {
                foreach (ILogAppender appender in _appenders)
                {
                    appender.Dispose();
                }
                // After this, AddAppender starts a fresh list.
                _appenders = null;
            }
        }

        #endregion

        public void AddAppender(ILogAppender appender)
        {
            lock (_lock)
            {
                List<ILogAppender> list = null;
                if (_appenders == null)
                {
                    list = new List<ILogAppender>();
                }
                else
                {
                    foreach (ILogAppender i in _appenders)
                    {
                        // Compared by reference through object, so the same instance is ignored
                        // even if the appender type overloads equality.
                        if (((Object)i) == ((Object)appender)) return;
                    }
                    list = new List<ILogAppender>(_appenders);
                }
                list.Add(appender);
                _appenders = new System.Collections.ObjectModel.ReadOnlyCollection<ILogAppender>(list);
            }
        }

        public void RemoveAppender(ILogAppender appender)
        {
            lock (_lock)
            {
                if (_appenders.Contains(appender))
                {
                    List<ILogAppender> list = new List<ILogAppender>(_appenders);
                    list.Remove(appender);
                    _appenders = new System.Collections.ObjectModel.ReadOnlyCollection<ILogAppender>(list);
                }
            }
        }


        public ReadOnlyCollection<ILogAppender> GetAppenders()
        {
            lock (_lock)
            {
                return _appenders;
            }
        }

        public LogType LogLevel
        {
            get
            {
                return _level;
            }
            set
            {
                _level = value;
            }
        }

        /// <summary>
        /// A message is enabled when neither it nor the configured level is NONE and its level's
        /// value does not exceed the configured one. The field is read once, so a concurrent change
        /// cannot split the checks.
        /// </summary>
        public Boolean LevelIsEnabled(LogType level)
        {
            if (level == LogType.NONE) return false;
            LogType myLevel = _level;
            if (myLevel == LogType.NONE) return false;
            if (level > myLevel) return false;
            return true;
        }

        public void Log(LogType level, string formatString, params object[] args)
        {
            // Any exception, such as a format string that does not match its args or a failing
            // appender, is swallowed. Logging never throws to the caller, and any remaining
            // appenders are skipped.
            try
            {
                if (!LevelIsEnabled(level)) return;

                ReadOnlyCollection<ILogAppender> appenders = GetAppenders();
                if (appenders == null || appenders.Count == 0) return;

                String header = DateTime.Now.ToString(_timeFormat);
                if (String.IsNullOrEmpty(formatString))
                {
                    header = String.Format(_headerFormatNoString, header, Process.GetCurrentProcess().Id, level, Thread.CurrentThread.ManagedThreadId);
                }
                else
                {
                    // The caller's format string is inserted as field {4}, so its braces are not
                    // read in this pass. The whole header is then formatted again with args, which
                    // fills the placeholders. With no args the text stays literal, braces
                    // included.
                    header = String.Format(_headerFormatWithString, header, Process.GetCurrentProcess().Id, level, Thread.CurrentThread.ManagedThreadId, formatString);
                    if (args != null && args.Length > 0)
                    {
                        header = String.Format(header, args);
                    }
                }

                foreach (ILogAppender appender in appenders)
                {
                    appender.Log(level, header);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
