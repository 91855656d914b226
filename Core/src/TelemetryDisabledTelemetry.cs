/*
 * Formats a "td" telemetry record made of the current process id and an optional comment, built
 * through the base class's FormatRecord.
 */
using System.Diagnostics;

namespace Core
{
    public class TelemetryDisabledTelemetry : Telemetry
    {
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
                // A comment containing the field separator is swapped for a fixed placeholder
                // instead of being written as given.
                if (ContainsFieldSeparator(comments))
                {
                    comments = "{contains field separator}";
                }
            }

            return FormatRecord("td", Process.GetCurrentProcess().Id, comments);
        }
    }
}
