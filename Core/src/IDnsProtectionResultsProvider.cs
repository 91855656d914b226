namespace Core
{
    /// <summary>
    /// Raises what each pass of network discovery found (VA, trusted network, cloud answers).
    /// </summary>
    public interface IDnsProtectionResultsProvider
    {
        event DnsProtectionResultsDelegate DnsProtectionResultsEvent;
    }
}
