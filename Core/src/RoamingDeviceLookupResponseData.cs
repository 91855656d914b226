using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// The management API's answer to a device lookup: the device's ids on success, or an error
    /// code and text.
    /// </summary>
    [DataContract]
    public class RoamingDeviceLookupResponseData
    {
        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "originId")]
        public string OriginId { get; set; }

        [DataMember(Name = "profileHostname")]
        public string ProfileHostname { get; set; }

        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "codeText")]
        public string CodeText { get; set; }
    }
}
