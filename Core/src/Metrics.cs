using System;

namespace Core
{
    /// <summary>
    /// Process-wide counters sent with every sync. Read and change them only inside RunLocked.
    /// The counters restart after each successful sync; the times say since when the tunnel is
    /// connected and IP blocking is on (DateTime.MaxValue when not).
    /// </summary>
    public static class Metrics
    {
        private static readonly object s_lock = new object();

        public static ulong logBytesUsed;
        public static ulong logBytesUploaded;
        public static int successfulLogUploads;
        public static int failedLogUploads;
        public static int connectionAttempts;
        public static int connectionErrors;
        public static DateTime tunnelConnectedAt = DateTime.MaxValue;
        public static DateTime ipBlockingEnabledAt = DateTime.MaxValue;

        public static void RunLocked(Action action)
        {
            lock (s_lock)
            {
                action();
            }
        }

        public static SerializeableMetrics GetMetricsSerializable()
        {
            lock (s_lock)
            {
                return new SerializeableMetrics
                {
                    LogBytesUsed = logBytesUsed,
                    LogBytesUploaded = logBytesUploaded,
                    SuccessfulLogUploads = successfulLogUploads,
                    FailedLogUploads = failedLogUploads,
                    ConnectionAttempts = connectionAttempts,
                    ConnectionErrors = connectionErrors,
                    TunnelConnectedAt = FormatTime(tunnelConnectedAt),
                    IpBlockingEnabledAt = FormatTime(ipBlockingEnabledAt)
                };
            }
        }

        public static void ResetMetrics()
        {
            lock (s_lock)
            {
                logBytesUploaded = 0;
                successfulLogUploads = 0;
                failedLogUploads = 0;
                connectionAttempts = 0;
                connectionErrors = 0;
            }
        }

        /// <summary>
        /// UTC in ISO 8601, or empty when the time is not set.
        /// </summary>
        private static string FormatTime(DateTime time)
        {
            if (time == DateTime.MaxValue || time == DateTime.MinValue)
            {
                return string.Empty;
            }
            return time.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
