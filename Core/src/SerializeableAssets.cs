/*
 * Bundles status, upgrade and metrics data into one data-contract object, which a DataContract
 * serializer writes under the member names "status", "upgrade" and "metrics". The constructor sets
 * all three properties from its arguments.
 */
namespace Core
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SerializeableAssets
    {
        public SerializeableAssets(SerializeableMetrics metrics, SyncData.UpgradeStruct upgrade, SyncData.StatusStruct status)
        {
            this.Metrics = metrics;
            this.Upgrade = upgrade;
            this.Status = status;
        }

        [DataMember(Name = "status")]
        public SyncData.StatusStruct Status { get; set; }

        [DataMember(Name = "upgrade")]
        public SyncData.UpgradeStruct Upgrade { get; set; }

        [DataMember(Name = "metrics")]
        public SerializeableMetrics Metrics { get; set; }
    }
}
