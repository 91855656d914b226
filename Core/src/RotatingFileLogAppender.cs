/*
 * Buffers log lines from any thread in a bounded in-memory queue and appends them to a file. A
 * thread that takes the write lock drains the queue, and afterwards it checks the file size and
 * age. When a limit is reached, Rotate shifts the numbered backups (".0", ".1", …), moves the live
 * file to ".0" and notifies subscribers. Three locks split the work: the queue lock guards the
 * buffer and the duplicate state, the write lock guards the stream and counters, and the rotation
 * lock lets only one rotation run at a time. Rotation takes the rotation lock before the write
 * lock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Text;

namespace Core
{
    public class RotatingFileLogAppender : ILogAppender
    {
        /// <summary>
        /// Subscribers receive every path whose final dot-separated part parses as an integer, plus
        /// whether the rotation was requested through ForceFileRotation.
        /// </summary>
        public delegate void FileRotationOccurred(RotatingFileLogAppender appender, string[] rotatedFiles, bool rotationWasForced);
        private readonly uint _rotateAfterMillis;
        private readonly uint _maxFileSize;
        /// <summary>
        /// Highest backup index kept, equal to maxRotatedFiles - 1. A value of -1 (maxRotatedFiles
        /// 0) turns off size- and time-based rotation in InnerLog.
        /// </summary>
        private readonly int _maxRotatedFileNumber;
        private readonly String _workingDirectory;
        private readonly String _baseFileName;
        private const int QueueCapacity = 500;
        private readonly Queue<byte[]> _logLines;

        private FileStream _stream;
        private readonly string _outputPath;
        private readonly string _firstRotatedFile;
        private readonly byte[] _crlf;

        private DateTime _lastRotationTime;
        /// <summary>
        /// Counted since the last rotation and written into the trailer that Rotate appends before
        /// it closes the file.
        /// </summary>
        private volatile int _linesDropped;
        private volatile int _linesWritten;
        private volatile bool _enabled;
        /// <summary>
        /// Stays true if ForceFileRotation loses the race for the rotation lock, so the next
        /// automatic rotation is reported as forced.
        /// </summary>
        private volatile bool _pendingForcedRotation;
        private readonly object _queueLock = new object();
        private readonly object _writeLock = new object();
        private readonly object _rotationLock = new object();

        /// <summary>
        /// Number of consecutive identical lines suppressed since the last distinct line; guarded
        /// by the queue lock.
        /// </summary>
        private uint _repeatCount;
        private readonly string RepeatFormatString = "    ==> Previous log line repeated {0} time(s)";
        private string _previousLine;
        private bool _removeDuplicateLines;

        public event FileRotationOccurred FileRotationOccurredEvent;

        public RotatingFileLogAppender(string directory, string filename, uint maxFileSize, uint rotateAfterSec, uint maxRotatedFiles, bool removeDuplicatedLines = false)
        {
            const uint MaxFixedTrailerSize = 512; // 0.5K
            const uint MinFixedTrailerSize = 64; // 0.064K

            // The calculation below takes 10% of the specified file size, capped at 512 bytes; amounts under 64 bytes are not trimmed.
            // This will be the fixed trailer around the edge of our file.   A file size rotate limit
            // of 0 means that only the time based rotation should matter.

            uint snipAmount = maxFileSize / 10;
            if (snipAmount > MaxFixedTrailerSize)
                snipAmount = MaxFixedTrailerSize;
            if (snipAmount < MinFixedTrailerSize)
                snipAmount = 0;

            maxFileSize -= snipAmount;

            _maxFileSize = maxFileSize;
            // With maxRotatedFiles 3 this is 2. Rotate then keeps the files ".0" to ".2": it
            // deletes index 2 or higher before shifting ".1" to ".2" and ".0" to ".1".
            _maxRotatedFileNumber = (int)maxRotatedFiles - 1;
            // Example: 3600 seconds becomes 3,600,000 ms; 0 turns off time-based rotation.
            _rotateAfterMillis = rotateAfterSec * 1000;
            _workingDirectory = directory;
            _baseFileName = filename;
            _logLines = new Queue<byte[]>(QueueCapacity);
            _outputPath = Path.Combine(_workingDirectory, _baseFileName);
            _firstRotatedFile = _outputPath + ".0";
            _crlf = Encoding.UTF8.GetBytes("\r\n");
            _lastRotationTime = DateTime.Now;

            _linesWritten = 0;
            _linesDropped = 0;
            _enabled = true;
            _pendingForcedRotation = false;
            _repeatCount = 0;
            _previousLine = null;
            _removeDuplicateLines = removeDuplicatedLines;
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public bool Enabled
        {
            get
            {
                return _enabled;
            }

            // Always routes through InnerLog with forceLog set, so the state-change message is
            // written even when logging has just been disabled. When the value is unchanged, msg
            // stays null and InnerLog returns without queuing anything.
            set
            {
                string msg = null;
                bool previous = _enabled;
                _enabled = value;
                if (previous != value)
                {
                    msg = String.Format("logging {0} at {1}", value ? "enabled" : "disabled", DateTime.Now);
                }
                InnerLog(LogType.ALWAYS, true, msg);
            }
        }

        public string LoggingDirectory { get { return _workingDirectory; } }

        /// <summary>
        /// Reads the open stream's length if there is one, and otherwise the file on disk. Rotated
        /// sizes come from every file named base plus any extension, so non-numbered extensions are
        /// counted too. Errors reading a length are ignored, and that file adds nothing.
        /// </summary>
        public ulong GetLogSize(bool includeRotatedFiles)
        {
            ulong totalSize = 0;
            if (_stream != null)
            {
                try { totalSize = (ulong)_stream.Length; }
                catch (Exception) { }
            }
            else if (File.Exists(_outputPath))
            {
                FileInfo fileInfo = new FileInfo(_outputPath);
                try { totalSize = (ulong)fileInfo.Length; }
                catch (Exception) { }
            }

            if (includeRotatedFiles)
            {
                string[] logFileNames = Directory.GetFiles(_workingDirectory, _baseFileName + ".*");

                foreach (string f in logFileNames)
                {
                    if (File.Exists(f))
                    {
                        FileInfo fileInfo = new FileInfo(f);
                        try { totalSize += (ulong)fileInfo.Length; }
                        catch (Exception) { }
                    }
                }
            }

            return totalSize;
        }

        public void Dispose()
        {
            if (_stream != null)
            {
                lock (_writeLock)
                {
                    // Another thread's rotation may have closed the stream since the check above.
                    if (_stream != null)
                    {
                        _stream.Close();
                    }
                    _stream = null;
                }
            }
        }
        public string BaseLogFile
        {
            get
            {
                return _outputPath;
            }
        }
        /// <summary>
        /// If another thread is already rotating, Rotate returns at once and the flag stays set for
        /// the next automatic rotation.
        /// </summary>
        public void ForceFileRotation()
        {
            _pendingForcedRotation = true;
            Rotate(_pendingForcedRotation);
        }
        private void Rotate(bool forced)
        {
            // Only one rotation runs at a time; a concurrent caller skips this one instead of
            // waiting.
            if (!Monitor.TryEnter(_rotationLock))
            {
                return;
            }

            try
            {
                List<string> rotatedFiles = new List<string>();

                lock (_writeLock)
                {
                    // Nothing has been written since the last rotation, so an unforced rotation
                    // would only produce an empty file. The finally block still releases the
                    // rotation lock.
                    if ((0 == _linesWritten) && !forced)
                    {
                        return;
                    }

                    // A forced rotation with no lines written skips the file shuffling and only
                    // resets the timer and notifies subscribers.
                    if (_linesWritten > 0 && _stream != null)
                    {
                        // close the old file stream as well
                        try
                        {
                            string fileRotationStatus = String.Format("Log lines written: {0}, Log lines dropped: {1}\r\n", _linesWritten, _linesDropped);
                            byte[] fileRotationStatusBytes = Encoding.UTF8.GetBytes(fileRotationStatus);
                            _stream.Write(fileRotationStatusBytes, 0, fileRotationStatusBytes.Length);
                            _stream.Write(_crlf, 0, _crlf.Length);
                        }
                        catch (Exception)
                        {
                        }

                        // The stream is closed and set to null before the files are moved. The
                        // next write in InnerLog reopens the base path as a new file.
                        _stream.Close();
                        _stream = null;
                        _linesWritten = 0;
                        _linesDropped = 0;

                        // look for existing roll overs, and remove those past the limit
                        string[] files = Directory.GetFiles(_workingDirectory, _baseFileName + ".*");

                        foreach (string f in files)
                        {
                            // The whole path is split, so only its last dot-separated part is
                            // treated as the backup index; non-numeric extensions are left alone.
                            string[] splits = f.Split(new char[] { '.' });
                            int index;
                            if (int.TryParse(splits[splits.Length - 1], out index))
                            {
                                if (index >= _maxRotatedFileNumber)
                                {
                                    try
                                    {
                                        File.Delete(f);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }

                        // cycle through the other outputs
                        for (int i = _maxRotatedFileNumber; i > 0; i--)
                        {
                            try
                            {
                                string lastFile = string.Format("{0}.{1}", _outputPath, i - 1);
                                if (File.Exists(lastFile))
                                {
                                    string nextFile = string.Format("{0}.{1}", _outputPath, i);
                                    File.Move(lastFile, nextFile);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // this will be the last file, but if there is an error
                        // we need to protect current logging.
                        try
                        {
                            if (File.Exists(_outputPath))
                            {
                                // If this move fails, the base file stays in place and later
                                // writes are appended to it.
                                File.Move(_outputPath, _firstRotatedFile);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    _lastRotationTime = DateTime.Now;
                    // collect the numbered rotated files
                    string[] currentFiles = Directory.GetFiles(_workingDirectory, _baseFileName + ".*");

                    foreach (string f in currentFiles)
                    {
                        string[] splits = f.Split(new char[] { '.' });
                        int index;
                        if (int.TryParse(splits[splits.Length - 1], out index))
                        {
                            rotatedFiles.Add(f);
                        }
                    }
                }

                // Handlers run after the write lock is released, so other threads can keep writing
                // while subscribers work.
                if (FileRotationOccurredEvent != null)
                {
                    Delegate[] subscribedEvents = FileRotationOccurredEvent.GetInvocationList();
                    // raise our events individually, with the option of not
                    // causing an error for our main thread if one or more fails.
                    foreach (FileRotationOccurred f in subscribedEvents)
                    {
                        try
                        {
                            // Each handler gets its own array copy, and its exceptions are
                            // swallowed so the remaining handlers still run.
                            f(this, rotatedFiles.ToArray(), forced);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            finally
            {
                if (forced)
                {
                    _pendingForcedRotation = false;
                }
                Monitor.Exit(_rotationLock);
            }
        }

        public void Log(LogType level, string line)
        {
            InnerLog(level, false, line);
        }

        private void InnerLog(LogType level, bool forceLog, string line)
        {
            if (!_enabled && !forceLog)
            {
                return;
            }

            if (String.IsNullOrEmpty(line))
            {
                return;
            }

            bool shouldRotate;
            byte[] lineBytes;
            try
            {
                lineBytes = Encoding.UTF8.GetBytes(line);

                // queue it
                lock (_queueLock)
                {
                    // When the queue is full, the line is counted as dropped instead of blocking
                    // the caller.
                    if (_logLines.Count < QueueCapacity - 1)
                    {
                        if (_removeDuplicateLines)
                        {
                            // A repeated line is not queued; only the count grows. The summary
                            // line is queued when a different line arrives, so a run that ends the
                            // log stays uncounted until then.
                            if (line == _previousLine)
                            {
                                ++_repeatCount;
                            }
                            else if (_repeatCount > 0)
                            {
                                string repeatedLine = String.Format(RepeatFormatString, _repeatCount);
                                _logLines.Enqueue(Encoding.UTF8.GetBytes(repeatedLine));
                                _repeatCount = 0;
                            }
                            _previousLine = line;
                        }

                        // Skips enqueuing while a repeat run is active, which covers the duplicate
                        // itself.
                        if (_repeatCount == 0)
                        {
                            _logLines.Enqueue(lineBytes);
                        }
                    }
                    else
                    {
                        ++_linesDropped;
                    }
                }
            }
            catch (Exception)
            {
                return;
            }

            shouldRotate = false;
            // Only one thread writes at a time. If another thread holds the lock, this line stays
            // queued for a later drain instead of blocking the caller.
            if (Monitor.TryEnter(_writeLock))
            {
                byte[][] lines = null;

                try
                {
                    lock (_queueLock)
                    {
                        if (_logLines.Count == 0)
                        {
                            return;
                        }
                        // The queue is copied and cleared under the queue lock, so producers are
                        // blocked only briefly while the file I/O happens outside it.
                        lines = _logLines.ToArray();
                        _logLines.Clear();
                    }

                    if (_stream != null)
                    {
                        // Always write at the end of the file, in case it was moved or shrunk while open.
                        _stream.Seek(0, SeekOrigin.End);
                    }

                    foreach (byte[] l in lines)
                    {
                        try
                        {
                            if (_stream == null)
                            {
                                // Reopens or creates the file after a rotation or a failed write;
                                // ReadWrite sharing lets other readers open the log while it is
                                // written.
                                _stream = new FileStream(_outputPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                            }

                            _stream.Write(l, 0, l.Length);
                            _stream.Write(_crlf, 0, _crlf.Length);
                            ++_linesWritten;
                        }
                        catch (Exception)
                        {
                            if (_stream != null)
                            {
                                try
                                {
                                    // force a close
                                    _stream.Close();
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // A failed write drops that line and discards the stream, so the next
                            // line tries to reopen the file.
                            _stream = null;
                        }
                    }

                    if (_stream != null)
                    {
                        _stream.Flush();

                        DateTime now = DateTime.Now;

                        // Do we need to rotate our files?
                        if (_maxRotatedFileNumber >= 0)
                        {
                            // Compares against the size reduced by the trailer allowance computed
                            // in the constructor.
                            shouldRotate = ((_maxFileSize != 0) && (_stream.Length >= _maxFileSize));
                            shouldRotate |= (_rotateAfterMillis != 0) && (now.Subtract(_lastRotationTime).TotalMilliseconds >= _rotateAfterMillis);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(_writeLock);
                }
            }

            // Rotate is called after the write lock is released so that locks are taken in
            // Rotate's order: rotation lock first, then write lock.
            if (shouldRotate)
            {
                Rotate(_pendingForcedRotation);
            }
        }
    }
}
