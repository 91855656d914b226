/*
 * Holds NIC settings as a string-to-string map serialized under "nicSettings"; the constructor
 * starts the map empty, and Filename names the JSON file used for this data.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Core
{
    [DataContract]
    public class StoredNicSettingsData
    {
        public const string Filename = "StoredNicSettings.json";

        public StoredNicSettingsData()
        {
            NicSettings = new Dictionary<string, string>();
        }

        [DataMember(Name = "nicSettings")]
        public Dictionary <string, string> NicSettings { get; set; }
    }
}
