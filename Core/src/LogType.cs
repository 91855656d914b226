namespace Core
{
    /// <summary>
    /// Log levels, most severe lowest: a message is written when its level is no greater than the
    /// logger's level. NONE is never written. The PascalCase names are aliases used by the tray program.
    /// </summary>
    public enum LogType
    {
        NONE = -1,
        OFF = 0,
        ALWAYS,
        FATAL,
        ERROR,
        WARN,
        NOTICE,
        INFO,
        DEBUG,
        DEBUG5,
        DEBUG6,
        TRACE,
        VERBOSE,
        ALL,

        Error = ERROR,
        Info = INFO,
        Debug = DEBUG,
        Trace = TRACE,
        Verbose = VERBOSE
    }
}
