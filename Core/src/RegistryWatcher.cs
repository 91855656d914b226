/*
 * Keeps, for each watched path, the last text snapshot of the whole key tree. A background thread
 * takes a fresh snapshot each round, compares it with the stored one, and raises the event when
 * they differ. WatchRegKey only registers keys that exist, and nothing is polled until Start runs.
 * Stop ends the thread and waits for it. _lock guards the map and the stop flag, and is also the
 * monitor the thread sleeps on, so Stop can wake it at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Core
{
    /// <summary>
    /// Watches registry keys (with their values and subkeys) from a thread that reads them once a
    /// second, and raises KeyChangedEvent with the key's path when what it holds changes. Keys are
    /// given as full paths such as "HKEY_LOCAL_MACHINE\SYSTEM\...".
    /// </summary>
    public class RegistryWatcher
    {
        /// <summary>
        /// Handlers run on the watcher thread, after the lock is released, once per changed key per
        /// round.
        /// </summary>
        public delegate void RegistryKeyChangedDelegate(string changedKey);

        public event RegistryKeyChangedDelegate KeyChangedEvent;

        private const int PollIntervalMillis = 1000;
        private readonly ILogging _logger;
        private readonly object _lock = new object();
        /// <summary>
        /// Maps each path to the last snapshot of that key tree; a null value means the key
        /// disappeared after it was watched.
        /// </summary>
        private readonly Dictionary<string, string> _watched = new Dictionary<string, string>();
        private Thread _thread;
        /// <summary>
        /// Written under _lock, and checked by WatchProc after each wait.
        /// </summary>
        private volatile bool _stopping;

        public RegistryWatcher(ILogging logger)
        {
            _logger = new LogWrapper(logger, "RegistryWatcher: ");
        }

        public bool IsAlive
        {
            get { return _thread != null && _thread.IsAlive; }
        }

        /// <summary>
        /// Does nothing while the thread is running. After Stop has joined the old thread, IsAlive
        /// is false, so a new thread starts.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (IsAlive)
                {
                    return;
                }
                _stopping = false;
                _thread = new Thread(WatchProc) { IsBackground = true, Name = "RegistryWatcher" };
                _thread.Start();
            }
        }

        /// <summary>
        /// Join happens outside the lock because WatchProc needs the lock to see _stopping and
        /// return. Stop waits for the poll thread, so calling it from a KeyChangedEvent handler,
        /// which runs on that thread, would never return. Before Start, _thread is null and there
        /// is nothing to join.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                _stopping = true;
                Monitor.PulseAll(_lock);
            }
            if (_thread != null)
            {
                _thread.Join();
            }
        }

        /// <summary>
        /// False when the key does not exist (then nothing is watched).
        /// </summary>
        public bool WatchRegKey(string key)
        {
            // The registry is read before the lock is taken, so a slow read does not hold up the
            // poll thread.
            string contents = ReadKey(key);
            if (contents == null)
            {
                _logger.LogDebug("can not watch missing key {0}", key);
                return false;
            }
            lock (_lock)
            {
                // A path that is already watched keeps its first snapshot. Registering it again
                // neither resets the baseline nor raises an event, and the call still returns
                // true.
                if (!_watched.ContainsKey(key))
                {
                    _watched[key] = contents;
                }
            }
            return true;
        }

        public void StopWatchRegKey(string key)
        {
            lock (_lock)
            {
                _watched.Remove(key);
            }
        }

        /// <summary>
        /// Each round waits up to PollIntervalMillis, or until Stop pulses the lock, and then
        /// compares every watched key.
        /// </summary>
        private void WatchProc()
        {
            while (true)
            {
                List<string> keys;
                lock (_lock)
                {
                    // If a stop was requested between rounds, the wait is skipped so the thread
                    // exits at once.
                    if (!_stopping)
                    {
                        Monitor.Wait(_lock, PollIntervalMillis);
                    }
                    if (_stopping)
                    {
                        return;
                    }
                    // Copies the keys, so registry reads happen without the lock and callers may
                    // add or remove keys in the meantime.
                    keys = _watched.Keys.ToList();
                }
                foreach (string key in keys)
                {
                    try
                    {
                        string contents = ReadKey(key);
                        bool changed;
                        lock (_lock)
                        {
                            string before;
                            // A key removed by StopWatchRegKey during a round fails TryGetValue
                            // and raises nothing. A deleted key reads as null, which differs from
                            // its old text, so the event fires and null is stored. If the key is
                            // recreated, the event fires again.
                            changed = _watched.TryGetValue(key, out before) && before != contents;
                            if (changed)
                            {
                                _watched[key] = contents;
                            }
                        }
                        if (changed)
                        {
                            _logger.LogTrace("{0} changed", key);
                            // Raised outside the lock, so a handler may call WatchRegKey or
                            // StopWatchRegKey.
                            KeyChangedEvent?.Invoke(key);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A key that fails is logged and keeps its old snapshot, so the next round
                        // tries it again; the remaining keys are still checked.
                        _logger.LogError("error while watching {0}: {1}", key, ex);
                    }
                }
            }
        }

        /// <summary>
        /// The key's values and subkeys as text, or null when the key is missing.
        /// </summary>
        private static string ReadKey(string path)
        {
            // Only "HKEY_CURRENT_USER" selects the current-user hive; any other first segment
            // opens under HKEY_LOCAL_MACHINE. For "HKEY_LOCAL_MACHINE\SYSTEM\Foo\" the hive is the
            // text before the first backslash, and the subkey is "SYSTEM\Foo" with the trailing
            // backslash trimmed.
            int split = path.IndexOf('\\');
            string hive = split < 0 ? path : path.Substring(0, split);
            RegistryKey root = hive == "HKEY_CURRENT_USER" ? Registry.CurrentUser : Registry.LocalMachine;
            using (RegistryKey key = root.OpenSubKey(split < 0 ? string.Empty : path.Substring(split + 1).TrimEnd('\\')))
            {
                if (key == null)
                {
                    return null;
                }
                var text = new StringBuilder();
                Append(key, text);
                return text.ToString();
            }
        }

        /// <summary>
        /// Writes each value as a "name=value" line, with multi-strings joined by commas and binary
        /// values as dash-separated hex. Each subkey follows recursively, between a "[name]" line
        /// and a "[]" line. For example, a key with value A="x" and a subkey B holding C=1 gives
        /// "A=x\n[B]\nC=1\n[]\n".
        /// </summary>
        private static void Append(RegistryKey key, StringBuilder text)
        {
            foreach (string name in key.GetValueNames())
            {
                object value = key.GetValue(name);
                text.Append(name).Append('=').Append(value is string[] ? string.Join(",", (string[])value) : value is byte[] ? BitConverter.ToString((byte[])value) : Convert.ToString(value)).Append('\n');
            }
            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey sub = key.OpenSubKey(name))
                {
                    // A subkey that cannot be opened is left out of the text.
                    if (sub != null)
                    {
                        text.Append('[').Append(name).Append("]\n");
                        Append(sub, text);
                        text.Append("[]\n");
                    }
                }
            }
        }
    }
}
