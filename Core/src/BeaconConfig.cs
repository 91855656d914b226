using System.Runtime.Serialization;

namespace Core
{
    /// <summary>
    /// Log upload settings, from the sync reply or from a local beacon-config.json.
    /// SendLogsInterval is in seconds.
    /// </summary>
    [DataContract]
    public class BeaconConfig
    {
        public const double DefaultSendLogsInterval = 300;

        public BeaconConfig()
        {
            SetDefaults();
        }

        [DataMember(Name = "apiUrl")]
        public string APIUrl { get; set; }

        [DataMember(Name = "sendLogs")]
        public bool SendLogs { get; set; }

        [DataMember(Name = "writeLogs")]
        public bool WriteLogs { get; set; }

        [DataMember(Name = "sendLogsInterval")]
        public double SendLogsInterval { get; set; }

        /// <summary>
        /// Takes the other config's switches, and its URL and interval where it has them. A null
        /// config throws.
        /// </summary>
        public void MergeConfig(BeaconConfig config)
        {
            if (!string.IsNullOrEmpty(config.APIUrl))
            {
                this.APIUrl = config.APIUrl;
            }
            if (config.SendLogsInterval > 0)
            {
                this.SendLogsInterval = config.SendLogsInterval;
            }
            this.SendLogs = config.SendLogs;
            this.WriteLogs = config.WriteLogs;
        }

        /// <summary>
        /// Deserialization skips constructors, so keys missing from the JSON get these values here.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        private void SetDefaults()
        {
            APIUrl = string.Empty;
            SendLogsInterval = DefaultSendLogsInterval;
        }
    }
}
