namespace Core
{
    /// <summary>
    /// DNS protection state per address family as reported to the VPN client.
    /// </summary>
    public enum AnyConnectDnsProtectionState
    {
        Disabled,
        Reserved,
        BehindVA,
        OnTrustedNetwork,
        Encrypted,
        EncryptedLimitedDns64,
        NoNetwork,
        NotRequired,
        NotAvailable,
        OpenAandAAAAInterferenceDetected,
        OpenAAAAInterferenceDetected,
        OpenAInterferenceDetected,
        Open,
        Protected,
        ProtectedLimitedDns64,
        CalranexTrustedNetwork,
        TrustedCustomerNetwork,
        DisabledDueToVPN
    }
}
