using System;

namespace Core
{
    /// <summary>
    /// The plug-in's device identity: the machine name is both the key it registers under and its
    /// label; it syncs as the VPN client's Windows platform with the "anyconnect" origin type.
    /// </summary>
    public class AnyConnectDeviceKeyProvider : IDeviceKeyProvider
    {
        public string GetDeviceKey(ILogging logger, string workingDir)
        {
            return Environment.MachineName;
        }

        public string GetDisplayName(ILogging logger, string workingDir)
        {
            return Environment.MachineName;
        }

        public string GetPlatform()
        {
            return "win_anyconnect";
        }

        public string GetOriginTypeName()
        {
            return "anyconnect";
        }
    }
}
