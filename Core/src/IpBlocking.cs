/*
 * Declares the managed bindings to the native ipblocking.dll library, plus the constants and enum
 * its callers pass or compare against. Initialize fills in a native context handle through its ref
 * parameter, the other imports that take a context expect that handle, and Uninitialize takes it
 * back by ref. Initialize, VPNDial and the delegate types carry callbacks from native code into
 * managed code.
 */
namespace Core {
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class IpBlocking
    {
        /// <summary>
        /// Address-family values for the af_family argument of SetForwardingInterface. On Windows
        /// AF_INET is 2 and AF_INET6 is 23.
        /// </summary>
        public const UInt32 AF_UNSPEC = 0;
        public const UInt32 AF_INET = 2;
        public const UInt32 AF_INET6 = 23;
        /// <summary>
        /// Base values for the two later groups of RASCONNSTATE members. Each group counts up from
        /// its base, so 0x1000 starts the paused states and 0x2000 the finished ones.
        /// </summary>
        public const UInt32 RASCS_PAUSED = 0x1000;
        public const UInt32 RASCS_DONE = 0x2000;

        /// <summary>
        /// Members without an initializer count up by one. OpenPort is 0 and ApplySettings is 24,
        /// RetryAuthentication is 0x1001 after Interactive, and Disconnected is 0x2001 after
        /// Connected. Inserting or reordering members shifts every later value.
        /// </summary>
        public enum RASCONNSTATE : uint
        {
            RASCS_OpenPort = 0,
            RASCS_PortOpened,
            RASCS_ConnectDevice,
            RASCS_DeviceConnected,
            RASCS_AllDevicesConnected,
            RASCS_Authenticate,
            RASCS_AuthNotify,
            RASCS_AuthRetry,
            RASCS_AuthCallback,
            RASCS_AuthChangePassword,
            RASCS_AuthProject,
            RASCS_AuthLinkSpeed,
            RASCS_AuthAck,
            RASCS_ReAuthenticate,
            RASCS_Authenticated,
            RASCS_PrepareForCallback,
            RASCS_WaitForModemReset,
            RASCS_WaitForCallback,
            RASCS_Projected,
            RASCS_StartAuthentication,
            RASCS_CallbackComplete,
            RASCS_LogonNetwork,
            RASCS_SubEntryConnected,
            RASCS_SubEntryDisconnected,
            RASCS_ApplySettings,

            RASCS_Interactive = RASCS_PAUSED,
            RASCS_RetryAuthentication,
            RASCS_CallbackSetByCaller,
            RASCS_PasswordExpired,
            RASCS_InvokeEapUI,

            RASCS_Connected = RASCS_DONE,
            RASCS_Disconnected
        };

        /// <summary>
        /// None of these strings is given a CharSet, so they marshal as ANSI by default, and the
        /// StringBuilder is passed as a writable character buffer. Each bool marshals as a 4-byte
        /// Win32 BOOL. The delegates must stay referenced by the caller for as long as native code
        /// may call them, or the garbage collector can free them.
        /// </summary>
        [DllImport("ipblocking.dll", EntryPoint = "Initialize")]
        public static extern UInt32 Initialize(
            RouteInjectedNotificationFn routeInjected,
            TelemetryLogFn logTelemetry,
            LogFn logError,
            LogFn logWarn,
            LogFn logInfo,
            LogFn logDebug,
            LogFn logTrace,
            LogFn logVerbose,
            ref IntPtr context,
            bool disableIPLECaching,
            bool useTransactions,
            bool sync,
            bool ipBlockingSyncOperations,
            bool disableIPLECRC32Optimization,
            bool IPLEDump,
            StringBuilder workingDirectory
            );

        [DllImport("ipblocking.dll", EntryPoint = "SetIPLEVerboseOutput")]
        public static extern void SetIPLEVerboseOutput(bool value);

        [DllImport("ipblocking.dll", EntryPoint = "CleanupCalranexLayers")]
        public static extern UInt32 CleanupCalranexLayers(IntPtr context, bool disableIPLEPersistentLayers, bool quiet);

        [DllImport("ipblocking.dll", EntryPoint = "DumpFilterLayersToHumanReadable")]
        public static extern UInt32 DumpFilterLayersToHumanReadable(IntPtr context);

        [DllImport("ipblocking.dll", EntryPoint = "GetUmbrellaRasDialVPNStatus")]
        public static extern UInt32 GetUmbrellaRasDialVPNStatus(IntPtr context);

        [DllImport("ipblocking.dll", EntryPoint = "SetIPLEFilterBlockConstraints")]
        public static extern UInt32 SetIPLEFilterBlockConstraints(
            IntPtr context,
            int IPLEMaximumFilterBlockProcessingSize,
            int IPLEMaximumFilterBlockProcessingSizeLowerLimit,
            int IPLEMaximumFilterBlockProcessingSizeUpperLimit,
            int IPLEFilterBlockIntermezzo,
            int IPLEFilterBlockIntermezzoLowerLimit,
            int IPLEFilterBlockIntermezzoUpperLimit,
            int IPLEFilterBlockCPUUsageUpperBound,
            int IPLEFilterBlockCPUUsageLowerBound,
            bool IPLEResetToBaseBeforeEveryListApply
        );

        /// <summary>
        /// Each ref IntPtr is a pointer-sized slot that the native call writes a value into, and
        /// the caller reads it back as a number.
        /// </summary>
        [DllImport("ipblocking.dll", EntryPoint = "GetIPLEFilterBlockComputedResults")]
        public static extern UInt32 GetIPLEFilterBlockComputedResults(
            IntPtr context,
            ref IntPtr IPLEMaximumFilterBlockProcessingSize,
            ref IntPtr IPLEFilterBlockIntermezzo
        );

        [DllImport("ipblocking.dll", EntryPoint = "GetIPLEFilterApplyStatus")]
        public static extern UInt32 GetIPLEFilterApplyStatus(
            IntPtr context,
            ref IntPtr TotalFiltersToApply,
            ref IntPtr FiltersApplied,
            ref IntPtr FiltersInFirewallCount,
            ref IntPtr ForwardingInterfaceIndexIPv4,
            ref IntPtr ForwardingInterfaceIndexIPv6,
            ref IntPtr BlockEnabled
        );

        /// <summary>
        /// The four list strings use the default ANSI marshaling, like SetAddressLists, which sets
        /// Ansi explicitly.
        /// </summary>
        [DllImport("ipblocking.dll", EntryPoint = "SelectOrCreateSublayer")]
        public static extern UInt32 SelectOrCreateSublayer(IntPtr context, string blocklist, string greylist, string allowlist, string curatedlist);

        /// <summary>
        /// Taking the context by ref allows the native side to update the caller's handle variable.
        /// </summary>
        [DllImport("ipblocking.dll", EntryPoint = "Uninitialize")]
        public static extern UInt32 Uninitialize(ref IntPtr context);
        
        [DllImport("ipblocking.dll", EntryPoint = "Enable")]
        public static extern void Enable(
            IntPtr context,
            UInt32 forwardingInterfaceIndexIPv4,
            UInt32 forwardingInterfaceIndexIPv6,
            bool forceUpdate
        );

        [DllImport("ipblocking.dll", EntryPoint = "Disable")]
        public static extern void Disable(IntPtr context, bool hard);

        [DllImport("ipblocking.dll", EntryPoint = "ValidateRoutes")]
        public static extern void ValidateRoutes(IntPtr context);

        /// <summary>
        /// The Int64 limit marshals as a 64-bit integer, whatever the process bitness.
        /// </summary>
        [DllImport("ipblocking.dll", EntryPoint = "SetAddressLists", CharSet = CharSet.Ansi)]
        public static extern void SetAddressLists(IntPtr context, string blocklist, string greylist, string allowlist, string curatedlist, bool defaultLists, Int64 IPLEHardLimit);

        /// <summary>
        /// The EntryPoint string must match the native export exactly as spelled. The managed
        /// method name is independent of it.
        /// </summary>
        [DllImport("ipblocking.dll", EntryPoint = "SetFowardingInterface")]
        public static extern void SetForwardingInterface(IntPtr context, UInt32 af_family, UInt32 forwardingInterfaceIndex);

        [DllImport("ipblocking.dll", EntryPoint = "WaitForPendingTasksToComplete")]
        public static extern void WaitForPendingTasksToComplete(IntPtr context);

        /// <summary>
        /// Every string argument of this callback is marshaled from a UTF-16 native string. VPNDial
        /// receives the delegate together with a separate IntPtr of user data.
        /// </summary>
        public delegate void ConnectionStateNotificationFN(IntPtr userData, UInt32 signum, [MarshalAs(UnmanagedType.LPWStr)] string dialedNumber, [MarshalAs(UnmanagedType.LPWStr)] string localAddress, [MarshalAs(UnmanagedType.LPWStr)] string remoteAddress, UInt32 dwError, UInt32 dwExtendedError, [MarshalAs(UnmanagedType.LPWStr)] string errorString);

        /// <summary>
        /// CharSet.Unicode passes the phonebook path, entry name, phone number, user name and
        /// password as UTF-16 strings. The callback delegate must stay reachable for as long as
        /// native code may raise connection notifications.
        /// </summary>
        [DllImport("ipblocking.dll", EntryPoint = "VPNDial", CharSet = CharSet.Unicode)]
        public static extern void VPNDial(IntPtr context, string phonebookFilePath, string entryName, string phoneNumber, String userName, String password, ConnectionStateNotificationFN connectionCallback, IntPtr connectionCallbackUserData);

        [DllImport("ipblocking.dll", EntryPoint = "VPNHangUp")]
        public static extern void VPNHangUp(IntPtr context);

        [DllImport("ipblocking.dll", EntryPoint = "VPNDisconnectByName", CharSet = CharSet.Unicode)]
        public static extern UInt32 VPNDisconnectByName(IntPtr context, string vpnName);

        [DllImport("ipblocking.dll", EntryPoint = "VerifyLayerExists", CharSet = CharSet.Unicode)]
        public static extern UInt32 VerifyLayerExists(IntPtr context);

        /// <summary>
        /// Log callbacks receive UTF-16 lines.
        /// </summary>
        public delegate void LogFn([MarshalAs(UnmanagedType.LPWStr)] string logline);

        /// <summary>
        /// Unlike LogFn, this callback and TelemetryLogFn receive narrow (ANSI) strings, so each
        /// marshaling attribute must match what the native side sends.
        /// </summary>
        public delegate void RouteInjectedNotificationFn([MarshalAs(UnmanagedType.LPStr)] string logline);

        public delegate void TelemetryLogFn([MarshalAs(UnmanagedType.LPStr)] string logline);
    }
}
