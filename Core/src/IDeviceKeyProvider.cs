namespace Core
{
    /// <summary>
    /// Names this device to the management API: the key it registers under, the label shown for
    /// it, and the platform and origin type reported with each sync.
    /// </summary>
    public interface IDeviceKeyProvider
    {
        string GetDeviceKey(ILogging logger, string workingDir);

        string GetDisplayName(ILogging logger, string workingDir);

        string GetPlatform();

        string GetOriginTypeName();
    }
}
