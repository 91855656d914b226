namespace Core
{
    /// <summary>
    /// Applies the policy's service recovery and start options; AssetSync calls it once per
    /// process, after the first successful sync.
    /// </summary>
    public interface IServiceRecoveryModifier
    {
        void ApplyPolicy(ILogging logger, SyncResponseData policy);
    }
}
