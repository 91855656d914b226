namespace Core
{
    /// <summary>
    /// Run state of the VPN client's web gateway module, as it reports it back.
    /// </summary>
    public enum SwgRunState
    {
        Stopped,
        Running
    }
}
