using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// The roaming profile the management API provisions for IP protection, kept in
    /// RoamingProfile.json. CreationTime is seconds since the Unix epoch, 0 for a legacy profile.
    /// </summary>
    [DataContract]
    public class RoamingDeviceProfileResponseData
    {
        [DataMember(Name = "secret")]
        public string Secret { get; set; }

        [DataMember(Name = "vpnHostname")]
        public string VpnHostname { get; set; }

        [DataMember(Name = "creationTime")]
        public ulong CreationTime { get; set; }
    }
}
