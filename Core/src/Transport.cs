/*
 * Sends HTTP HEAD, GET, conditional GET and form POST requests through HttpWebRequest, making up
 * to two attempts per call and switching between the system default proxy and a direct connection
 * after failures. The static constructor builds a descending list of TLS levels, and DetectMask
 * then probes which of them ServicePointManager accepts up to a configured maximum, records the
 * combined mask and restores the original setting. Each instance constructor applies that mask
 * process-wide unless a flag says to skip it, and it also sets other global ServicePointManager
 * options. Every request method first sets the global WebRequest.DefaultWebProxy from its
 * instance's _useProxy flag, so all instances share and overwrite that setting. Instances are
 * created only through ConstructTransport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Core
{
    public class Transport : ITransport
    {
        /// <summary>
        /// Every request loop runs MaxRetries + 1 = 2 attempts, with i = 0 and i = 1; failure
        /// details are kept only when i &gt;= MaxRetries, which means only from the second attempt.
        /// </summary>
        private const int MaxRetries = 1;
        /// <summary>
        /// Applies only to manual redirects in SendWebPOST: three redirects are followed without
        /// using up an attempt, and the fourth resets to the original URL.
        /// </summary>
        private const int MaxRedirects = 3;
        private const string ContentEncoding = "Content-Encoding";
        private const string GzipEncoding = "gzip";
        /// <summary>
        /// Captured once in the static constructor, before any instance sets
        /// WebRequest.DefaultWebProxy to null, so it can be put back later; while it is null the
        /// proxy-toggle messages are not logged.
        /// </summary>
        private static readonly IWebProxy s_defaultWebProxy;
        private readonly ILogging _logger;
        /// <summary>
        /// Starts as true and is flipped after final-attempt connection failures; it is read only
        /// at the start of each request method, so a flip takes effect on the next call and not on
        /// the retry inside the same call.
        /// </summary>
        private bool _useProxy;

        #region TLS Detection
        /// <summary>
        /// Holds the result of the DetectMask run in the static constructor; the instance
        /// constructor logs the detected mask only when this is true.
        /// </summary>
        private static bool s_detectResult;
        /// <summary>
        /// Ordered from the highest level to the lowest, so the detected mask's readable name lists
        /// the highest level first, for example "TLS 1.2, TLS 1.1".
        /// </summary>
        private static readonly List<OurSecurityProtocols> s_tlsLevels;
        /// <summary>
        /// The enum values already in s_tlsLevels, used by DetectMask to spot SecurityProtocolType
        /// members that are not listed yet.
        /// </summary>
        private static readonly HashSet<SecurityProtocolType> s_tlsLevelsHash;
        /// <summary>
        /// The OR of every level that DetectMask accepted; it stays SystemDefault (0) when none was
        /// accepted.
        /// </summary>
        private static SecurityProtocolType s_mMaskDetected;
        private static string s_mMaskDetectedHr;
        /// <summary>
        /// Set only when SetTlsMaskToUse succeeds; GetDefaultMask reports the reverse of it.
        /// </summary>
        private static bool s_mMaskInUseHasBeenSet;
        private static bool s_mMaskInUseHasDetected;

        /// <summary>
        /// Pairs a display name with its enum value, so the detected mask can be logged both as a
        /// number and as a readable list.
        /// </summary>
        private class OurSecurityProtocols
        {
            public readonly string name;
            public readonly SecurityProtocolType value;

            public OurSecurityProtocols(string name, SecurityProtocolType value)
            {
                this.name = name;
                this.value = value;
            }
        }

        /// <summary>
        /// Returns the detection flag and, when it is set, the stored mask and its readable names;
        /// otherwise it returns SystemDefault with "UNKNOWN".
        /// </summary>
        public static bool GETTlsMaskDetectedDetails(out SecurityProtocolType mask, out string maskHR)
        {
            bool is_successful = s_mMaskInUseHasDetected;

            if (s_mMaskInUseHasDetected)
            {
                mask = s_mMaskDetected;
                maskHR = s_mMaskDetectedHr;
                return is_successful;
            }
            else
            {
                mask = SecurityProtocolType.SystemDefault;
                maskHR = "UNKNOWN";
                return is_successful;
            }
        }

        /// <summary>
        /// Changes the process-wide protocol mask; when the runtime rejects the mask with
        /// NotSupportedException it returns false and leaves s_mMaskInUseHasBeenSet unchanged.
        /// </summary>
        public static bool SetTlsMaskToUse(SecurityProtocolType mask)
        {
            bool is_successful = true;
            try
            {
                ServicePointManager.SecurityProtocol = mask;
                s_mMaskInUseHasBeenSet = true;
            }
            catch (NotSupportedException)
            {
                is_successful = false;
            }
            return is_successful;
        }

        /// <summary>
        /// Runs once before first use; the level list and its hash must be filled before
        /// DetectMask, which reads both.
        /// </summary>
        static Transport()
        {
            // Relies on listing TLS levels in descending order
            s_tlsLevels = new List<OurSecurityProtocols>();
            s_tlsLevelsHash = new HashSet<SecurityProtocolType>();
            s_mMaskDetected = SecurityProtocolType.SystemDefault;
            s_mMaskDetectedHr = "DEFAULT";
            s_mMaskInUseHasBeenSet = false;
            s_mMaskInUseHasDetected = true;

            // Saved before any request method can replace the global proxy with null.
            s_defaultWebProxy = WebRequest.DefaultWebProxy;
            s_tlsLevels.Add(new OurSecurityProtocols("TLS 1.3", SecurityProtocolType.Tls13));
            s_tlsLevels.Add(new OurSecurityProtocols("TLS 1.2", SecurityProtocolType.Tls12));
            s_tlsLevels.Add(new OurSecurityProtocols("TLS 1.1", SecurityProtocolType.Tls11));
            s_tlsLevels.Add(new OurSecurityProtocols("TLS 1.0", SecurityProtocolType.Tls));
            s_tlsLevels.Add(new OurSecurityProtocols("SSL 3", SecurityProtocolType.Ssl3));

            for (int i = 0; i < s_tlsLevels.Count; i++)
            {
                s_tlsLevelsHash.Add(s_tlsLevels[i].value);
            }
            // Detection happens once here; each instance constructor then applies the result
            // without probing again.
            s_detectResult = DetectMask();
        }

        /// <summary>
        /// Returns true while no mask has been applied through SetTlsMaskToUse, along with whatever
        /// ServicePointManager currently holds.
        /// </summary>
        public static bool GetDefaultMask(out SecurityProtocolType mask)
        {
            bool using_def = !s_mMaskInUseHasBeenSet;
            mask = ServicePointManager.SecurityProtocol;

            return using_def;
        }

        /// <summary>
        /// Probes each level by assigning it alone to ServicePointManager.SecurityProtocol, ORs
        /// together every level accepted at or below the configured maximum, and then restores the
        /// original mask, so the probe leaves the global setting unchanged.
        /// </summary>
        public static bool DetectMask()
        {
            bool detection_is_success = false;

            // Check for dynamically added TLS Security Protocols > TLS 1.3, and add them.
            // Known ones will have already been added to the hashset
            foreach (SecurityProtocolType protocol in Enum.GetValues(typeof(SecurityProtocolType)))
            {
                // Skips SystemDefault (0), which is not a protocol level.
                if ((int)protocol != 0) // default
                {
                    string name = protocol.ToString();

                    // Is this new?
                    if (!s_tlsLevelsHash.Contains(protocol))
                    {
                        // Since it's new, it's likely a higher value than all existing ones, so put it first
                        s_tlsLevels.Insert(0, new OurSecurityProtocols(name, protocol));
                    }
                }
            }

            // Saved so that the probe's trial assignments can be undone at the end.
            SecurityProtocolType original_mask = ServicePointManager.SecurityProtocol;

            SecurityProtocolType test_mask = SecurityProtocolType.SystemDefault;
            string test_maskhr = "";
            int levelIndex = 0, detected_index = -1;
            int tls_maximum_level = 0;

            // TLSMaximumLevel is compared with each level's numeric enum value; for example, 3072
            // (Tls12) allows TLS 1.2 and TLS 1.1 but excludes TLS 1.3 (12288).
            tls_maximum_level = Flags.GetFlags(TransportGlobals.transportLogger).TLSMaximumLevel;

            // levelIndex advances in finally together with i, so a level that throws still moves
            // the loop on to the next one.
            for (int i = 0; i < s_tlsLevels.Count; i++)
            {
                try
                {
                    // SSL 3 and TLS 1.0 are never added to the mask.
                    if (tls_maximum_level >= (int)s_tlsLevels[levelIndex].value && s_tlsLevels[levelIndex].value > SecurityProtocolType.Tls)
                    {
                        // Assigning a single level throws NotSupportedException when the runtime
                        // cannot use it; that assignment is the probe, and the mask is only
                        // extended after it succeeds.
                        ServicePointManager.SecurityProtocol = s_tlsLevels[levelIndex].value;
                        // Worked example with a maximum of 3072: Tls13 is skipped, Tls12 (3072)
                        // and Tls11 (768) are accepted, and Tls (192) and Ssl3 (48) fail the ">
                        // Tls" test, giving a mask of 3840 (0xF00) named "TLS 1.2, TLS 1.1".
                        test_mask |= s_tlsLevels[levelIndex].value;
                        if (test_maskhr.Length > 0)
                        {
                            test_maskhr += ", ";
                        }
                        test_maskhr += s_tlsLevels[levelIndex].name;
                        // Any accepted level makes this non-negative; only that fact is checked
                        // afterwards.
                        detected_index = levelIndex;
                    }
                }
                catch (NotSupportedException)
                {
                    // too high a version
                }
                finally
                {
                    levelIndex++;
                }
            }

            // When no level was accepted, for example with a maximum of 0, the stored mask stays
            // SystemDefault and the method returns false.
            if (detected_index > -1)
            {
                s_mMaskDetected = test_mask;
                s_mMaskDetectedHr = test_maskhr;
                detection_is_success = true;
            }

            // restore mask
            ServicePointManager.SecurityProtocol = original_mask;

            s_mMaskInUseHasDetected = true;

            return detection_is_success;
        }

        /// <summary>
        /// Private constructor; callers use ConstructTransport. Each construction reapplies the
        /// process-wide ServicePointManager settings below, which affects every request in the
        /// process, not only this instance's.
        /// </summary>
        private Transport(ILogging logging, string logLinePrefix)
        {
            LogWrapper transport_logger;
            transport_logger = new LogWrapper(logging, logLinePrefix);

            // Detect and set mask for SecurityProtocol. We want to be as prescriptive as possible and exactly match the
            // best TLS levels the local machine supports so we don't waste time negotiating with a remote server
            if (s_detectResult && transport_logger != null)
            {
                try
                {
                    if (transport_logger.IsEnabledFor(LogType.DEBUG))
                    {
                        SecurityProtocolType dmask = SecurityProtocolType.SystemDefault;
                        String dmaskhr;
                        if (GETTlsMaskDetectedDetails(out dmask, out dmaskhr))
                        {
                            // Enum formatting with "X" gives zero-padded hexadecimal, so a mask of
                            // 3840 is logged as 0x00000F00.
                            String dmaskhex = dmask.ToString("X");
                            if (transport_logger != null)
                            {
                                transport_logger.LogDebug("Detected Mask is 0x" + dmaskhex + " (" + dmaskhr + ")\n");
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // don't worry about this
                }
            }


            // Unless IgnoreTLSComputation is set, the detected mask is applied; if detection
            // failed, that mask is SystemDefault, so the system's own default is used.
            if ((transport_logger == null) || !Flags.GetFlags(transport_logger).IgnoreTLSComputation)
            {
                if (transport_logger != null)
                {
                    transport_logger.LogInfo("Setting SecurityProtocolType SecurityProtocolType to :{0}", s_mMaskDetected);
                }
                SetTlsMaskToUse(s_mMaskDetected);
            }

            // Disabling Nagle sends small request packets without delay.
            ServicePointManager.UseNagleAlgorithm = false;
            // Without Expect100Continue, the POST body is sent right away instead of waiting for a
            // 100 Continue reply from the server.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.CheckCertificateRevocationList = true;
            // Allows at most two concurrent connections per host for connections created after
            // this point.
            ServicePointManager.DefaultConnectionLimit = 2;
            _useProxy = true;
            // Assigned last, so the private Log helpers do nothing until construction has
            // finished.
            _logger = new LogWrapper(logging, logLinePrefix);
        }
        #endregion
        public static Transport ConstructTransport(ILogging logging, string logLinePrefix)
        {
            return new Transport(logging, logLinePrefix);
        }

        /// <summary>
        /// Any HTTP response, including an error status that arrives as a WebException carrying a
        /// Response, counts as reachable; only a failure with no response at all returns false
        /// after both 5-second attempts.
        /// </summary>
        public bool IsReachable(string sServer)
        {

            if (!_useProxy)
            {
                WebRequest.DefaultWebProxy = null;
                if (s_defaultWebProxy != null) LogDebug("not using web proxy for POST");
            }
            else
            {
                WebRequest.DefaultWebProxy = s_defaultWebProxy;
                if (s_defaultWebProxy != null) LogDebug("using web proxy for POST");
            }

            for (int i = 0; i < MaxRetries + 1; ++i)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(sServer);
                    req.Timeout = 5000; // 5 seconds
                    req.KeepAlive = false;
                    req.Method = "GET";

                    using (WebResponse response = req.GetResponse())
                    {
                        return true;
                    }
                }
                catch (WebException ex)
                {
                    if (ex.Response != null)
                    {
                        return true;
                    }

                    if (ex.Status == WebExceptionStatus.Timeout)
                    {
                        LogDebug("GET to {0} timed out", sServer);
                    }

                    // Flips the proxy choice on every failed attempt here, but only when a system
                    // proxy exists; the new choice is applied at the start of the next request
                    // call.
                    if (s_defaultWebProxy != null)
                    {
                        LogDebug("GET failed; setting 'use proxy' to {0}", !_useProxy);
                        _useProxy = !_useProxy;
                    }
                }
                catch (Exception ex)
                {
                    // Other errors, such as a malformed URL, are only traced, and the loop tries
                    // again.
                    _logger.LogTrace(ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Delegates with handleRedirect false and no user agent, so HttpWebRequest follows
        /// redirects itself.
        /// </summary>
        public bool SendWebPOST(string sServer,
            // set this to TRUE to allow the thread to be kept open (connection pooling)
            bool allowKeepAlive,
            string sPostData, out string serverResponseMessage, out bool jsonMessage)
        {
            // don't auto redirect by default
            return SendWebPOST(sServer, allowKeepAlive, false, sPostData, null, out serverResponseMessage, out jsonMessage);
        }

        /// <summary>
        /// Delegates with handleRedirect true, so 3xx responses reach the redirect branch of the
        /// full overload.
        /// </summary>
        public bool SendWebPOSTHandleRedirect(string sServer,
            // set this to TRUE to allow the thread to be kept open (connection pooling)
            bool allowKeepAlive,
            string sPostData, out string serverResponseMessage, out bool jsonMessage)
        {
            // handle redirects manually
            return SendWebPOST(sServer, allowKeepAlive, true, sPostData, null, out serverResponseMessage, out jsonMessage);
        }

        /// <summary>
        /// Posts sPostData as a UTF-8 form body and returns true only for 200 or 201 with a
        /// readable body. jsonMessage is true whenever a server body was read into
        /// serverResponseMessage, whether the call succeeds or fails.
        /// </summary>
        public bool SendWebPOST(string sServer,
                                // set this to TRUE to allow the thread to be kept open (connection pooling)
                                bool allowKeepAlive,
                                bool handleRedirect,
                                string sPostData,
                                string userAgentString,
                                out string serverResponseMessage,
                                out bool jsonMessage)
        {
            jsonMessage = false;
            string original_sServer = sServer;
            string query = string.Empty;

            int queryIndex = original_sServer.IndexOf('?');
            if (queryIndex > -1)
            {
                query = original_sServer.Substring(queryIndex);
            }

            serverResponseMessage = string.Empty;

            if (!_useProxy)
            {
                WebRequest.DefaultWebProxy = null;
                if (s_defaultWebProxy != null) LogDebug("not using web proxy for POST");
            }
            else
            {
                WebRequest.DefaultWebProxy = s_defaultWebProxy;
                if (s_defaultWebProxy != null) LogDebug("using web proxy for POST");
            }

            int redirectCount = 0;
            for (int i = 0; i < MaxRetries + 1; ++i)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(sServer);
                    if (handleRedirect)
                    {
                        // handle redirect manually
                        req.AllowAutoRedirect = false;
                    }

                    // wait about 10 seconds between tries
                    req.Timeout = 10000;
                    req.ReadWriteTimeout = 10000;
                    // HttpWebRequest defaults KeepAlive to true, so in practice this equals
                    // allowKeepAlive.
                    req.KeepAlive = req.KeepAlive && allowKeepAlive;

                    if (!string.IsNullOrEmpty(userAgentString))
                    {
                        req.UserAgent = userAgentString;
                    }

                    req.Method = "POST";
                    byte[] data = Encoding.UTF8.GetBytes(sPostData);
                    req.ContentType = "application/x-www-form-urlencoded";
                    // The length is the UTF-8 byte count, not the character count; for example,
                    // "é" counts as 2 bytes.
                    req.ContentLength = data.Length;

                    using (var stream = req.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                    }

                    using (var response = (HttpWebResponse)req.GetResponse())
                    {
                        // 3xx responses arrive here only when automatic redirects are off;
                        // otherwise HttpWebRequest follows them itself.
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode <= 399)
                        {
                            redirectCount++;
                            if (redirectCount <= MaxRedirects)
                            {
                                // perform redirect
                                string url = response.Headers["Location"];
                                url += query;

                                LogDebug("redirected from [{0}] to [{1}]", sServer, url);
                                sServer = url;
                                // Undoes the loop's increment so that following a redirect does
                                // not use up a retry attempt.
                                --i;
                            }
                            else
                            {
                                // reset and do normal error handling
                                sServer = original_sServer;
                                redirectCount = 0;
                            }
                        }
                        else if (response.StatusCode == HttpStatusCode.OK
                            || response.StatusCode == HttpStatusCode.Created)
                        { // Status code = 200
                            using (var resStream = response.GetResponseStream())
                            {
                                if (resStream != null)
                                {
                                    // server response will not be null or empty string
                                    // when we check it at the server side.
                                    using (var resReader = new StreamReader(resStream))
                                    {
                                        serverResponseMessage = resReader.ReadToEnd();
                                    }
                                    _logger.LogWarn("SendWebPOST Returning true");
                                    jsonMessage = true;
                                    return true;  // exit function
                                }
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    // Failures on the first attempt are dropped silently and retried; only the
                    // final attempt records a message or changes the proxy choice.
                    if (i >= MaxRetries)
                    {
                        // An HTTP error status (4xx/5xx) carries a response; its body is returned
                        // with false, and the proxy choice is kept because the server was reached.
                        if (ex.Response != null)
                        {
                            using (var resStream = ex.Response.GetResponseStream())
                            {
                                if (resStream != null)
                                {
                                    // server response will not be null or empty string
                                    // when we check it at the server side.
                                    using (var resReader = new StreamReader(resStream))
                                    {
                                        serverResponseMessage = resReader.ReadToEnd();
                                        _logger.LogWarn("SendWebPOST Returning false");
                                        jsonMessage = true;
                                        return false;  // exit function
                                    }
                                }
                                else
                                {
                                    serverResponseMessage = "<could not get response stream>";

                                    if (s_defaultWebProxy != null) LogDebug("POST failed; setting 'use proxy' to {0}", !_useProxy);
                                    _useProxy = !_useProxy;
                                }
                            }
                        }
                        else
                        {
                            serverResponseMessage = ex.Message;

                            if (s_defaultWebProxy != null) LogDebug("POST failed; setting 'use proxy' to {0}", !_useProxy);
                            _useProxy = !_useProxy;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unexpected errors are retried, and only the final attempt's message is kept;
                    // _useProxy is not changed for these.
                    if (i >= MaxRetries)
                    {
                        serverResponseMessage = ex.Message;
                    }
                }
            }
            // Reached when both attempts end without returning, for example after two failures or
            // two non-200/201 responses.
            _logger.LogWarn("SendWebPOST Returning false 2");
            return false;
        }
        // Helpers
        #region WebOperations
        public bool SendWebHEAD(string server,
            // set this to TRUE to allow the thread to be kept open (connection pooling)
            bool allowKeepAlive,
            out Dictionary<string, string> headers)

        {
            // fill in value with default
            return SendWebHEAD(server, allowKeepAlive, null, out headers);
        }

        /// <summary>
        /// Collects every response header into headers and returns true. Any final-attempt failure,
        /// whether an HTTP error status or no connection, leaves only an "Exception" entry holding
        /// the full exception text.
        /// </summary>
        public bool SendWebHEAD(string server,
                                bool allowKeepAlive,
                                string userAgentString,
                                out Dictionary<string, string> headers)
        {
            // Created before any request, so callers always receive a dictionary, even on failure.
            headers = new Dictionary<string, string>();
            if (!_useProxy)
            {
                WebRequest.DefaultWebProxy = null;
                if (s_defaultWebProxy != null) LogDebug("not using web proxy for POST");
            }
            else
            {
                WebRequest.DefaultWebProxy = s_defaultWebProxy;
                if (s_defaultWebProxy != null) LogDebug("using web proxy for POST");
            }

            for (int i = 0; i < MaxRetries + 1; ++i)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(server);
                    // wait about 10 seconds between tries
                    req.Timeout = 10000;
                    req.KeepAlive = req.KeepAlive && allowKeepAlive;
                    if (!string.IsNullOrEmpty(userAgentString))
                    {
                        req.UserAgent = userAgentString;
                    }

                    req.Method = "HEAD";
                    using (WebResponse response = req.GetResponse())
                    {
                        foreach (string key in response.Headers)
                        {
                            // Assigning through the indexer means a repeated header name
                            // overwrites an earlier value instead of throwing.
                            headers[key] = response.Headers[key];
                        }
                        return true;
                    }
                }
                catch (WebException ex)
                {
                    // The first failure is retried with nothing recorded.
                    if (i < MaxRetries)
                    {
                        // try again
                        continue;
                    }
                    headers["Exception"] = ex.ToString();

                    if (s_defaultWebProxy != null) LogDebug("HEAD failed; setting 'use proxy' to {0}", !_useProxy);
                    // Unlike POST and GET, HEAD flips the proxy choice for any final WebException,
                    // even one that carries an HTTP response.
                    _useProxy = !_useProxy;
                }
                catch (Exception ex)
                {
                    if (i < MaxRetries)
                    {
                        continue;
                    }
                    headers["Exception"] = ex.ToString();
                }

            }

            return false;
        }

        /// <summary>
        /// This and the next two overloads all lead to the five-argument SendWebGET, filling in a
        /// null user agent or discarding the headers.
        /// </summary>
        public bool SendWebGET(string sServer,
            // set this to TRUE to allow the thread to be kept open (connection pooling)
            bool allowKeepalive,
            out string serverResponseMessage)
        {
            // fill in value with default
            return SendWebGET(sServer, allowKeepalive, null, out serverResponseMessage);
        }

        public bool SendWebGET(string sServer,
                               bool allowKeepalive,
                               string userAgentString,
                               out string serverResponseMessage)
        {
            Dictionary<string, string> responseHeaders;
            return SendWebGET(sServer, allowKeepalive, userAgentString, out responseHeaders, out serverResponseMessage);
        }

        public bool SendWebGET(string sServer,
            // set this to TRUE to allow the thread to be kept open (connection pooling)
            bool allowKeepalive,
            out Dictionary<string, string> headers,
            out string serverResponseMessage)
        {
            // fill in value with default
            return SendWebGET(sServer, allowKeepalive, null, out headers, out serverResponseMessage);
        }

        /// <summary>
        /// Returns true with the headers and body of any response that does not throw. On a
        /// final-attempt HTTP error status it returns the error body with false; on a connection
        /// failure it returns null as the message.
        /// </summary>
        public bool SendWebGET(string sServer,
                               bool allowKeepalive,
                               string userAgentString,
                               out Dictionary<string, string> headers,
                               out string serverResponseMessage)
        {
            headers = new Dictionary<string, string>();
            serverResponseMessage = string.Empty;

            if (!_useProxy)
            {
                WebRequest.DefaultWebProxy = null;
                if (s_defaultWebProxy != null) LogDebug("not using web proxy for POST");
            }
            else
            {
                WebRequest.DefaultWebProxy = s_defaultWebProxy;
                if (s_defaultWebProxy != null) LogDebug("using web proxy for POST");
            }

            // Records the last step reached, so a connection failure log shows whether it failed
            // while creating the request, waiting for the response or opening the stream.
            var whenStr = "";

            for (int i = 0; i < MaxRetries + 1; ++i)
            {
                try
                {
                    whenStr = "SendWebGET - about to WebRequest";
                    var req = (HttpWebRequest)WebRequest.Create(sServer);
                    whenStr = "SendWebGET - finished to WebRequest";

                    // wait about 10 seconds between tries
                    req.Timeout = 10000;
                    req.KeepAlive = req.KeepAlive && allowKeepalive;
                    if (!string.IsNullOrEmpty(userAgentString))
                    {
                        req.UserAgent = userAgentString;
                    }
                    req.Method = "GET";

                    whenStr = "SendWebGET - about to GetResponse";

                    using (WebResponse response = req.GetResponse())
                    {
                        whenStr = "SendWebGET - finished to GetResponse";

                        foreach (string key in response.Headers)
                        {
                            headers[key] = response.Headers[key];
                        }
                        whenStr = "SendWebGET - about to GetResponseStream";

                        using (Stream resStream = response.GetResponseStream())
                        {
                            whenStr = "SendWebGET - finished to GetResponseStream";

                            if (resStream != null)
                            {
                                using (var resReader = new StreamReader(resStream))
                                {
                                    serverResponseMessage = resReader.ReadToEnd();
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch (WebException exx)
                {
                    // Earlier attempts are retried silently; only the last one fills the message
                    // or flips the proxy choice.
                    if (i >= MaxRetries)
                    {
                        if (exx.Response != null)
                        {
                            using (var resStream = exx.Response.GetResponseStream())
                            {
                                if (resStream != null)
                                {
                                    // server response will not be null or empty string
                                    // when we check it at the server side.
                                    using (var resReader = new StreamReader(resStream))
                                    {
                                        serverResponseMessage = resReader.ReadToEnd();
                                    }
                                    // The server answered with an error status, so the proxy
                                    // choice is left unchanged.
                                    return false;
                                }
                                else
                                {
                                    serverResponseMessage = null;

                                    if (s_defaultWebProxy != null) LogDebug("GET failed; setting 'use proxy' to {0}", !_useProxy);
                                    _useProxy = !_useProxy;
                                }
                            }
                        }
                        else
                        {
                            LogDebug("Exception while doing GET: {0} at {1}", exx, whenStr);

                            // A socket AccessDenied error gets an extra log line naming the host
                            // parsed from sServer.
                            if (exx.InnerException is SocketException ie && ie.SocketErrorCode == SocketError.AccessDenied)
                            {
                                LogDebug("Registration to {0} is blocked on port 443", (new Uri(sServer)).Host);
                            }

                            // Unlike SendWebPOST, a connection failure here reports null rather
                            // than the exception text.
                            serverResponseMessage = null;

                            if (s_defaultWebProxy != null) LogDebug("GET failed; setting 'use proxy' to {0}", !_useProxy);
                            _useProxy = !_useProxy;
                        }
                    }
                }
                catch (Exception x)
                {
                    if (i >= MaxRetries)
                    {
                        // Non-web errors keep their message only on the final attempt and do not
                        // affect the proxy choice.
                        serverResponseMessage = x.Message;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sends a GET with the given ETag and optional If-Modified-Since value and asks for gzip.
        /// It returns true for a body, and also for 304 or 400 with headers but an empty body.
        /// httpStatus stays OK on success and otherwise holds the last error response's status.
        /// </summary>
        public bool SendWebConditionalGET(string sServer,
                // set this to TRUE to allow the thread to be kept open (connection pooling)
                bool allowKeepalive,
                string userAgentString,
                string etag,
                string ifModifiedSince,
                out Dictionary<string, string> headers,
                out string serverResponseMessage, out HttpStatusCode httpStatus)
        {
            headers = new Dictionary<string, string>();
            serverResponseMessage = string.Empty;
            httpStatus = HttpStatusCode.OK;

            if (!_useProxy)
            {
                WebRequest.DefaultWebProxy = null;
                if (s_defaultWebProxy != null) LogDebug("not using web proxy for POST");
            }
            else
            {
                WebRequest.DefaultWebProxy = s_defaultWebProxy;
                if (s_defaultWebProxy != null) LogDebug("using web proxy for POST");
            }

            for (int i = 0; i < MaxRetries + 1; ++i)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(sServer);
                    req.Headers.Add("ETag", etag);
                    // Automatic decompression is not enabled on the request, so a gzip body is
                    // unwrapped by hand below.
                    req.Headers.Add("Accept-Encoding", GzipEncoding);

                    if (!String.IsNullOrEmpty(ifModifiedSince))
                    {
                        // DateTime.Parse uses the current culture; text it cannot parse throws
                        // FormatException, which the general catch retries and, on the last
                        // attempt, reports as the message.
                        req.IfModifiedSince = DateTime.Parse(ifModifiedSince);
                    }

                    // wait about 10 seconds between tries
                    req.Timeout = 10000;
                    req.KeepAlive = req.KeepAlive && allowKeepalive;

                    if (!string.IsNullOrEmpty(userAgentString))
                    {
                        req.UserAgent = userAgentString;
                    }
                    req.Method = "GET";

                    using (WebResponse response = req.GetResponse())
                    {
                        foreach (string key in response.Headers)
                        {
                            headers[key] = response.Headers[key];
                        }

                        using (Stream resStream = response.GetResponseStream())
                        {
                            if (resStream != null)
                            {
                                // The match is exact and case-sensitive on "gzip"; any other
                                // encoding value is read as plain text.
                                if (headers.ContainsKey(ContentEncoding) && headers[ContentEncoding] == GzipEncoding)
                                {
                                    using (var gzStream = new GZipStream(resStream, CompressionMode.Decompress))
                                    {
                                        using (var resReader = new StreamReader(gzStream))
                                        {
                                            serverResponseMessage = resReader.ReadToEnd();
                                            return true;
                                        }
                                    }
                                }
                                else
                                {
                                    using (var resReader = new StreamReader(resStream))
                                    {
                                        serverResponseMessage = resReader.ReadToEnd();
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    // HttpWebRequest reports 304 and 400 as WebExceptions, so they are recognised
                    // here, on any attempt, before retry handling.
                    if (ex.Response != null)
                    {
                        httpStatus = ((HttpWebResponse)ex.Response).StatusCode;
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotModified
                            || ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.BadRequest)
                        {
                            foreach (string key in ((HttpWebResponse)ex.Response).Headers)
                            {
                                headers[key] = ((HttpWebResponse)ex.Response).Headers[key];
                            }
                            // not modified avoid sending exception. Treat this case as normal
                            return true;
                        }
                    }
                    // For other error statuses, httpStatus already holds the latest status while
                    // the request is retried; the final attempt's body is returned with false.
                    if (i >= MaxRetries)
                    {
                        if (ex.Response != null)
                        {
                            using (var resStream = ex.Response.GetResponseStream())
                            {
                                if (resStream != null)
                                {
                                    // server response will not be null or empty string
                                    // when we check it at the server side.
                                    using (var resReader = new StreamReader(resStream))
                                    {
                                        serverResponseMessage = resReader.ReadToEnd();
                                    }
                                }
                                else
                                {
                                    serverResponseMessage = "<could not get response stream>";

                                    if (s_defaultWebProxy != null) LogDebug("GET failed; setting 'use proxy' to {0}", !_useProxy);
                                    _useProxy = !_useProxy;
                                }
                            }
                        }
                        else
                        {
                            // No response at all: the message is kept and the proxy choice is
                            // flipped for the next call.
                            serverResponseMessage = ex.Message;

                            if (s_defaultWebProxy != null) LogDebug("GET failed; setting 'use proxy' to {0}", !_useProxy);
                            _useProxy = !_useProxy;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (i >= MaxRetries)
                    {
                        serverResponseMessage = ex.Message;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Downloads once, with no retry, through a new WebClient, which takes the global default
        /// proxy as it was last set by any request method. It returns true only if the file exists
        /// afterwards; any exception gives false.
        /// </summary>
        public static bool RetrieveFile(string url, string sLocalPath)
        {
            using (var req = new WebClient())
            {
                try
                {
                    req.DownloadFile(url, sLocalPath);

                    // A download that completes but leaves no file at sLocalPath still counts as a
                    // failure.
                    if (System.IO.File.Exists(sLocalPath))
                    {
                        return true;
                    }
                    return false;

                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        #endregion WebOperations

        #region Logging
        /// <summary>
        /// These helpers forward to _logger and do nothing while it is null.
        /// </summary>
        private void LogDebug(string fmt, params object[] args)
        {
            if (_logger != null)
            {
                _logger.LogDebug(fmt, args);
            }
        }

        private void LogInfo(string fmt, params object[] args)
        {
            if (_logger != null)
            {
                _logger.LogInfo(fmt, args);
            }
        }

        private void LogVerbose(string fmt, params object[] args)
        {
            if (_logger != null)
            {
                _logger.LogVerbose(fmt, args);
            }
        }
        #endregion Logging
    }
}
