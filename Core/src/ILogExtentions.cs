/*
 * Adds Trace and Verbose methods to log4net's ILog. Each message-only overload passes a null
 * exception to the overload that logs at log4net's Trace or Verbose level.
 */
using System;
using log4net;
using log4net.Core;

namespace Core
{
    public static class ILogExtentions
    {
        public static void Trace(this ILog log, string message, Exception exception)
        {
            // Passing typeof(Logging) as the stack boundary type makes log4net's caller location
            // skip frames from that class.
            log.Logger.Log(typeof(Logging), Level.Trace, message, exception);
        }

        public static void Trace(this ILog log, string message)
        {
            log.Trace(message, null);
        }

        public static void Verbose(this ILog log, string message, Exception exception)
        {
            log.Logger.Log(typeof(Logging), Level.Verbose, message, exception);
        }
        public static void Verbose(this ILog log, string message)
        {
            log.Verbose(message, null);
        }
    }
}
