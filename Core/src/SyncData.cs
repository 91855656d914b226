/*
 * Builds the status report a device sends when syncing: an "upgrade" section with the running
 * version and upgrade state, and a "status" section with process uptime, device key, OS version,
 * state fields and processor details. All values are gathered once in the constructor, some of
 * them through a WMI query, and ToJsonString serializes that snapshot. Callers may change the
 * public Upgrade and Status objects between construction and serialization. The three private
 * fields are not data members and never appear in the JSON.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Management;
using System.Linq;

namespace Core
{
    [DataContract]
    public class SyncData
    {
        private readonly IDeviceKeyProvider _deviceKeyProvider;
        private readonly ILogging _logger;
        private readonly string _workingDir;

        /// <summary>
        /// The injected dependencies are stored before Status is built because GetDeviceKey is
        /// called with the stored logger and working directory.
        /// </summary>
        public SyncData(IDeviceKeyProvider deviceKeyProvider, ILogging logger, string workingDir)
        {
            _workingDir = workingDir;
            _deviceKeyProvider = deviceKeyProvider;
            _logger = logger;

            // Starts with no upgrade pending and the error text "none".
            Upgrade = new UpgradeStruct()
            {
                CurrentVersion = VersionInfo.FullVersion,
                UpgradeReady = false,
                UpgradeError = "none",
            };

            // State fields start at zero and identifiers empty; members not set here, such as
            // AnyConnectVersion, OriginTypeName and SwgEnabled, keep null or zero until a caller
            // assigns them.
            Status = new StatusStruct()
            {
                UpTime = GetUpTime(),
                Hostname = _deviceKeyProvider.GetDeviceKey(_logger, _workingDir),
                OsVersion = OSVersionHelper.GetVersion(),
                State = 0,
                State6 = 0,
                VaOriginId = String.Empty,
                VaOriginId6 = String.Empty,
                BundleId = String.Empty,
                BundleId6 = String.Empty,
                Dns64Detected = false,
                ActiveFlags = null,
                DotNetFramework = null,
                architecture = GetArchitecture(),
                cpu = GetCPU(),
            };
        }

        [DataContract]
        public class StatusStruct
        {
            [DataMember(Name = "upTime")]
            public uint UpTime { get; set; }

            [DataMember(Name = "hostname")]
            public string Hostname { get; set; }

            [DataMember(Name = "osVersion")]
            public string OsVersion { get; set; }

            [DataMember(Name = "state")]
            public int State { get; set; }

            [DataMember(Name = "vaOriginId")]
            public string VaOriginId { get; set; }

            [DataMember(Name = "bundleId")]
            public string BundleId { get; set; }

            [DataMember(Name = "state6")]
            public int State6 { get; set; }

            [DataMember(Name = "vaOriginId6")]
            public string VaOriginId6 { get; set; }

            [DataMember(Name = "bundleId6")]
            public string BundleId6 { get; set; }

            [DataMember(Name = "platform")]
            public string Platform = "win_generic";

            [DataMember(Name = "anyconnectVersion")]
            public string AnyConnectVersion { get; set; }

            public bool ShouldSerializeAnyConnectVersion()
            {
                if (string.IsNullOrEmpty(AnyConnectVersion))
                {
                    return false;
                }

                var pieces = AnyConnectVersion.Split('.');
                if (3 != pieces.Length)
                {
                    return false;
                }

                for (int i = 0; i != pieces.Length; ++i)
                {
                    int dummy;
                    if (!int.TryParse(pieces[i], out dummy))
                    {
                        return false;
                    }
                }

                return true;
            }

            [DataMember(Name = "originTypeName")]
            public string OriginTypeName { get; set; }

            [DataMember(Name = "dns64Detected")]
            public bool Dns64Detected { get; set; }

            [DataMember(Name = "activeFlags")]
            public string[] ActiveFlags { get; set; }

            [DataMember(Name = "dotNetFramework")]
            public string DotNetFramework { get; set; }

            [DataMember(Name = "swgEnabled")]
            public int SwgEnabled { get; set; }

            [DataMember(Name = "architecture")]
            public string architecture { get; set; }
            
            [DataMember(Name = "cpu")]
            public string cpu { get; set; }
        }

        [DataContract]
        public class UpgradeStruct
        {
            [DataMember(Name = "currentVersion")]
            public string CurrentVersion { get; set; }

            [DataMember(Name = "upgradeReady")]
            public bool UpgradeReady { get; set; }

            [DataMember(Name = "upgradeError")]
            public string UpgradeError { get; set; }
        }

        [DataMember(Name = "upgrade")]
        public UpgradeStruct Upgrade { get; set; }

        [DataMember(Name = "status")]
        public StatusStruct Status { get; set; }

        /// <summary>
        /// Serializes the "upgrade" and "status" objects with the data-contract JSON serializer and
        /// decodes the resulting bytes as UTF-8.
        /// </summary>
        public string ToJsonString()
        {
            var ms = new MemoryStream();

            var serializer = new DataContractJsonSerializer(typeof(SyncData));
            serializer.WriteObject(ms, this);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Measures seconds since the current process started, not since the machine booted, using
        /// local time on both sides.
        /// </summary>
        private uint GetUpTime()
        {
            var now = DateTime.Now;
            var processStart = Process.GetCurrentProcess().StartTime;
            // A local clock set back past the start time yields 0 instead of a negative span,
            // which the uint conversion would reject.
            if (now <= processStart)
            {
                return 0;
            }

            // Convert.ToUInt32 rounds to the nearest whole second, so 3725.4 seconds becomes 3725.
            return Convert.ToUInt32((now - processStart).TotalSeconds);
        }

        /// <summary>
        /// Reads the Architecture value of a Win32_Processor instance through WMI and maps its
        /// numeric code to a name.
        /// </summary>
        private string GetArchitecture()
        {
            var mos = new ManagementObjectSearcher("select * from Win32_Processor");
            var allProcessors = mos.Get().Cast<ManagementObject>();
            // First throws if the query returns no processor, and that exception leaves the
            // constructor; on machines with several processors only the first one is read.
            var firstProcessor = allProcessors.First();
            var architecture = (UInt16)firstProcessor["Architecture"];

            string architectureString = "UNKNOWN";

            // Both 11 and 12 map to "ARM64"; 4, 7, 8, 10, 65535 and any other unlisted code give
            // "UNKNOWN".
            switch (architecture)
            {
                case 0:
                    architectureString = "x86";
                    break;
                case 1:
                    architectureString = "MIPS";
                    break;
                case 2:
                    architectureString = "Alpha";
                    break;
                case 3:
                    architectureString = "PowerPC";
                    break;
                case 5:
                    architectureString = "ARM";
                    break;
                case 6:
                    architectureString = "ia64";
                    break;
                case 9:
                    architectureString = "x64";
                    break;
                case 11:
                    architectureString = "ARM64";
                    break;
                case 12:
                    architectureString = "ARM64";
                    break;
                case 65535:
                default:
                    architectureString = "UNKNOWN";
                    break;
            }
            return architectureString;
        }

        private string GetCPU()
        {
            return "x86";
        }
    }
}
