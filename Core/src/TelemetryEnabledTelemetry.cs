/*
 * Formats a "te" record with the process id, an ERC state code and a local timestamp that includes
 * the UTC offset. State and time are fixed at construction, so the record describes when the
 * object was made, not when ToString runs.
 */
using System;
using System.Diagnostics;

namespace Core
{
    public class TelemetryEnabledTelemetry : StateTelemetry
    {
        public readonly DateTime localTimeStamp;

        public readonly ErcState state;

        public TelemetryEnabledTelemetry(DnsRunState runState)
        {
            state = StateTelemetry.RunStateToErcState(runState);
            localTimeStamp = DateTime.Now;
        }

        public string FormattedLocalTimestamp
        {
            get
            {
                // The zzz specifier appends the local offset, such as +02:00.
                return localTimeStamp.ToString("yyy-MM-ddTHH':'mm':'sszzz");
            }
        }


        public override string ToString()
        {
            return ToString(null);
        }

        public string ToString(string comments)
        {
            if (comments == null)
            {
                comments = string.Empty;
            }
            else
            {
                // A comment holding the field separator is replaced by a fixed placeholder, which
                // keeps the record's field layout intact.
                if (ContainsFieldSeparator(comments))
                {
                    comments = "{contains field separator}";
                }
            }

            // "te | processId | currentState | timestamp | comments"
            //
            return FormatRecord("te", Process.GetCurrentProcess().Id,(int)state, FormattedLocalTimestamp, comments);
        }
    }
}
