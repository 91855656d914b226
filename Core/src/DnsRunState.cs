namespace Core
{
    /// <summary>
    /// The state of DNS protection for one address family. The numbers are sent to the cloud with
    /// each sync, so they stay fixed.
    /// </summary>
    public enum DnsRunState
    {
        Reserved = 0,
        FailOpen = 1,
        Protected = 2,
        Encrypted = 3,
        BehindVA = 4,
        BehindNetwork = 5,
        CalranexTrustedNetwork = 6,
        TrustedCustomerNetwork = 7,
        DisabledDueToACVpn = 8
    }
}
