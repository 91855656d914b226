/*
 * Builds a service-up ("up") telemetry record. It holds a fixed platform tag, the process id, the
 * local time at which the object was created, and an optional comment. A comment that contains the
 * field separator is replaced with a placeholder first.
 */
using System;

namespace Core
{
    public class ServiceUpTelemetry : Telemetry
    {
        public readonly DateTime localTimeStamp;
        public readonly String platform;
        public ServiceUpTelemetry()
            : base()
        {
            localTimeStamp = System.DateTime.Now;
            // The platform field is always "win". It is the first value passed to the record
            // formatter after the record type.
            platform = "win";
        }

        public string FormattedLocalTimestamp
        {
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

            // Field order in the record is: type tag, platform, process id, creation timestamp,
            // then comment.
            return FormatRecord("up", platform, System.Diagnostics.Process.GetCurrentProcess().Id, FormattedLocalTimestamp, comments);
        }

        public override string ToString()
        {
            return ToString(null);
        }
    }

}
