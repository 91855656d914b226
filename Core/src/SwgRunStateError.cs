namespace Core
{
    /// <summary>
    /// The last error the VPN client's web gateway module reported.
    /// </summary>
    public enum SwgRunStateError
    {
        None,
        Failed
    }
}
