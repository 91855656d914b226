/*
 * Restarts the VPN integration by calling Stop and then Start on the AnyConnectMain instance
 * passed to the constructor.
 */
namespace Core
{
    class AnyConnectRestart : IServiceRestarter
    {
        private ILogging _logger;
        private AnyConnectMain _acm;

        public AnyConnectRestart(ILogging logger, AnyConnectMain acm)
        {
            this._logger = logger;
            this._acm = acm;
        }

        public void TriggerRestart(bool restart)
        {
            // Stop AnyConnect
            this._acm.Stop();

            // Start AnyConnect
            this._acm.Start();
        }
    }
}
