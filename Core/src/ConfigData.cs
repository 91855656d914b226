using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// This device's registration as the management API gave it, kept in Config.json in secured
    /// form (see JSONHandler.SecureSerialize).
    /// </summary>
    [DataContract]
    public class ConfigData : dataValidityBlob
    {
        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "originId")]
        public string OriginId { get; set; }

        [DataMember(Name = "profileHost")]
        public string ProfileHost { get; set; }
    }
}
