/*
 * Builds a service-down ("dn") telemetry record that holds the process id, the local time at which
 * the object was created, and an optional comment. The comment is cleaned the same way as in the
 * other telemetry records.
 */
using System;

namespace Core
{
    public class ServiceDownTelemetry : Telemetry
    {
        public readonly DateTime localTimeStamp;

        public ServiceDownTelemetry()
            : base()
        {
            // The time is captured once, in the constructor. A record formatted later therefore
            // still reports when the object was created.
            localTimeStamp = System.DateTime.Now;
        }

        public string FormattedLocalTimestamp
        {
            // The "zzz" specifier appends the local UTC offset, for example +02:00, after the
            // time.
            get { return localTimeStamp.ToString("yyy-MM-ddTHH':'mm':'sszzz"); }
        }

        public string ToString(string comments)
        {
            if (null == comments)
            {
                comments = String.Empty;
            }
            else if (ContainsFieldSeparator(comments))
            {
                comments = "{contains field separator}";
            }

            return FormatRecord("dn", System.Diagnostics.Process.GetCurrentProcess().Id, FormattedLocalTimestamp, comments);
        }

        public override string ToString()
        {
            return ToString(null);
        }
    }

}
