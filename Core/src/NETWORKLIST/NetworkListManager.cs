using System.Runtime.InteropServices;

namespace NETWORKLIST
{
    /// <summary>
    /// The Network List Manager COM class (netprofm.dll); cast an instance to INetworkListManager.
    /// </summary>
    [ComImport, Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    public class NetworkListManager
    {
    }
}
