using System;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// Asks the IP list host which server answers for it: GET https://{host}{:port}/serverid, the
    /// id in the X-Pririren-Serverid header (else the body's first line). Keeps the last id.
    /// </summary>
    internal class IpfServerIdDownloader
    {
        private const string XServerId = "X-Pririren-Serverid";

        private readonly ITransport _transport;
        private readonly ILogging _logger;

        public IpfServerIdDownloader(ITransport transport, ILogging logger)
        {
            _transport = transport;
            _logger = logger;
        }

        public bool HasData
        {
            get { return !String.IsNullOrEmpty(ServerId); }
        }

        public string ServerId { get; private set; }

        /// <summary>
        /// aliasChanged: the host now maps to another server than before (or to its first one).
        /// </summary>
        public bool Download(string syncHost, ushort port, out string serverId, out bool aliasChanged)
        {
            serverId = ServerId;
            aliasChanged = false;
            var uri = String.Format("https://{0}{1}/serverid", Uri.EscapeDataString(syncHost), port == 0 ? String.Empty : ":" + port);
            Dictionary<string, string> headers;
            string body;
            if (!_transport.SendWebGET(uri, false, out headers, out body))
            {
                _logger.LogDebug("server id request to {0} failed: {1}", uri, body);
                return false;
            }
            string id = headers.ContainsKey(XServerId) ? headers[XServerId] : (body ?? String.Empty).Split('\n')[0];
            id = id.Trim();
            if (id.Length == 0)
            {
                _logger.LogDebug("no server id in the answer from {0}", uri);
                return false;
            }
            aliasChanged = id != ServerId;
            ServerId = serverId = id;
            return true;
        }
    }
}
