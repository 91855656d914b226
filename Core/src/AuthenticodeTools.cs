/*
 * Checks a file's Authenticode signature by calling wintrust's WinVerifyTrust through P/Invoke.
 * IsTrusted fills a file-info struct and copies it into unmanaged memory. It then points the
 * trust-data struct at that copy and asks the generic verify action for a verdict. The unmanaged
 * copy is always released in the finally block, even when the call throws.
 */
using System;
using System.Runtime.InteropServices;

namespace Core
{
    /// <summary>
    /// Authenticode check of a file through wintrust's WinVerifyTrust: trusted when the file carries
    /// a valid signature chaining to a trusted root. No UI, no revocation check.
    /// </summary>
    public static class AuthenticodeTools
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// These are values of the native trust-data fields. The structs below must keep the native
        /// field order, because they are passed by layout and not by name.
        /// </summary>
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;

        /// <summary>
        /// Sequential Unicode layout makes FilePath marshal as a pointer to a wide string, as the
        /// native file-info struct expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// The field order mirrors the native trust-data struct, and StructSize tells the API how
        /// large the caller's struct is, so adding or reordering fields breaks the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

        public static bool IsTrusted(string fileName)
        {
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = fileName
            };
            // The file info goes into native memory because WinTrustData holds only a pointer to
            // it.
            IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // false here because the freshly allocated block holds no earlier structure that
                // would need freeing first.
                Marshal.StructureToPtr(fileInfo, filePtr, false);
                var data = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = WtdUiNone,
                    RevocationChecks = WtdRevokeNone,
                    UnionChoice = WtdChoiceFile,
                    FileInfo = filePtr
                };
                Guid action = GenericVerifyV2;
                // Only a zero result counts as trusted; every other return value, error codes
                // included, gives false.
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the unmanaged string that StructureToPtr made for
                // FilePath; FreeHGlobal alone would leave it allocated.
                Marshal.DestroyStructure(filePtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(filePtr);
            }
        }
    }
}
