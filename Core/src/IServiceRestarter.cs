/*
 * Lets a component ask for the service to be restarted; ERCService's optional restart timer calls
 * TriggerRestart(true).
 */
namespace Core
{
    public interface IServiceRestarter
    {
        void TriggerRestart(bool restart);
    }
}
