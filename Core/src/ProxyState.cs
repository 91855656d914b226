namespace Core
{
    /// <summary>
    /// How the local proxy reaches the cloud resolver: Encrypted = DNSCrypt on port 443,
    /// Transparent = plain DNS on port 53. Unknown = no proxy running.
    /// </summary>
    public enum ProxyState
    {
        Unknown,
        Encrypted,
        Transparent
    }
}
