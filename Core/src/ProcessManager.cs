using System.Diagnostics;

namespace Core
{
    /// <summary>
    /// Runs helper programs (netsh) without a window.
    /// </summary>
    public static class ProcessManager
    {
        /// <summary>
        /// Starts the program and waits for it to end.
        /// </summary>
        public static void LaunchProcess(string fileName, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
            }
        }
    }
}
