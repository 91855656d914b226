namespace Core
{
    /// <summary>
    /// The change the VPN client's web gateway module is in the middle of, if any.
    /// </summary>
    public enum SwgRunStateTransition
    {
        None,
        Starting,
        Stopping
    }
}
