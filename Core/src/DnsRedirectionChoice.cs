namespace Core
{
    /// <summary>
    /// Where an adapter's DNS points: its own servers (UseDefault) or the local proxy
    /// (UseLocalhost). Unknown means no choice was made yet.
    /// </summary>
    public enum DnsRedirectionChoice
    {
        Unknown,
        UseDefault,
        UseLocalhost
    }
}
