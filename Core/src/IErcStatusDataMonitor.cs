/*
 * Declares, as a WCF service contract, the single status call that ERCService hosts on its net.tcp
 * status endpoint.
 */
using System.ServiceModel;

namespace Core
{
    [ServiceContract]
    public interface IErcStatusDataMonitor
    {
        [OperationContract]
        ErcStatusData GetStatus(bool checkStopKey, string stopKey, Validate.validFor restrictToMask, bool usingUninstallKeyForStop);
    }
}
