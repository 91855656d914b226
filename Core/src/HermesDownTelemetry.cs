/*
 * Formats a telemetry record from a fixed tag, the current process ID and a comment; a null
 * comment becomes empty and one that holds the field separator is replaced by a placeholder.
 */
using System.Diagnostics;

namespace Core
{
    public class HermesDownTelemetry : Core.Telemetry
    {
        public override string ToString()
        {
            return ToString(string.Empty);
        }

        public string ToString(string comments)
        {
            if (comments == null)
            {
                comments = string.Empty;
            }
            else if (ContainsFieldSeparator(comments))
            {
                comments = "{contains field separator}";
            }

            return FormatRecord("id", Process.GetCurrentProcess().Id, comments);
        }
    }
}
