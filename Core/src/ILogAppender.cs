/*
 * A disposable log sink that receives one line at a time, together with its level.
 */
using System;

namespace Core
{
    public interface ILogAppender : IDisposable
    {
        void Log(LogType level, string line);
    }
}
