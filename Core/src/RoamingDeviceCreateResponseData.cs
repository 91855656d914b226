using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// The management API's answer to a device creation, in the shape of its answer to a lookup.
    /// </summary>
    [DataContract]
    public class RoamingDeviceCreateResponseData : RoamingDeviceLookupResponseData
    {
    }
}
