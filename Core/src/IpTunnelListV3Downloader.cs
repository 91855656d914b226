using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Core
{
	/// <summary>
	/// Version 3 downloader: the version 2 payload ("v 2", SHA-1 line, "value flags" lines) fetched
	/// per organization with a conditional GET from
	/// https://{host}{:port}/v3/{orgId}/{DEVICEID}/{bundleId}/{listName}. The ETag of the last
	/// validated payload goes with each request; 304 means the lists held are still current.
	/// </summary>
	internal class IpTunnelListV3Downloader
	{
		const string XServerId = "X-Pririren-Serverid";
		const string ETag = "ETag";
		const string UserAgentTemplate = "ERC-Win/{0}/{1}";

		public delegate bool StoppingCheckCallback();

		private readonly ITransport _transport;
		private readonly string _listName;
		private readonly ILogging _logger;
		private readonly string _label;

		private string _etagValue;
		private readonly IpTunnelListV2Downloader _validator;
		private string _blackList = string.Empty;
		private string _greyList = string.Empty;
		private string _curatedList = string.Empty;

		public IpTunnelListV3Downloader(ITransport transport, string workingDirectory, string listName, ILogging logger, string label)
		{
			_transport = transport;
			_listName = listName;
			_logger = logger;
			_label = label;
			_validator = new IpTunnelListV2Downloader(transport, workingDirectory, listName, logger, label);
		}

		public bool HasData { get; private set; }

		/// <summary>
		/// The entries of a list as the downloader returns it: one per non-blank line, trimmed.
		/// </summary>
		public static HashSet<string> ListAsSet(string list)
		{
			return new HashSet<string>((list ?? string.Empty).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
		}

		/// <summary>
		/// True when the server answered with valid lists or with 304; the lists returned are the
		/// ones held (the new ones when newData). False on failure, with the lists held before.
		/// </summary>
		public bool Download(string syncHost, ushort port, string orgId, string deviceId, string bundleId, StoppingCheckCallback stoppingCheck,
							 out string serverId, out string blocklist, out string greylist, out string curatedlist, out bool newData, out bool notModified)
		{
			serverId = "unknown";
			newData = false;
			notModified = false;
			bool ok = false;
			try
			{
				ok = DownloadHelper(syncHost, port, orgId, deviceId.ToUpperInvariant(), bundleId, stoppingCheck, ref serverId, out newData, out notModified);
			}
			catch (Exception ex)
			{
				_logger.LogError("{0}: exception downloading {1}: {2}", _label, _listName, ex.Message);
			}
			blocklist = _blackList;
			greylist = _greyList;
			curatedlist = _curatedList;
			return ok;
		}

		private bool DownloadHelper(string syncHost, ushort port, string orgId, string deviceId, string bundleId, StoppingCheckCallback stoppingCheck,
									ref string serverId, out bool newData, out bool notModified)
		{
			newData = false;
			notModified = false;
			var uri = string.Format("https://{0}{1}/v3/{2}/{3}/{4}/{5}",
				Uri.EscapeDataString(syncHost),
				port == 0 ? string.Empty : ":" + port,
				Uri.EscapeDataString(orgId),
				Uri.EscapeDataString(deviceId),
				Uri.EscapeDataString(bundleId),
				_listName);
			if (stoppingCheck != null && stoppingCheck())
			{
				return false;
			}
			_logger.LogDebug("{0}: conditional GET of {1} from {2}", _label, _listName, uri);
			Dictionary<string, string> headers;
			string result;
			HttpStatusCode status;
			if (!_transport.SendWebConditionalGET(uri, false, string.Format(UserAgentTemplate, VersionInfo.FullVersion, deviceId),
												  _etagValue ?? string.Empty, null, out headers, out result, out status))
			{
				_logger.LogError("{0}: download failed for {1}: {2}", _label, _listName, result);
				return false;
			}
			if (headers.ContainsKey(XServerId))
			{
				serverId = headers[XServerId];
			}
			if (status == HttpStatusCode.NotModified)
			{
				_logger.LogDebug("{0}: {1} not modified", _label, _listName);
				notModified = true;
				return true;
			}
			if (status != HttpStatusCode.OK)
			{
				_logger.LogError("{0}: {1} refused with {2}: {3}", _label, _listName, (int)status, result);
				return false;
			}
			if (!Validate(result, out newData))
			{
				return false;
			}
			if (headers.ContainsKey(ETag))
			{
				_etagValue = headers[ETag];
			}
			return true;
		}

		/// <summary>
		/// Checks the payload as the version 2 downloader does; a new checksum gives new lists.
		/// </summary>
		private bool Validate(string response, out bool newData)
		{
			bool matchedHash;
			string checksum, black, grey, curated;
			newData = false;
			if (!_validator.ValidateResponse(response, out matchedHash, out checksum, out black, out grey, out curated))
			{
				return false;
			}
			if (!matchedHash)
			{
				_blackList = black;
				_greyList = grey;
				_curatedList = curated;
				HasData = true;
				newData = true;
				_logger.LogDebug("{0}: {1} validated ({2})", _label, _listName, checksum);
			}
			return true;
		}
	}
}
