namespace Core
{
    /// <summary>
    /// Why DNS protection stands back for an address family, sent with the SWG settings.
    /// </summary>
    public enum DnsBackoffReason
    {
        None,
        ProtectedNetwork,
        VirtualAppliance,
        AnyConnectTrustedNetwork,
        AnyConnectFullTunnel,
        CustomerTrustedNetwork,
        NoNetwork,
        UmbrellaUnreachable,
        ProtectionNotRequired,
        NotDualStack
    }
}
