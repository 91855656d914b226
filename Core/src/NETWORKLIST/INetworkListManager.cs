using System.Runtime.InteropServices;

namespace NETWORKLIST
{
    /// <summary>
    /// The Network List Manager's interface, declared up to the one method called (vtable order of
    /// netlistmgr.idl).
    /// </summary>
    [ComImport, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INetworkListManager
    {
        /// <summary>
        /// flags: NLM_ENUM_NETWORK (1 = connected networks, 2 = disconnected ones, 3 = all).
        /// </summary>
        IEnumNetworks GetNetworks(int flags);
    }
}
