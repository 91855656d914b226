/*
 * Appends probe lines, each followed by a one-character record separator, to probe.log in a given
 * directory, and rotates that file into numbered copies when it reaches a size limit. Log may be
 * called from any thread: it filters lines there and hands them to a WorkThread. The open, write,
 * rotate and close steps all run as tasks on that thread, so the stream fields are used only
 * there. StartLogging must run before Log, because lines are dropped while the thread is not
 * alive, and StopLogging closes the file and waits for the thread to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Core
{
    public class TelemetryLogging : ITelemetryLogging
    {
        private const string LogFileName = "probe.log";
        private readonly string _directory;
        private readonly string _logFilePath;
        private readonly ILogging _logger;
        private readonly int _numberOfRotatedFiles;
        private readonly char _recordSeparator;
        private readonly byte[] _recordSeparatorBytes;
        private readonly long _rotationSize;
        private readonly WorkThread _workThread;
        /// <summary>
        /// Volatile because Reconfigure can swap the reference from another thread while Log reads
        /// it; the default keeps both switches off.
        /// </summary>
        private volatile TelemetryConfig _config = new TelemetryConfig();

        /// <summary>
        /// Sorts rotation numbers from highest to lowest, an order that RotateScheduled depends on.
        /// </summary>
        private readonly Comparer _comparer = new Comparer();
        private FileInfo _scheduledFileInfo;
        private FileStream _scheduledStream;
        private bool _shouldOpen;

        public TelemetryLogging(string directory, char recordSeparator, ILogging logger, long rotationSize, long maxRetentionDataSize)
        {
            this._directory = directory;
            this._recordSeparator = recordSeparator;
            this._logFilePath = System.IO.Path.Combine(directory, LogFileName);
            this._logger = logger;
            this._rotationSize = rotationSize;
            this._recordSeparatorBytes = Encoding.UTF8.GetBytes("" + recordSeparator);
            // Sets how many rotated copies are kept: 10,000,000 bytes of retention over
            // 3,000,000-byte files gives ceil(3.33) = 4, so probe.log.0 through probe.log.3
            // survive.
            this._numberOfRotatedFiles = (int)Math.Ceiling(maxRetentionDataSize / (double)rotationSize);
            this._workThread = new WorkThread(logger, "Telemetry Logging Work Thread");
        }

        /// <summary>
        /// Writing is on when the config asks for writing or sending, or when the EnableTelemetry
        /// flag from Flags.GetFlags is set, so that flag can turn on logging even with a default
        /// config.
        /// </summary>
        public bool WriteEnabled
        {
            get { return _config.ShouldWrite || Flags.GetFlags(_logger).EnableTelemetry; }
        }

        public bool SendEnabled
        {
            get { return _config.Send; }
        }

        /// <summary>
        /// A null config is replaced by one with both switches off, so later reads of _config never
        /// see null.
        /// </summary>
        public void Reconfigure(TelemetryConfig tconfig)
        {
            if (tconfig == null)
            {
                tconfig = new TelemetryConfig();
            }

            _config = tconfig;
        }

        public bool ContainsRecordSeparator(string str)
        {
            return str.Contains("" + _recordSeparator);
        }

        public void StartLogging()
        {
            this._workThread.Start(delegate { OpenLogFileScheduled(); });
        }

        public void StopLogging()
        {
            this._workThread.Stop(delegate { CloseLogFileScheduled(); });
            this._workThread.Join();
        }

        /// <summary>
        /// Lines are checked on the calling thread, and only the write itself is deferred; a line
        /// containing the separator is refused because it would read back as two records.
        /// </summary>
        public void Log(string probeLine)
        {
            if (! WriteEnabled)
            {
                return;
            }

            if (ContainsRecordSeparator(probeLine))
            {
                _logger.LogError("telemetry log line contains a record separator: [{0}]", probeLine);
                return;
            }

            if (this._workThread.IsAlive)
            {
                this._workThread.ScheduleTask(delegate { LogScheduled(probeLine); }, "log", false);
            }
        }

        /// <summary>
        /// Returns every file in the directory, including the live probe.log and its rotated
        /// copies.
        /// </summary>
        public string[] ListPendingFiles()
        {
            return Directory.GetFiles(this._directory);
        }

        private void OpenLogFileScheduled()
        {
            try
            {
                // Set before the open is attempted, so that if opening throws, the next
                // LogScheduled call tries again; Append creates the file if it is missing and
                // writes at its end.
                this._shouldOpen = true;
                this._scheduledFileInfo = new FileInfo(this._logFilePath);
                this._scheduledStream = new FileStream(this._logFilePath, FileMode.Append);
            }
            catch (Exception e)
            {
                this._logger.LogError("Exception while opening probe log: {0}", e.Message);
                this._logger.LogDebug("{0}", e.StackTrace);
                this._scheduledStream = null;
                this._scheduledFileInfo = null;
            }
        }

        private void CloseLogFileScheduled()
        {
            try
            {
                // Cleared so that LogScheduled stops reopening the file after StopLogging;
                // RotateScheduled reopens explicitly, which sets the flag again.
                this._shouldOpen = false;
                if (this._scheduledStream != null)
                {
                    this._scheduledStream.Close();
                }
            }
            catch (Exception e)
            {
                this._logger.LogError("Exception while closing probe log: {0}", e);
            }
            finally
            {
                this._scheduledStream = null;
                this._scheduledFileInfo = null;
            }
        }

        private void LogScheduled(string probeLine)
        {
            // A failed earlier open is retried here, once per line, for as long as logging is
            // meant to be on.
            if (this._scheduledFileInfo == null || this._scheduledStream == null)
            {
                if (this._shouldOpen)
                {
                    OpenLogFileScheduled();
                }
            }

            if (this._scheduledFileInfo == null || this._scheduledStream == null)
            {
                return;
            }

            try
            {
                long sizeOfLog = 0;
                // Refresh is needed because FileInfo caches the length from its first read.
                this._scheduledFileInfo.Refresh();
                if (this._scheduledFileInfo.Exists)
                {
                    sizeOfLog = this._scheduledFileInfo.Length;
                }

                var bytesForThisProbeLine = Encoding.UTF8.GetBytes(probeLine);
                // Rotates before writing if this line and its separator would bring the file to
                // the limit: with a 1000-byte limit, a 990-byte file and a 9-byte line, 990+9+1 =
                // 1000 triggers rotation, and the line starts the new file. A single line longer
                // than the limit is still written whole.
                if (sizeOfLog + bytesForThisProbeLine.Length + this._recordSeparatorBytes.Length >= this._rotationSize)
                {
                    RotateScheduled();
                }

                this._scheduledStream.Write(bytesForThisProbeLine, 0, bytesForThisProbeLine.Length);
                this._scheduledStream.Write(this._recordSeparatorBytes, 0, this._recordSeparatorBytes.Length);
                // Flushing after each record keeps the on-disk length, which the next size check
                // reads, equal to what has been written.
                this._scheduledStream.Flush();
            }
            catch (Exception e)
            {
                this._logger.LogError("Exception while writing probe log: {0}", e);
            }
        }

        /// <summary>
        /// Returns the numeric suffix of names like "probe.log.3" (giving 3), and -1 for
        /// "probe.log", "probe.log.old" or any name without the "probe.log." prefix.
        /// </summary>
        public int ExtractRotationNumber(string file)
        {
            string extracted = Path.GetFileName(file);
            if (extracted == null)
            {
                return -1;
            }

            if (!extracted.StartsWith(TelemetryLogging.LogFileName + "."))
            {
                return -1;
            }

            int extractedNumber;
            if (int.TryParse(extracted.Substring(TelemetryLogging.LogFileName.Length + 1), out extractedNumber))
            {
                return extractedNumber;
            }
            return -1;
        }

        private void RotateScheduled()
        {
            CloseLogFileScheduled();
            string[] rotatedFiles = System.IO.Directory.GetFiles(this._directory, TelemetryLogging.LogFileName + ".*");
            SortedDictionary<int,string> parsedRotatedFiles = new SortedDictionary<int, string>(this._comparer);
            foreach (string file in rotatedFiles)
            {
                int number = ExtractRotationNumber(file);
                if (-1 != number)
                {
                    // If two names parse to the same number, such as "probe.log.1" and
                    // "probe.log.01", the one listed later replaces the other.
                    parsedRotatedFiles[number] = file;
                }
            }

            string currentOldFile = null;

            try
            {
                // The highest numbers are handled first, so each move goes to a name that is
                // already vacated; in ascending order, moving .0 to .1 would collide with the
                // existing .1.
                foreach (KeyValuePair<int, string> fileNumPair in parsedRotatedFiles)
                {
                    currentOldFile = fileNumPair.Value;
                    string newFile = _logFilePath + "." + (fileNumPair.Key + 1);
                    // Copies whose next number would reach _numberOfRotatedFiles are deleted
                    // instead of moved; with a limit of 4, probe.log.3 is removed and .2 becomes
                    // .3.
                    if (fileNumPair.Key + 1 >= this._numberOfRotatedFiles)
                    {
                        File.Delete(currentOldFile);
                    }
                    else
                    {
                        File.Move(currentOldFile, newFile);
                    }
                }

                // The live log becomes probe.log.0, and the OpenLogFileScheduled call below then
                // creates a fresh probe.log.
                File.Move(_logFilePath, _logFilePath + ".0");
            }
            catch (Exception e)
            {
                // Any failure skips the remaining moves, but files already moved stay moved; the
                // log is reopened regardless, so writing continues, possibly into the file that
                // was not rotated.
                this._logger.LogInfo("Exception while rotating file {0}; rotation aborted: {1}",
                    currentOldFile, e);
            }

            this.OpenLogFileScheduled();
        }

        private class Comparer : IComparer<int>
        {
            public int Compare(int x, int y)
            {
                // Subtracting x from y reverses the usual order, so the dictionary iterates from
                // the largest key down.
                return y -x;
            }
        }
    }
}
