namespace Core
{
    /// <summary>
    /// The DNS timeout manager of the VPN plug-in: the host owns the system's DNS settings, so the
    /// timeouts asked for are only remembered and logged, and nothing on the system changes.
    /// </summary>
    public class DnsTimeoutManagerDummy : IDnsTimeoutManager
    {
        private readonly ILogging _logger;
        private int _specifiedDnsTimeout;

        public DnsTimeoutManagerDummy(ILogging logger, INicManager nicManager, string workingDirectory)
        {
            _logger = logger;
        }

        public void Start()
        {
            _logger.LogDebug("DNS timeouts are left to the host");
        }

        public void SetGlobalDnsTimeout(int seconds)
        {
            _logger.LogTrace("global DNS timeout {0} s asked for; left unchanged", seconds);
        }

        public int SpecifiedDnsTimeout
        {
            get { return _specifiedDnsTimeout; }
            set
            {
                if (value != _specifiedDnsTimeout)
                {
                    _logger.LogDebug("specified DNS timeout is now {0} s", value);
                }
                _specifiedDnsTimeout = value;
            }
        }
    }
}
