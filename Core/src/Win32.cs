using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Core
{
    /// <summary>
    /// kernel32 file calls for writes that must reach the disk at once (write-through).
    /// FileAccess, FileShare and FileMode pass as their numbers, which match the Win32 ones that
    /// are used here: FileAccess.Write = FILE_WRITE_DATA, FileMode.CreateNew = CREATE_NEW.
    /// </summary>
    public static class Win32
    {
        [Flags]
        public enum EFileAttributes : uint
        {
            Normal = 0x00000080,
            Write_Through = 0x80000000
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFile(string fileName, FileAccess access, FileShare share, IntPtr security, FileMode mode, EFileAttributes flags, IntPtr template);

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        public static extern bool WriteFile(IntPtr handle, byte[] buffer, uint numberOfBytesToWrite, out uint numberOfBytesWritten, IntPtr overlapped);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The error the last of the calls above left (they are declared with SetLastError).
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
