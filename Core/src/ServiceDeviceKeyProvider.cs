using System;

namespace Core
{
    /// <summary>
    /// The service's device identity: the machine name is both the key it registers under and its
    /// label; it syncs as the generic Windows platform with the "roaming" origin type.
    /// </summary>
    public class ServiceDeviceKeyProvider : IDeviceKeyProvider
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
            return "win_generic";
        }

        public string GetOriginTypeName()
        {
            return "roaming";
        }
    }
}
