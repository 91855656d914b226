namespace Core
{
    /// <summary>
    /// What a probe answer said (see DnsProbe for the TXT layout). Strings are empty when the answer
    /// did not carry them.
    /// </summary>
    public class DnsProbeResult
    {
        public string egressIp = string.Empty;
        public string serverId = string.Empty;
        public string originId = string.Empty;
        public string bundleId = string.Empty;
        public string orgId = string.Empty;
        public string deviceId = string.Empty;

        /// <summary>
        /// The answer came from an on-site virtual appliance.
        /// </summary>
        public bool isBehindVa;

        /// <summary>
        /// The answer came from a cloud resolver (it named its server).
        /// </summary>
        public bool isPririRenAvailable;

        /// <summary>
        /// The answer echoed a device id, so the EDNS0 option reached the resolver.
        /// </summary>
        public bool foundDeviceId;

        public int txtRecordCount;
    }
}
