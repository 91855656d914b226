/*
 * An empty log appender that ignores every line it receives.
 */
namespace Core
{
    public class DebugConsoleAppender : ILogAppender
    {
        public void Log(LogType level, string line)
        {
        }
        public void Dispose()
        {
        }
    }
}
