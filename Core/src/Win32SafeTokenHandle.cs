using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Core
{
    /// <summary>
    /// A user token handle (from WTSQueryUserToken), closed with CloseHandle.
    /// </summary>
    public class Win32SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public Win32SafeTokenHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }
}
