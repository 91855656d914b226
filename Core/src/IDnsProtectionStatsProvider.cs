namespace Core
{
    /// <summary>
    /// What each sync reports about DNS protection: the state per address family, the SWG status
    /// and the .NET Framework version.
    /// </summary>
    public interface IDnsProtectionStatsProvider
    {
        DnsProtectionStats GetStats4();

        DnsProtectionStats GetStats6();

        void GetSwgStatusAndMetrics(out string swgStatus, out string swgMetrics);

        string GetDotNetFrameworkVersion();
    }
}
