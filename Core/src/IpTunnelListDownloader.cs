/*
 * Fetches a named IP list from a sync host over HTTP(S), checks it, and keeps the last good copy
 * in memory as deflate-compressed bytes. Download first calls DataHasChanged, which sends a HEAD
 * request and compares the returned ETag with the one saved from the last good GET. Only when the
 * ETag differs, or none is saved yet, does DownloadHelper send a GET. ValidateResponse then checks
 * the body's "v 1" version line and its MD5 checksum line. The saved ETag, checksum and compressed
 * list are instance state shared across calls, and ListData and ListAsSet read that state back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace Core
{
	class IpTunnelListDownloader
	{
		/// <summary>
		/// Reused by every ValidateResponse call, through GetMd5Hash.
		/// </summary>
		private readonly MyMD5 _myMD5 = new MyMD5();

		/// <summary>
		/// Both flags are read once, at construction. With _dumpList set, each accepted body is
		/// written to a numbered text file; with _IPLEDump set, every successful GET response is
		/// written as a JSON log.
		/// </summary>
		private readonly bool _dumpList;
		private readonly bool _IPLEDump;
		/// <summary>
		/// Appended to the dump file name and incremented on each dump, so each dump goes to a new
		/// file, e.g. "ips.txt.0" and then "ips.txt.1".
		/// </summary>
		private uint _dumpCounter;
		private readonly string _label;
		private readonly string _listName;
		private readonly ILogging _logger;
		private readonly ITransport _transport;
		/// <summary>
		/// Chooses http over https in every URI; it is readonly and set to false in the
		/// constructor.
		/// </summary>
		private readonly bool _useInsecureSync;

		/// <summary>
		/// ETag of the last validated GET. While it is null, DataHasChanged reports a change
		/// without sending any request.
		/// </summary>
		private string _etagValue;
		/// <summary>
		/// Checksum line of the last verified payload. A later payload with the same line is
		/// accepted without hashing its body.
		/// </summary>
		private string _hash;
		/// <summary>
		/// Deflate bytes of the whole accepted response, with the two header lines included.
		/// </summary>
		private byte[] _listData;
		private readonly string _workingDirectory;

		public IpTunnelListDownloader(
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
		/// The getter inflates the stored bytes on every read, so each access pays for a full
		/// decompression.
		/// </summary>
		public string ListData
		{
			get
			{
				if (null == _listData)
				{
					// Gives an empty string, not null, until the first validated download.
					return "";
				}
				string data;
				using (
					var inflatingReader =
						new StreamReader(
							new DeflateStream(new MemoryStream(_listData), CompressionMode.Decompress)))
				{
					data = inflatingReader.ReadToEnd();
				}
				return data;
			}
			private set
			{
				if (value == null)
				{
					_listData = null;
				}
				else
				{
					var ms = new MemoryStream();
					using (
						var deflatingWriter =
							new StreamWriter(
								new DeflateStream(ms, CompressionMode.Compress)))
					{
						deflatingWriter.Write(value);
					}
					// The using block has already disposed the writer, which flushes and finishes
					// the deflate data. MemoryStream.ToArray still returns its bytes after the
					// stream is closed.
					ms.Close();
					_listData = ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Set to true after the first validated GET and never reset to false.
		/// </summary>
		public bool HasData { get; private set; }

		/// <summary>Returns the response if there it was validated; null otherwise</summary>
		private string ValidateResponse(string response, out bool matchedHash, out string checksum)
		{
			// Expected layout: the first line is the version, the second is the checksum, and the
			// rest is the body. The method returns the full response on acceptance and null on any
			// rejection.
			matchedHash = false;
			checksum = string.Empty;
			if (string.IsNullOrEmpty(response))
			{
				_logger.LogError("{0}: empty ipblock data", _label);
				return null;
			}

			// Splitting on '\n' alone leaves any '\r' in place. The header lines are trimmed
			// below, but the body is hashed exactly as received.
			var lines = response.Split('\n').ToList();
			if (lines.Count < 2)
			{
				_logger.LogError("{0}: ipblock data too small", _label);
				return null;
			}
			var version = lines[0].Trim();
			var newChecksum = lines[1].Trim();
			checksum = newChecksum;
			if (version != "v 1")
			{
				_logger.LogError("{0}: unexpected ipblock data version: {1}", _label, version);
				return null;
			}
			// This test comes before the empty test. Before any payload has been verified, _hash
			// is null, so an empty trimmed checksum cannot match here and is rejected below. A
			// match returns the response without rehashing the body.
			if (newChecksum == _hash)
			{
				matchedHash = true;
				_logger.LogTrace("{0}: skip processing same ipblock data ({1})", _label, _hash);
				return response;
			}
			if (string.IsNullOrEmpty(newChecksum))
			{
				_logger.LogDebug("{0}: ipblock data appears incomplete; cannot validate", _label);
				return null;
			}
			// Rebuilds the body exactly as sent after the second newline: "v 1\nH\na\nb" is hashed
			// as "a\nb" and must give the hex string H.
			lines.RemoveRange(0, 2);
			var data = string.Join("\n", lines.ToArray());
			var computedChecksum = GetMd5Hash(_myMD5, data);
			if (newChecksum != computedChecksum)
			{
				_logger.LogError("{0}: failed to verify ipblock data", _label);
				return null;
			}
			// Stored only after a successful match, so a rejected payload leaves the previous
			// checksum in place.
			_hash = newChecksum;
			_logger.LogTrace("{0}: ipblock data verified, ({1})", _label, _hash);
			return response;
		}
	 
	   

		/// <summary>
		/// Builds lowercase hex with two characters per digest byte, from the UTF-8 bytes of the
		/// input. This is the form the checksum line is compared against.
		/// </summary>
		private string GetMd5Hash(MyMD5 md5Hash, string input)
		{
			var data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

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
		/// Returns the distinct lines of the stored list after the two header lines. An empty list,
		/// or one with fewer than three lines, gives an empty set. Duplicate lines collapse into
		/// one entry.
		/// </summary>
		public HashSet<string> ListAsSet()
		{
			var list = ListData;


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
		/// Returns true when a HEAD request was answered or no ETag is stored yet. Returns false
		/// when the stop callback fires or both attempts fail. hasChanged carries the answer.
		/// </summary>
		private bool DataHasChanged(string syncHost, string portString, string deviceId, StoppingCheckCallback stoppingCheck, out bool hasChanged)
		{
			// With no ETag stored there is nothing to compare against, so a download is requested
			// outright.
			hasChanged = true;
			if (null == _etagValue)
			{
				return true;
			}
			var useInsecure = _useInsecureSync;
			// Makes up to two attempts. A failed first attempt continues silently; only the second
			// failure is logged.
			for (var i = 0; i < 2; ++i)
			{
				if (stoppingCheck != null && stoppingCheck())
				{
					_logger.LogDebug("stop flag is set; aborting IP list download");
					hasChanged = false;
					return false;
				}
				// Cleared on each attempt, so a failed HEAD leaves it false.
				hasChanged = false;
				var hasCheckedFiles = false;
				var uri = string.Format("{0}://{1}{2}/v1/{3}/{4}",
					useInsecure ? "http" : "https",
					Uri.EscapeDataString(syncHost),
					portString,
					Uri.EscapeDataString(deviceId.ToUpperInvariant()),
					_listName
					);
				_logger.LogTrace("{0}: checking for new data at {1}", _label, uri);

				Dictionary<string, string> headers;
				if (_transport.SendWebHEAD(uri, false, out headers))
				{
					hasCheckedFiles = true;
					if (headers.ContainsKey("ETag"))
					{
						var etag = headers["ETag"];
						// A missing or empty ETag counts as unchanged. Only a different, non-empty
						// ETag leads to a GET.
						hasChanged = !string.IsNullOrEmpty(etag) && !etag.Equals(_etagValue);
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
				// Any answered HEAD ends the loop, whether or not the data changed.
				if (hasCheckedFiles)
				{
					return true;
				}
			}
			return false;
		}

		public delegate bool StoppingCheckCallback();
		/// <summary>
		/// Whenever nothing new is fetched, the stored list (possibly empty) is handed back.
		/// newData stays true only after a validated GET.
		/// </summary>
		public bool Download(string syncHost, ushort port, string deviceId, StoppingCheckCallback stoppingCheck, out string data, out bool newData)
		{
			// Port 0 puts no port in the URI; port 8443 gives ":8443".
			var portString = (port == 0) ? string.Empty : ":" + port.ToString();
			var result = DataHasChanged(syncHost, portString, deviceId, stoppingCheck, out newData);
			// A false result means the stop callback fired or the HEAD requests failed. Either way
			// the cached copy is returned together with that result.
			if (!result || !newData)
			{
				data = ListData;
				return result;
			}
			if (DownloadHelper(syncHost, portString, deviceId, stoppingCheck, out data))
			{
				return true;
			}
			data = ListData;
			newData = false;
			return false;
		}

		/// <summary>
		/// Sends the GET with the same two-attempt pattern as DataHasChanged. On success, the
		/// validated response becomes the stored list and its ETag becomes the stored ETag.
		/// </summary>
		private bool DownloadHelper(string syncHost, string portString, string deviceId, StoppingCheckCallback stoppingCheck, out string data)
		{
			data = null;
			var useInsecure = _useInsecureSync;
			for (var i = 0; i < 2; ++i)
			{
				if (stoppingCheck != null && stoppingCheck())
				{
					// this is the normal way to quit poorly, so don't log a lot
					return false;
				}
				var hasCheckedFiles = false;
				// The GET uses the upper-cased device id, as the HEAD check does.
				var normalizedDeviceId = deviceId.ToUpperInvariant();
				var uri = string.Format("{0}://{1}{2}/v1/{3}/{4}",
					useInsecure ? "http" : "https",
					Uri.EscapeDataString(syncHost),
					portString,
					Uri.EscapeDataString(normalizedDeviceId),
					_listName
					);
				_logger.LogDebug("{0}: downloading {1} from {2}", _label, _listName, uri);

				string result;
				Dictionary<string, string> headers;
				if (_transport.SendWebGET(uri, false, out headers, out result))
				{
					_logger.LogTrace("{0}: download succeeded for {1}", _label, _listName);

					bool matchedHash;
					string checksum;
					// Null when the response is rejected; the previously stored list and ETag are
					// then kept.
					data = ValidateResponse(result, out matchedHash, out checksum);
					if (data != null)
					{
						_logger.LogDebug("{0}: downloaded {1} data validated; checksum: {2}", _label, _listName, checksum);

						hasCheckedFiles = true;
						if (headers.ContainsKey("ETag"))
						{
							_etagValue = headers["ETag"];
						}

						// The whole response, header lines included, is what ListData and
						// ListAsSet read later.
						ListData = data;
						HasData = true;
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
					// Runs for every GET that answered, validated or not. The file name carries
					// the UTC time down to the second, so two dumps within the same second
					// overwrite each other.
					if (_IPLEDump)
					{
						var dateTime = DateTime.Now;
						dateTime = dateTime.ToUniversalTime();
						var fileID = dateTime.ToString("MM-dd-yyyy-HH-mm ss");
						const string FileName = "IpTunnelListDownloader";
						var ext = string.Format("-{0}.{1}", fileID, "log");
						var name = string.Format("{0}{1}", FileName, ext);
						var dumpFilePath = Path.Combine(_workingDirectory, name);
						var minimal = String.Format("{{ \"title\" : \"{0}\", ", "IpTunnelListDownloader");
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
					if ((i + 1) != 2)
					{
						continue;
					}
					// Only a failing second attempt reaches here. The logged body is cut to its
					// first 100 characters.
					if (result == null)
					{
						result = "<null>";
					}
					_logger.LogError("{0}: download failed for {1}: {2}", _label, _listName,
									 (result.Length < 100) ? result : result.Substring(0, 100));
				}

				// A GET that answered but failed validation leaves this false, so the loop sends
				// one more GET.
				if (hasCheckedFiles)
				{
					return true;
				}
			}
			return false;
		}
	}
}
