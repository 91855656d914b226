/*
 * Puts the HTTP operations behind an interface. Every call returns a bool for success and hands
 * back bodies, headers and status through out parameters. ERCService builds the real one with
 * Transport.ConstructTransport and passes it to registration, asset sync, upgrades and protection.
 */
using System.Collections.Generic;
using System.Net;

namespace Core
{
    /// <summary>
    /// HTTP to the management API and the other cloud hosts; Transport is the implementation.
    /// </summary>
    public interface ITransport
    {
        bool IsReachable(string sServer);

        /// <summary>
        /// SendWebPOSTHandleRedirect takes the same parameters as this overload. The later
        /// SendWebPOST instead takes handleRedirect and a user-agent string explicitly. Headers
        /// come back as a name-to-value dictionary.
        /// </summary>
        bool SendWebPOST(string sServer, bool allowKeepAlive, string sPostData, out string serverResponseMessage, out bool jsonMessage);

        bool SendWebPOSTHandleRedirect(string sServer, bool allowKeepAlive, string sPostData, out string serverResponseMessage, out bool jsonMessage);

        bool SendWebPOST(string sServer, bool allowKeepAlive, bool handleRedirect, string sPostData, string userAgentString, out string serverResponseMessage, out bool jsonMessage);

        bool SendWebHEAD(string server, bool allowKeepAlive, out Dictionary<string, string> headers);

        bool SendWebHEAD(string server, bool allowKeepAlive, string userAgentString, out Dictionary<string, string> headers);

        bool SendWebGET(string sServer, bool allowKeepalive, out string serverResponseMessage);

        bool SendWebGET(string sServer, bool allowKeepalive, string userAgentString, out string serverResponseMessage);

        bool SendWebGET(string sServer, bool allowKeepalive, out Dictionary<string, string> headers, out string serverResponseMessage);

        bool SendWebGET(string sServer, bool allowKeepalive, string userAgentString, out Dictionary<string, string> headers, out string serverResponseMessage);

        /// <summary>
        /// Passes an entity tag and an If-Modified-Since value and also returns the HTTP status.
        /// This lets the caller tell a 304 Not Modified reply, which carries no new body, from a
        /// full 200 response.
        /// </summary>
        bool SendWebConditionalGET(string sServer, bool allowKeepalive, string userAgentString, string etag, string ifModifiedSince,
            out Dictionary<string, string> headers, out string serverResponseMessage, out HttpStatusCode httpStatus);
    }
}
