namespace Core
{
    /// <summary>
    /// The DNS client timeout the state machine asks for (from a flag or the policy, in seconds;
    /// 0 = the system default). The proxy's upstream timeout follows SpecifiedDnsTimeout.
    /// </summary>
    public interface IDnsTimeoutManager
    {
        void SetGlobalDnsTimeout(int seconds);
        int SpecifiedDnsTimeout { get; set; }
    }
}
