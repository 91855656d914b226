/*
 * Writes a memory dump of the running process through the native dbghelp MiniDumpWriteDump call,
 * and prunes old dump files. CreateMiniDump builds its folder from the machine-wide application
 * data directory, the caller's subfolder and a Dumps folder, creating them if needed. It names
 * each file with a fixed prefix, a local timestamp and the .mdmp extension. cleanupDumpDirectory
 * depends on that naming: the timestamp sorts in time order, so sorting the names puts the oldest
 * dumps first.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Diagnostics;

namespace Core
{
    public class CrashHandler
    {
        /// <summary>
        /// The three trailing pointers carry exception, user-stream and callback data. The native
        /// call returns false when the dump cannot be written.
        /// </summary>
        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump")]
        public static extern bool MiniDumpWriteDump(IntPtr hProcess, Int32 processId, SafeFileHandle hFile, Int32 dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);
               
        /// <summary>
        /// Bit flags for the dumpType argument. Each is a distinct power of two, so they are
        /// combined with bitwise OR.
        /// </summary>
        public static class MinidumpType
        {
            public const Int32 MiniDumpNormal = 0x00000000;
            public const Int32 MiniDumpWithDataSegs = 0x00000001;
            public const Int32 MiniDumpWithFullMemory = 0x00000002;
            public const Int32 MiniDumpWithHandleData = 0x00000004;
            public const Int32 MiniDumpFilterMemory = 0x00000008;
            public const Int32 MiniDumpScanMemory = 0x00000010;
            public const Int32 MiniDumpWithUnloadedModules = 0x00000020;
            public const Int32 MiniDumpWithIndirectlyReferencedMemory = 0x00000040;
            public const Int32 MiniDumpFilterModulePaths = 0x00000080;
            public const Int32 MiniDumpWithProcessThreadData = 0x00000100;
            public const Int32 MiniDumpWithPrivateReadWriteMemory = 0x00000200;
            public const Int32 MiniDumpWithoutOptionalData = 0x00000400;
            public const Int32 MiniDumpWithFullMemoryInfo = 0x00000800;
            public const Int32 MiniDumpWithThreadInfo = 0x00001000;
            public const Int32 MiniDumpWithCodeSegs = 0x00002000;
        }

        private static readonly String m_sFilename = "PririRenERC";
        private static readonly String m_sFileExt = ".mdmp";

        public static void CreateMiniDump(String where)
        {
            String sFolderPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), where), "Dumps");
            Directory.CreateDirectory(sFolderPath);
            // FileMode.Create overwrites an existing file, so two dumps taken within the same
            // second share one name and the later one replaces the earlier.
            using (FileStream fsDumpFile = new FileStream(Path.Combine(sFolderPath, m_sFilename + MakeFileDate() + m_sFileExt), FileMode.Create))
            {
                if (fsDumpFile.SafeFileHandle != null)
                {
                    using (Process proc = Process.GetCurrentProcess())
                    {
                        // Passing IntPtr.Zero for the last three arguments writes the dump without
                        // exception context, user streams or a callback. Full memory is among the
                        // chosen flags, so the file grows with the process's memory.
                        MiniDumpWriteDump(proc.Handle, proc.Id, fsDumpFile.SafeFileHandle, MinidumpType.MiniDumpWithDataSegs | MinidumpType.MiniDumpWithFullMemory | MinidumpType.MiniDumpWithHandleData | MinidumpType.MiniDumpWithUnloadedModules | MinidumpType.MiniDumpWithProcessThreadData | MinidumpType.MiniDumpWithFullMemoryInfo | MinidumpType.MiniDumpWithPrivateReadWriteMemory | MinidumpType.MiniDumpWithThreadInfo, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            }
        }

        private static String MakeFileDate()
        {
            // Fixed-width fields from year down to second keep string order equal to time order.
            return "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }
    
        /// <summary>
        /// Only looks at the fixed PririRen\ERC\Dumps folder, whatever folder CreateMiniDump was
        /// given. It first deletes files older than days, then deletes the oldest by name until at
        /// most count remain. A count of 0 empties the folder.
        /// </summary>
        public static void cleanupDumpDirectory(int count, int days)
        {
            String sFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PririRen\\ERC");
            sFolderPath = Path.Combine(sFolderPath, "Dumps");
            if (Directory.Exists(sFolderPath))
            {
                String[] dumpFiles = Directory.GetFiles(sFolderPath);
                DateTime now = DateTime.Now;
                foreach (String dump in dumpFiles)
                {
                    DateTime lastWrite = Directory.GetLastWriteTime(dump);
                    // Age is counted in fractional days from the last write to now. With days = 7,
                    // a file written 7.5 days ago is deleted, and one written exactly 7 days ago
                    // stays.
                    if ((now - lastWrite).TotalDays > days)
                    {
                        File.Delete(dump);
                    }
                }
                // The folder is listed again so that files just deleted are not counted.
                dumpFiles = Directory.GetFiles(sFolderPath);
                Array.Sort(dumpFiles);
                // With count = 3 and five files left, extras is 2, so the two names that sort
                // first are deleted. A count at or above the number of files deletes nothing.
                int extras = dumpFiles.Length - count;
                int index = 0;
                while (extras > 0)
                {
                    File.Delete(dumpFiles[index]);
                    index++;
                    extras--;
                }
            }
        }

    }
}
