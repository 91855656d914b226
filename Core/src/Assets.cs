namespace Core
{
    /// <summary>
    /// Status, upgrade and metrics of one sync held together. The request body itself is
    /// SerializeableAssets.
    /// </summary>
    public class Assets<TStatus, TUpgrade, TMetrics>
    {
        public Assets(TStatus status, TUpgrade upgrade, TMetrics metrics)
        {
            Status = status;
            Upgrade = upgrade;
            Metrics = metrics;
        }

        public TStatus Status { get; private set; }

        public TUpgrade Upgrade { get; private set; }

        public TMetrics Metrics { get; private set; }
    }
}
