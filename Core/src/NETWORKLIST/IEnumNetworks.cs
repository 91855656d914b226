using System.Runtime.InteropServices;

namespace NETWORKLIST
{
    /// <summary>
    /// Enumerates INetwork objects, declared up to Next (vtable order of netlistmgr.idl).
    /// </summary>
    [ComImport, Guid("DCB00003-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IEnumNetworks
    {
        object _NewEnum { [return: MarshalAs(UnmanagedType.IUnknown)] get; }

        /// <summary>
        /// S_OK (0) while a network was returned, S_FALSE (1) at the end.
        /// </summary>
        [PreserveSig]
        int Next(uint celt, out INetwork rgelt, out uint pceltFetched);
    }
}
