/*
 * Builds a resume ("re") telemetry record that holds the current process id and an optional
 * comment, using the base class's record formatter.
 */
using System;
using System.ServiceProcess;


#pragma warning disable 162

namespace Core
{
    public class ResumeTelemetry : Telemetry
    {
        public override string ToString()
        {
            return ToString(null);
        }

        /// <summary>
        /// A null comment becomes empty. A comment that contains the field separator is replaced by
        /// a fixed placeholder, so the record keeps its field layout.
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

            return FormatRecord("re", System.Diagnostics.Process.GetCurrentProcess().Id, comments);
        }
    }
}
