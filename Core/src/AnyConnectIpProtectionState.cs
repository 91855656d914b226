namespace Core
{
    /// <summary>
    /// IP protection state per address family as reported to the VPN client.
    /// </summary>
    public enum AnyConnectIpProtectionState
    {
        NotProtected,
        InProgress,
        PartialProtection,
        Protected
    }
}
