/*
 * Builds a JSON failure report holding the product version, the device key, the OS version string
 * and a message, nested under a "fail" member. The constructor gathers the values and cuts each
 * one to a fixed maximum length. ToJsonString then serializes the whole object with the
 * data-contract JSON serializer, so only members marked DataMember appear, under the names those
 * attributes give.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Core
{
    [DataContract]
    public class LogFailData
    {
        [DataContract]
        public class FailStruct
        {
            [DataMember(Name = "currentVersion")]
            public string CurrentVersion { get; set; }

            [DataMember(Name = "deviceName")]
            public string Hostname { get; set; }

            [DataMember(Name = "os")]
            public string OsVersion { get; set; }

            [DataMember(Name = "message")]
            public string FailMessage { get; set; }

            /// <summary>
            /// A field rather than a property, but still serialized as "platform" with this fixed
            /// value unless a caller changes it.
            /// </summary>
            [DataMember(Name = "platform")]
            public string Platform = "win_generic";
        }

        public LogFailData(string /*IN*/ sMsg /*IN*/, 
            IDeviceKeyProvider deviceKeyProvider, 
            ILogging logger, 
            string workingDir)
        {
            _fail = new FailStruct() 
            { 
                CurrentVersion = VersionInfo.FullVersion, 
                Hostname = deviceKeyProvider.GetDeviceKey(logger, workingDir),
                OsVersion = Environment.OSVersion.ToString(), 
                FailMessage = sMsg 
            };


            // Length caps are 19 characters for the version, 49 each for the device key and the OS
            // string, and 124 for the message; a 200-character message keeps its first 124. Each
            // value is read through Length, so all four must be non-null at this point.
            if (_fail.CurrentVersion.Length > 19)
            {
                _fail.CurrentVersion = _fail.CurrentVersion.Substring(0, 19);
            }

            if (_fail.Hostname.Length > 49)
            {
                _fail.Hostname = _fail.Hostname.Substring(0, 49);
            }

            if (_fail.OsVersion.Length > 49)
            {
                _fail.OsVersion = _fail.OsVersion.Substring(0, 49);
            }

            if (_fail.FailMessage.Length > 124)
            {
                _fail.FailMessage = _fail.FailMessage.Substring(0, 124);
            }
        }

        private FailStruct _fail;

        [DataMember(Name = "fail")]
        public FailStruct Fail
        { 
            get { return _fail; }
            set { _fail = value; } 
        }

        /// <summary>
        /// Writes into a memory stream and decodes the bytes as UTF-8; the result has the form
        /// {"fail":{...}} with member names taken from the DataMember attributes.
        /// </summary>
        public string ToJsonString()
        {
            var ms = new MemoryStream();

            var serializer = new DataContractJsonSerializer(typeof(LogFailData));
            serializer.WriteObject(ms, this);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
