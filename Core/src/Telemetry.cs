using System;
using System.Linq;

namespace Core
{
    /// <summary>
    /// Base of the telemetry records: a record is its tag and fields joined by " | ".
    /// </summary>
    public abstract class Telemetry
    {
        private const string FieldSeparator = " | ";

        protected Telemetry()
        {
        }

        protected static bool ContainsFieldSeparator(string text)
        {
            return text != null && text.Contains("|");
        }

        /// <summary>
        /// A record's free-text comment: null becomes empty, and text holding the field separator
        /// is replaced whole so the record keeps its field count.
        /// </summary>
        protected static string CleanComments(string comments)
        {
            if (comments == null)
            {
                return string.Empty;
            }
            return ContainsFieldSeparator(comments) ? "{contains field separator}" : comments;
        }

        protected static string FormatRecord(string tag, params object[] fields)
        {
            return string.Join(FieldSeparator, new[] { tag }.Concat(fields.Select(f => Convert.ToString(f) ?? string.Empty)));
        }
    }
}
