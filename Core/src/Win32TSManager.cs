/*
 * Lists local sessions by copying each native WTS_SESSION_INFO into a managed SessionInfo before
 * the native buffer is freed. It also returns a session's user token through WTSQueryUserToken.
 * Failures are reported through logging or a false return, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Core
{
    /// <summary>
    /// The local terminal-services sessions (wtsapi32) and their users' tokens.
    /// </summary>
    public static class Win32TSManager
    {
        /// <summary>
        /// Declared in native order with default numbering from 0, because State is marshalled as
        /// this enum's integer value.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Keeps only the id and state. The station-name pointer is left out because it points into
        /// the buffer that is freed after enumeration.
        /// </summary>
        public struct SessionInfo
        {
            public int SessionID;
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// The field layout must match the native struct, because entries are read from the native
        /// array one struct size apart.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            public IntPtr pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Zero stands for the local server in the WTS calls.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out Win32SafeTokenHandle phToken);

        public static List<SessionInfo> ListLocalSessions(ILogging logger)
        {
            var sessions = new List<SessionInfo>();
            IntPtr buffer;
            int count;
            // On failure, the error code is logged at debug level and an empty list is returned,
            // the same result as having no sessions.
            if (!WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, out buffer, out count))
            {
                logger.LogDebug("WTSEnumerateSessions failed with {0}", Marshal.GetLastWin32Error());
                return sessions;
            }

            try
            {
                // Entry i sits at buffer + i * size; using ToInt64 keeps the arithmetic right for
                // 64-bit pointers.
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    var info = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(WTS_SESSION_INFO));
                    sessions.Add(new SessionInfo { SessionID = info.SessionID, State = info.State });
                }
            }
            finally
            {
                // Freed in finally, so an exception while copying does not leak the native buffer.
                WTSFreeMemory(buffer);
            }
            return sessions;
        }

        /// <summary>
        /// Returns false when no token could be obtained. Because the import sets SetLastError,
        /// Marshal.GetLastWin32Error then holds the reason.
        /// </summary>
        public static bool QueryUserToken(int sessionId, out Win32SafeTokenHandle token)
        {
            return WTSQueryUserToken(sessionId, out token);
        }
    }
}
