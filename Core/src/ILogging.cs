/*
 * The logging surface the code depends on: Log with a level, a composite format string and its
 * arguments; one shortcut per level; and IsEnabledFor, so a caller can test a level before
 * building costly arguments.
 */
namespace Core
{
    public interface ILogging
    {
        void Log(LogType level, string formatString, params object[] data);
        void LogFatal(string formatString, params object[] data);
        void LogError(string formatString, params object[] data);
        void LogWarn(string formatString, params object[] data);
        void LogNotice(string formatString, params object[] data);
        void LogInfo(string formatString, params object[] data);
        void LogDebug(string formatString, params object[] data);
        void LogTrace(string formatString, params object[] data);
        void LogVerbose(string formatString, params object[] data);
        bool IsEnabledFor(LogType type);
    }
}
