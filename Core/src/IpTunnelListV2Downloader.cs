/*
 * Fetches a v2 list bundle for a device and bundle id, checks it with SHA-1, and splits its body
 * into black, grey and curated lists, each held deflate-compressed in memory. Download runs
 * DataHasChanged, which compares a HEAD response's ETag with the one saved from the last good GET.
 * It calls DownloadHelper for a GET only when that ETag differs or none is saved. DownloadHelper
 * hands the body to ValidateResponse and, on success, stores the three lists, the ETag and the
 * server id header. Both requests send a user agent built from VersionInfo.FullVersion and the
 * device id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Linq;

namespace Core
{
	internal class IpTunnelListV2Downloader
	{
		/// <summary>
		/// Response header whose value is returned as serverId, from either the HEAD or the GET.
		/// </summary>
		const string XServerId = "X-Pririren-Serverid";
		const string ETag = "ETag";
		/// <summary>
		/// Filled with VersionInfo.FullVersion and the device id; DownloadHelper uses the
		/// upper-cased id and DataHasChanged uses it as passed in.
		/// </summary>
		const string UserAgentTemplate = "ERC-Win/{0}/{1}";

		private readonly bool _dumpList;
		private readonly bool _IPLEDump;
		private uint _dumpCounter;
		private readonly string _label;
		private readonly string _listName;
		private readonly ILogging _logger;
		private readonly ITransport _transport;
		private readonly bool _useInsecureSync;

		/// <summary>
		/// ETag of the last validated GET. While it is null, DataHasChanged reports a change
		/// without sending a request.
		/// </summary>
		private string _etagValue;
		/// <summary>
		/// Checksum line of the last verified payload. A repeat of it skips parsing and reuses the
		/// stored lists.
		/// </summary>
		private string _hash;
		/// <summary>
		/// Each list is stored as deflate bytes of its newline-joined entries, with no header
		/// lines. Each stays null until the first validated download.
		/// </summary>
		private byte[] _greyListData;
		private byte[] _blackListData;
		private byte[] _curatedListData;
		private readonly string _workingDirectory;

		public IpTunnelListV2Downloader(
			ITransport transport,
			string workingDirectory,
			string listName,
			ILogging logger,
			string label)
		{
			_workingDirectory = workingDirectory;
			_logger = logger;
			_listName = listName;
			_label = label;
			_useInsecureSync = false;
			_dumpList = Flags.GetFlags(logger).DumpIPFilterLists;
			_IPLEDump = Flags.GetFlags(logger).IPLEDump;
			_transport = transport;
			HasData = false;
		}

		/// <summary>
		/// Each list getter returns an empty string when nothing is stored, because DecompressData
		/// maps null to empty.
		/// </summary>
		public string BlackList
		{
			get
			{
				return DecompressData(_blackListData);				
			}
			private set
			{
				_blackListData = CompressData(value);
			}
		}

		public string GreyList
		{
			get
			{
				return DecompressData(_greyListData);				
			}

			private set
			{
				_greyListData = CompressData(value);
			}
		}

		public string CuratedList
		{
			get
			{
				return DecompressData(_curatedListData);
			}

			private set
			{
				_curatedListData = CompressData(value);
			}
		}

		/// <summary>
		/// Returns true with the three lists filled in when the payload is accepted. On any
		/// rejection it returns false with all three left null.
		/// </summary>
		internal bool ValidateResponse(string response, out bool matchedHash, out string checksum, out string black, out string grey, out string curated)
		{
			black = null;
			grey = null;
			curated = null;
			matchedHash = false;
			checksum = string.Empty;
			if (string.IsNullOrEmpty(response))
			{
				_logger.LogError("{0}: empty ipblock data", _label);
				return false;
			}

			var lines = response.Split('\n').ToList();
			if (lines.Count < 2)
			{
				_logger.LogError("{0}: ipblock data too small", _label);
				return false;
			}
			var version = lines[0].Trim();
			var newChecksum = lines[1].Trim();
			checksum = newChecksum;
			if (version != "v 2")
			{
				_logger.LogError("{0}: unexpected ipblock data version: {1}", _label, version);
				return false;
			}
			// Before any payload has been verified, _hash is null, so this cannot match. An empty
			// checksum then fails the test below.
			if (newChecksum == _hash)
			{
				matchedHash = true;
				_logger.LogTrace("{0}: skip processing same ipblock data ({1})", _label, _hash);
				// On a hash match the lists held from the last validated payload are given back.
				black = BlackList;
				grey = GreyList;
				curated = CuratedList;
				return true;
			}
			if (string.IsNullOrEmpty(newChecksum))
			{
				_logger.LogDebug("{0}: ipblock data appears incomplete; cannot validate", _label);
				return false;
			}
			// Rebuilds the body as sent after the second newline; the hash is taken over exactly
			// this text.
			lines.RemoveRange(0, 2);
			var data = string.Join("\n", lines.ToArray());
			string computedChecksum;
			// The checksum line must be the lowercase hex SHA-1 of the body, 40 characters long.
			// The hash object is disposed once the comparison is done.
			using (HashAlgorithm sha1Hash = new SHA1CryptoServiceProvider())
			{
				computedChecksum = ComputeHash(sha1Hash, data);
				if (newChecksum != computedChecksum)
				{
					_logger.LogError("{0}: failed to verify ipblock data", _label);
					return false;
				}
			}
			_hash = newChecksum;
			_logger.LogTrace("{0}: ipblock data verified, ({1})", _label, _hash);
		

			List<string> blackLines = new List<string>(lines.Count);
			List<string> greyLines = new List<string>(lines.Count);			
			List<string> curatedLines = new List<string>(lines.Count);
			// Captures the first two whitespace-separated tokens of the trimmed line: the entry,
			// then its type letters. Later tokens are ignored. Lines with fewer than two tokens,
			// blank lines included, are skipped.
			Regex regex = new Regex(@"(\S+)\s+(\S+)");
			foreach (var line in lines)
			{
				var trimmedline = line.Trim();
				Match m = regex.Match(trimmedline);
				if (m.Success)
				{
					string lineType = m.Groups[2].Value;
					if (lineType.Contains("b")) // if line contains "b"
					{
						blackLines.Add(m.Groups[1].Value);
					}
					else if (lineType.Contains("g")) // if line contains "g"
					{
						greyLines.Add(m.Groups[1].Value);
						if (lineType.Contains("c")) // c is included only if contains "c" 
						{
							curatedLines.Add(m.Groups[1].Value);
						}
					}
				}
			}
			// An empty category becomes an empty string, not null, so storing it still sets the
			// field to non-null compressed bytes.
			black = string.Join("\n", blackLines.ToArray());
			grey = string.Join("\n", greyLines.ToArray());
			curated = string.Join("\n", curatedLines.ToArray());
			return true;
		}


		/// <summary>
		/// Lowercase hex, two characters per digest byte, of the hash of the input's UTF-8 bytes.
		/// </summary>
		private static string ComputeHash(HashAlgorithm hash, string input)
		{
			var data = hash.ComputeHash(Encoding.UTF8.GetBytes(input));

			// Create a new Stringbuilder to collect the bytes
			// and create a string.
			var sBuilder = new StringBuilder();

			// Loop through each byte of the hashed data 
			// and format each one as a hexadecimal string.
			foreach (var dataByte in data)
			{
				sBuilder.Append(dataByte.ToString("x2"));
			}

			// Return the hexadecimal string.
			return sBuilder.ToString();
		}

		/// <summary>
		/// Skips the first two lines of whatever string it is given and returns the remaining
		/// distinct lines. Null, empty or input with fewer than three lines gives an empty set.
		/// </summary>
		public static HashSet<string> ListAsSet(string list)
		{
			var set = new HashSet<string>();
			if (String.IsNullOrEmpty(list))
			{
				return set;
			}
			var reader = new StringReader(list);
			//Skip header lines
			if (reader.ReadLine() == null)
			{
				return set;
			}
			if (reader.ReadLine() == null)
			{
				return set;
			}
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				set.Add(line);
			}
			return set;
		}

		/// <summary>
		/// Same HEAD check and two-attempt pattern as the v1 downloader, with no stop callback. It
		/// also reports the server id header when the HEAD is answered. serverId is empty when
		/// there is no stored ETag, when both attempts fail, or when the header is absent.
		/// </summary>
		private bool DataHasChanged(string syncHost, string portString, string deviceId, string bundleId, out string serverId, out bool hasChanged)
		{
			hasChanged = true;
			serverId = string.Empty;

			if (null == _etagValue)
			{
				return true;
			}

			// Download never passes null, but the URI format below needs a string.
			if (portString == null)
			{
				portString = string.Empty;
			}

			var hasCheckedFiles = false;
			var useInsecure = _useInsecureSync;
			for (var i = 0; i < 2; ++i)
			{
				hasChanged = false;
				var userAgent = string.Format(UserAgentTemplate, VersionInfo.FullVersion, deviceId);
				var uri = string.Format("{0}://{1}{2}/v2/{3}/{4}/{5}",
					useInsecure ? "http" : "https",
					Uri.EscapeUriString(syncHost),
					portString,
					Uri.EscapeUriString(deviceId.ToUpperInvariant()),
					Uri.EscapeUriString(bundleId),
					_listName
					);

				_logger.LogTrace("{0}: checking for new data at {1}", _label, uri);

				Dictionary<string, string> headers;
				if (_transport.SendWebHEAD(uri, false, userAgent, out headers))
				{
					hasCheckedFiles = true;
					if (headers.ContainsKey(ETag))
					{
						var etag = headers[ETag];
						// A missing or empty ETag counts as unchanged. Only a different, non-empty
						// ETag leads to a GET.
						hasChanged = !string.IsNullOrEmpty(etag) && !etag.Equals(_etagValue);
					}
					if (headers.ContainsKey(XServerId))
					{
						serverId = headers[XServerId];
					}
					if (hasChanged)
					{
						_logger.LogDebug("{0}: {1} data has changed", _label, _listName);
					}
					else
					{
						_logger.LogTrace("{0}: {1} data has not changed", _label, _listName);
					}
				}
				else
				{
					if ((i + 1) != 2)
					{
						continue;
					}
					if (headers.ContainsKey("Exception"))
					{
						_logger.LogError("{0}: HEAD request failed for {1}: {2}", _label, _listName,
						                 headers["Exception"]);
					}
					else
					{
						_logger.LogError("{0}: HEAD request failed for {1}", _label, _listName);
					}
				}
				// Any answered HEAD ends the loop; a failed first attempt falls through to the
				// second.
				if (hasCheckedFiles)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The HEAD and GET run inside a catch that logs any exception and returns false. Otherwise
		/// the stored lists come back whenever nothing new was fetched.
		/// </summary>
		public bool Download(string syncHost, ushort port, string deviceId, string bundleId, out string serverId, out string blocklist,
							 out string greylist, out string curatedlist, out bool newData)
		{
			newData = false;
			// Placeholder only: DataHasChanged resets it to empty before any request, and a
			// successful GET replaces it with the header value.
			serverId = "unknown";
			blocklist = null;
			greylist = null;
			curatedlist = null;

			var portString = (port == 0) ? string.Empty : ":" + port.ToString();
			try
			{
				var result = DataHasChanged(syncHost, portString, deviceId, bundleId, out serverId, out newData);
				// No change or a failed HEAD: the held lists are returned along with the HEAD
				// result.
				if (!result || !newData)
				{
					blocklist = BlackList;
					greylist = GreyList;
					curatedlist = CuratedList;
					return result;
				}
				if (DownloadHelper(syncHost, portString, deviceId, bundleId, out blocklist, out greylist, out curatedlist, out serverId))
				{
					return true;
				}

				// The GET failed, so the held lists are returned and newData is cleared before the
				// method falls through to false.
				blocklist = BlackList;
				greylist = GreyList;
				curatedlist = CuratedList;
				newData = false;
			}
			catch (Exception ex)
			{
				_logger.LogError("Exception downloading ip tunnel list version 2: {0}", ex.Message);
			}
			return false;
		}

		public bool HasData { get; private set; }

		/// <summary>
		/// Sends the GET up to two times. It returns true only once a response validates, and at
		/// that point the lists, ETag and HasData are updated.
		/// </summary>
		private bool DownloadHelper(string syncHost, string portString, string deviceId, string bundleId,
			out string blocklist, out string greylist, out string curatedlist, out string serverId)
		{
			serverId = string.Empty;
			blocklist = null;
			greylist = null;
			curatedlist = null;
			bool success = false;

			if (portString == null)
			{
				portString = string.Empty;
			}
			var useInsecure = _useInsecureSync;
			for (var i = 0; i < 2; ++i)
			{
				var normalizedDeviceId = deviceId.ToUpperInvariant();
				var userAgent = string.Format(UserAgentTemplate, VersionInfo.FullVersion, normalizedDeviceId);
				var uri = string.Format("{0}://{1}{2}/v2/{3}/{4}/{5}",
										useInsecure ? "http" : "https",
										Uri.EscapeUriString(syncHost),
										portString,
										Uri.EscapeUriString(normalizedDeviceId),
										Uri.EscapeUriString(bundleId),
										_listName
										);
				_logger.LogDebug("{0}: downloading {1} from {2}", _label, _listName, uri);

				string result;
				Dictionary<string, string> headers;
				if (_transport.SendWebGET(uri, false, userAgent, out headers, out result))
				{
					_logger.LogTrace("{0}: download succeeded for {1}", _label, _listName);

					bool matchedHash;
					string checksum;
					// On a repeated checksum, the outs receive the already held lists. On
					// rejection they are null and nothing stored changes.
					if (ValidateResponse(result, out matchedHash, out checksum, out blocklist, out greylist, out curatedlist))
					{
						_logger.LogDebug("{0}: downloaded {1} data validated; checksum: {2}", _label, _listName, checksum);

						success = true;
						if (headers.ContainsKey(ETag))
						{
							_etagValue = headers[ETag];
						}
						if (headers.ContainsKey(XServerId))
						{
							serverId = headers[XServerId];
						}

						// On a hash match these are the lists already held.
						BlackList = blocklist;
						GreyList = greylist;
						CuratedList = curatedlist;
						HasData = true;

						// Dumps the raw response, header lines included, to a numbered file.
						if (_dumpList)
						{
							var filePath = Path.Combine(_workingDirectory, string.Format("{0}.txt.{1}", _listName, _dumpCounter++));
							try
							{
								File.WriteAllText(filePath, result);
							}
							catch (Exception ex)
							{
								_logger.LogError("{0}: error dumping list to {1}: {2}", _label, filePath, ex);
							}
						}
					}
					// Runs for every GET that answered, validated or not. The UTC-second timestamp
					// in the file name makes dumps within the same second overwrite each other.
					if (_IPLEDump)
					{
						var dateTime = DateTime.Now;
						dateTime = dateTime.ToUniversalTime();
						var fileID = dateTime.ToString("MM-dd-yyyy-HH-mm ss");
						const string FileName = "IpTunnelListV2Downloader";
						var ext = string.Format("-{0}.{1}", fileID, "log");
						var name = string.Format("{0}{1}", FileName, ext);
						var dumpFilePath = Path.Combine(_workingDirectory, name);
						var minimal = String.Format("{{ \"title\" : \"{0}\", ", "IpTunnelListV2Downloader");
						minimal += String.Format(" \"sameAsLast\" : \"{0}\",", matchedHash ? "TRUE" : "FALSE");
						minimal += String.Format(" \"responseMessage\" : {0}", JSONHandler.Serialize(result));
						// Closes the JSON object opened by the first fragment.
						minimal += "\u007d";

						try
						{
							File.WriteAllLines(dumpFilePath, new[] { minimal });
						}
						catch (Exception ex)
						{
							_logger.LogError("{0}: error dumping response to {1}: {2}", _label, dumpFilePath, ex);
						}
					}
				}
				else
				{
					// A failed first GET is retried without logging. Only the second failure logs
					// up to 100 characters of the body.
					if ((i + 1) != 2)
					{
						continue;
					}
					if (result == null)
					{
						result = "<null>";
					}
					_logger.LogError("{0}: download failed for {1}: {2}", _label, _listName,
									 (result.Length < 100) ? result : result.Substring(0, 100));
				}

				// A GET that answered but did not validate leaves this false, so a second GET is
				// tried.
				if (success)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Inflates the bytes as UTF-8; null gives an empty string.
		/// </summary>
		private static string DecompressData(byte[] compressedData)
		{
			string data;
			if (compressedData == null)
			{
				return string.Empty;
			}
			using (var inflatingReader = new StreamReader(new DeflateStream(new MemoryStream(compressedData), CompressionMode.Decompress), Encoding.UTF8))
			{
				data = inflatingReader.ReadToEnd();
			}
			return data;
		}

		/// <summary>
		/// Null gives null, so assigning null to a list property clears it. StreamWriter's default
		/// encoding is UTF-8 without a byte-order mark, which DecompressData reads back.
		/// </summary>
		private static byte[] CompressData(string data)
		{
			if (data == null)
			{
				return null;
			}
			var ms = new MemoryStream();
			using (var deflatingWriter = new StreamWriter(new DeflateStream(ms, CompressionMode.Compress)))
			{
				deflatingWriter.Write(data);
			}
			// ToArray still returns the buffer after the writer's disposal has closed the stream
			// and flushed the deflate data.
			ms.Close();
			return ms.ToArray();
		}

	}
}
