/*
 * Checks whether an HTTP endpoint answers a metadata request with status 200, calling WinHTTP
 * through P/Invoke. AzureTestUsingMetadata follows the order WinHTTP requires: open a session,
 * connect to the server and port, open a GET request for the path, add the "metadata: true"
 * header, send, receive the response, then read the status code as a number. Any failing step
 * throws, and the single catch turns that into false. Every handle that was opened is closed
 * afterwards, and the constants and static fields supply the flag and "none" values these calls
 * take.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Core
{
    public class AzureDetectionViaHeaders
    {
        /// <summary>
        /// Zero selects the default-proxy access type and passes no proxy name or bypass list to
        /// WinHttpOpen.
        /// </summary>
        private const uint WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0u;
        private const uint WINHTTP_NO_PROXY_NAME = 0u;
        private const uint WINHTTP_NO_PROXY_BYPASS = 0u;
        /// <summary>
        /// Added as a raw header line, which WinHttpAddRequestHeaders parses as header name
        /// "metadata" with value "true".
        /// </summary>
        private const string MetadataRequiredHeader = "metadata: true";
        private const string WINHTTP_NO_REFERER = null;
        private const string WINHTTP_DEFAULT_ACCEPT_TYPES = null;
        /// <summary>
        /// Has the same bit value as WINHTTP_QUERY_FLAG_NUMBER, but the two go to different calls:
        /// this one is a modifier for WinHttpAddRequestHeaders, the other an info-level flag for
        /// WinHttpQueryHeaders.
        /// </summary>
        private const uint WINHTTP_ADDREQ_FLAG_ADD = 0x20000000u;
        private const string WINHTTP_NO_ADDITIONAL_HEADERS = null;
        /// <summary>
        /// Asks WinHttpQueryHeaders for the response status code; when OR'd with
        /// WINHTTP_QUERY_FLAG_NUMBER, the code comes back as a 32-bit number rather than as text.
        /// </summary>
        private const int WINHTTP_QUERY_STATUS_CODE = 19;
        private const int WINHTTP_QUERY_FLAG_NUMBER = 0x20000000;
        private const string WINHTTP_HEADER_NAME_BY_INDEX = null;
        private const int WINHTTP_QUERY_RAW_HEADERS_CRLF = 22;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        private static IntPtr WINHTTP_NO_REQUEST_DATA = IntPtr.Zero;
        private static long WINHTTP_NO_HEADER_INDEX = 0L;
        private static StringBuilder WINHTTP_NO_OUTPUT_BUFFER = new StringBuilder();

        /// <summary>
        /// Request flags for the enum-typed WinHttpOpenRequest overload; BYPASS_PROXY_CACHE and
        /// REFRESH share bit 0x100, so either name sets the same flag.
        /// </summary>
        [Flags]
        public enum InternetFlags : uint
        {
            ESCAPE_PERCENT = 0x00000004,
            NULL_CODEPAGE = 0x00000008,
            ESCAPE_DISABLE = 0x00000040,
            ESCAPE_DISABLE_QUERY = 0x00000080,
            BYPASS_PROXY_CACHE = 0x00000100,
            REFRESH = 0x00000100,
            SECURE = 0x00800000,
            ASYNC = 0x10000000,
        }

        /// <summary>
        /// Both overloads bind the same WinHttpOpenRequest export and differ only in the flags
        /// parameter type. The literal 0 passed in AzureTestUsingMetadata picks the int overload,
        /// because an exact int match beats the implicit zero-to-enum conversion.
        /// </summary>
        [DllImport("winhttp.dll", EntryPoint = "WinHttpOpenRequest", SetLastError = true)]
        private static extern IntPtr WinHttpOpenRequest(IntPtr hConnect,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszVerb,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszObjectName,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszVersion,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszReferrer,
            ref byte[] ppwszAcceptTypes,
            InternetFlags dwFlags);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpConnect", SetLastError = true)]
        private static extern IntPtr WinHttpConnect(IntPtr hSession,
            [MarshalAs(UnmanagedType.LPWStr)] string pswzServerName,
            short nServerPort,
            int dwReserved);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpOpenRequest", SetLastError = true)]
        private static extern IntPtr WinHttpOpenRequest(IntPtr hConnect,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszVerb,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszObjectName,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszVersion,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszReferrer,
            ref byte[] ppwszAcceptTypes,
            int dwFlags);

        /// <summary>
        /// A header length of -1 tells WinHTTP that the string is zero-terminated, so WinHTTP
        /// measures it itself.
        /// </summary>
        [DllImport("winhttp.dll", EntryPoint = "WinHttpAddRequestHeaders", SetLastError = true)]
        private static extern bool WinHttpAddRequestHeaders(IntPtr hRequest,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszHeaders,
            int dwHeadersLength,
            uint dwModifiers);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpSendRequest", SetLastError = true)]
        private static extern bool WinHttpSendRequest(IntPtr hRequest, string pwszHeaders, int dwHeadersLength,
            IntPtr lpOptional, uint dwOptionalLength, uint dwTotalLength, int dwContext);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpReceiveResponse", SetLastError = true)]
        private static extern bool WinHttpReceiveResponse(IntPtr hRequest, int lpReserved);

        /// <summary>
        /// The buffer length is given in bytes and updated through the ref argument; with the
        /// number flag, the buffer receives raw integer bytes instead of text.
        /// </summary>
        [DllImport("winhttp.dll", EntryPoint = "WinHttpQueryHeaders", SetLastError = true)]
        private static extern bool WinHttpQueryHeaders(IntPtr lngHttpRequest, int lngInfoLevel,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszHeaderName,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer,
            ref int lngBufferLength,
            ref long lngIndex);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        private static extern uint GetLastError();

        [DllImport("winhttp.dll", EntryPoint = "WinHttpQueryDataAvailable", SetLastError = true)]
        private static extern bool WinHttpQueryDataAvailable(IntPtr hRequest, ref uint lpdwNumberOfBytesAvailable);

        [DllImport("Kernel32.dll", EntryPoint = "RtlZeroMemory")]
        private static extern void ZeroMemory(IntPtr dest, IntPtr size);

        [DllImport("kernel32.dll", EntryPoint = "MultiByteToWideChar")]
        private static extern int MultiByteToWideChar(uint CodePage, uint dwFlags, string lpMultiByteStr, int cbMultiByte,
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpWideCharStr,
            int cchWideChar);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpCloseHandle", SetLastError = true)]
        private static extern bool WinHttpCloseHandle(IntPtr hInternet);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpOpen", SetLastError = true)]
        private static extern IntPtr WinHttpOpen([MarshalAs(UnmanagedType.LPWStr)] string pszAgent,
            uint dwAccessType, uint pszProxy, uint pszProxyBypass, uint dwFlags);

        [DllImport("winhttp.dll", EntryPoint = "WinHttpReadData", SetLastError = true)]
        private static extern bool WinHttpReadData(IntPtr hRequest, char[] lpBuffer, int dwNumberOfBytesToRead,
            ref int lpdwNumberOfBytesRead);

        /// <summary>
        /// Returns true only when every WinHTTP step succeeds and the status code read back is 200.
        /// Connection failures and non-200 replies both yield false instead of throwing. url is
        /// passed as the request's object path.
        /// </summary>
        public static bool AzureTestUsingMetadata(string serverName, short port, string url)
        {
            bool result = true;
            // Handles start at zero so the cleanup below can tell which ones were opened when a
            // step throws partway through.
            IntPtr session = IntPtr.Zero;
            IntPtr connection = IntPtr.Zero;
            IntPtr request = IntPtr.Zero;

            try
            {
                session = WinHttpOpen("WinHTTP connection from WS to IMDS",
                    WINHTTP_ACCESS_TYPE_DEFAULT_PROXY, WINHTTP_NO_PROXY_NAME, WINHTTP_NO_PROXY_BYPASS, 0u);
                if (session == IntPtr.Zero)
                {
                    throw new Exception("Failed to create session");
                }

                connection = WinHttpConnect(session, serverName, port, 0);
                if (connection == IntPtr.Zero)
                {
                    throw new Exception("Failed to connect");
                }

                byte[] acceptTypes = null;
                // Null version and referrer make WinHTTP use its default HTTP version and send no
                // Referer header.
                request = WinHttpOpenRequest(connection, "GET", url, null, WINHTTP_NO_REFERER, ref acceptTypes, 0);
                if (request == IntPtr.Zero)
                {
                    throw new Exception("Failed to open request");
                }

                if (!WinHttpAddRequestHeaders(request, MetadataRequiredHeader, -1, WINHTTP_ADDREQ_FLAG_ADD))
                {
                    throw new Exception(" Failed in WinHttpAddRequestHeaders");
                }

                if (!WinHttpSendRequest(request, WINHTTP_NO_ADDITIONAL_HEADERS, 0, WINHTTP_NO_REQUEST_DATA, 0u, 0u, 0))
                {
                    throw new Exception("Failed in WinHttpSendRequest");
                }

                // Four bytes, the size of the 32-bit status number that WinHttpQueryHeaders writes
                // when the number flag is set.
                int statusCodeLength = sizeof(uint);
                if (!WinHttpReceiveResponse(request, 0))
                {
                    throw new Exception("Failed in WinHttpReceiveReponse");
                }

                // Capacity 256 gives the marshaller a native buffer far larger than the four bytes
                // needed; only the first character is read after the call.
                StringBuilder statusCode = new StringBuilder("abce", 256);
                // WinHTTP advances the index it is given, so each query starts from its own copy.
                long headerIndex = WINHTTP_NO_HEADER_INDEX;
                if (!WinHttpQueryHeaders(request, WINHTTP_QUERY_STATUS_CODE | WINHTTP_QUERY_FLAG_NUMBER, WINHTTP_HEADER_NAME_BY_INDEX,
                        statusCode, ref statusCodeLength, ref headerIndex))
                {
                    throw new Exception("Failed in WinHttpQueryHeaders");
                }

                // The 32-bit number fills the first UTF-16 slots of the buffer, so the first char
                // holds its low 16 bits. Status 200 gives char code 200 and compares equal, while
                // 404 gives char code 404 and yields false.
                result = statusCode[0] == 200;
            }
            catch (Exception)
            {
                // Any failed step ends here; the exception and its message are dropped, so callers
                // see only false.
                result = false;
            }

            // Cleanup runs after both success and failure because the catch absorbs every
            // exception; each handle is closed only if it was opened.
            if (request != IntPtr.Zero)
            {
                WinHttpCloseHandle(request);
            }
            if (session != IntPtr.Zero)
            {
                WinHttpCloseHandle(session);
            }
            if (connection != IntPtr.Zero)
            {
                WinHttpCloseHandle(connection);
            }

            return result;
        }
    }
}
