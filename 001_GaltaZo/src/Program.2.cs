using System;
using System.Diagnostics;
using System.Windows.Forms;
using Core;
using System.IO;
using System.Threading;

namespace GaltaZo
{
    static class Program
    {
        private const string LogFileName = "PririRen_ERC_UI";
        private static readonly string s_logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"PririRen\ERC");

        private static Logging s_log;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                if (!Directory.Exists(s_logPath))
                    Directory.CreateDirectory(s_logPath);
            }
            catch (Exception)
            { }

            s_log = new Logging(LogFileName, s_logPath, true, false, false);
            s_log.Log(LogType.Info, "***** Starting ERC Interface version " + VersionInfo.FullVersion);
            s_log.Log(LogType.Info, "Info Output Enabled");
            s_log.Log(LogType.Debug, "Debug Output Enabled");
            s_log.Log(LogType.Trace, "Trace Output Enabled");
            s_log.Log(LogType.Verbose, "Verbose Output Enabled");

            // Session 0 has no interactive desktop for the window.
            if (Process.GetCurrentProcess().SessionId == 0)
                s_log.Log(LogType.Error, "UI launched in session 0!");

            // Registered before Application.Run so exceptions on the UI thread reach the crash
            // handler.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            s_log.Log(LogType.Debug, "Checking for other instances");
            bool obtained;
            // obtained is false when another process already holds the named mutex.
            Mutex ercMutex = new Mutex(true, "ERCInterface", out obtained);
            if (!obtained)
            {
                s_log.Log(LogType.Debug, "Attempting to kill other instances");
                int currentProcessId = Process.GetCurrentProcess().Id;
                Process[] allProcesses = Process.GetProcessesByName("ERCInterface");
                foreach (Process process in allProcesses)
                    if (process.Id != currentProcessId)
                        process.Kill();
            }
            
            s_log.Log(LogType.Debug, "Refreshing Notification Area");
            RefreshTaskbarNotificationArea();

            s_log.Log(LogType.Debug, "Launching User Interface");
            Application.Run(new ERCInterface(s_log));

            // Keeps the mutex reachable until the message loop ends, so collection cannot release
            // it while the window runs.
            GC.KeepAlive(ercMutex);
        }

        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            try
            {
                CrashHandler.CreateMiniDump();

                if (s_log != null)
                    s_log.Log(LogType.Error, "Checking privs in crash handler");
                
                if (s_log != null)
                {
                    s_log.Log(LogType.Error, "Crash Exception: ");
                    s_log.Log(LogType.Error, e.Exception.ToString());
                }
            }

            finally
            {
                // In finally so the application exits even if the dump or logging throws.
                Application.Exit();
            }
        }

        public static void RefreshTaskbarNotificationArea()
        {
            IntPtr hTrayWnd = Win32UI.FindWindow("Shell_TrayWnd", null);
            IntPtr hTrayNotifyWnd = Win32UI.FindWindowEx(hTrayWnd, IntPtr.Zero, "TrayNotifyWnd", null);
            IntPtr hSysPagerWnd = Win32UI.FindWindowEx(hTrayNotifyWnd, IntPtr.Zero, "SysPager", null);
            IntPtr hNotificationAreaWnd = Win32UI.FindWindowEx(hSysPagerWnd, IntPtr.Zero, "ToolbarWindow32", "Notification Area");
            // If the toolbar with this title is missing, the promoted and overflow areas are
            // refreshed instead.
            if (hNotificationAreaWnd == IntPtr.Zero)
            {
                hNotificationAreaWnd = Win32UI.FindWindowEx(hSysPagerWnd, IntPtr.Zero, "ToolbarWindow32", "User Promoted Notification Area");
                IntPtr hDesktopAlertWnd = Win32UI.FindWindow("NotifyIconOverflowWindow", null);
                IntPtr hOverflowNotifcationAreaWnd = Win32UI.FindWindowEx(hDesktopAlertWnd, IntPtr.Zero, "ToolbarWindow32", "Overflow Notification Area");
                RefreshTaskbarNotificationArea(hOverflowNotifcationAreaWnd);
            }

            RefreshTaskbarNotificationArea(hNotificationAreaWnd);
        }

        private static void RefreshTaskbarNotificationArea(IntPtr windowHandle)
        {
            Win32UI.RECT iconsRect = new Win32UI.RECT();
            Win32UI.GetClientRect(windowHandle, ref iconsRect);
            // Stepping by 5 pixels covers the whole client area without sending a move for every
            // pixel.
            for (int x = 0; x < iconsRect.Right; x += 5)
                for (int y = 0; y < iconsRect.Bottom; y += 5)
                {
                    // lParam packs y into the high word and x into the low word, e.g. x=10, y=20
                    // gives (20<<16)+10 = 1310730. Moving over each point makes the shell check
                    // icons there.
                    Win32UI.SendMessage(windowHandle, Win32UI.WM_MOUSEMOVE, 0, (y << 16) + x);
                }
        }
    }
}
