/*
 * Builds a suspend ("su") telemetry record that holds the current process id and an optional
 * comment.
 */
using System;

namespace Core
{
    public class SuspendTelemetry : Telemetry
    {
        public override string ToString()
        {
            return ToString(null);
        }

        /// <summary>
        /// A null comment becomes empty, and a comment that contains the field separator is
        /// replaced by a placeholder before formatting.
        /// </summary>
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

            return FormatRecord("su", System.Diagnostics.Process.GetCurrentProcess().Id, comments);
        }
    }

}
