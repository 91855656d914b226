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

        protected static string FormatRecord(string tag, params object[] fields)
        {
            return string.Join(FieldSeparator, new[] { tag }.Concat(fields.Select(f => Convert.ToString(f) ?? string.Empty)));
        }
    }
}
