/*
 * Starts the ERC interface. It parses two optional switches, opens a per-user log under the common
 * application data folder, and installs a crash handler. It then ends any other running instance
 * before handing control to the main form. The flags and the static logger are packed into
 * Parameters and passed to ERCInterface. Unhandled UI-thread exceptions go to
 * Application_ThreadException, which writes a minidump, logs the exception and shuts the
 * application down.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ServiceModel;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.Permissions;
using Core;

namespace GaltaZo
{
    static class Program
    {
        /// <summary>
        /// The user name is appended to this prefix, so each user gets a separate log, e.g.
        /// "PririRen_ERC_UI_" plus "{user}".
        /// </summary>
        private const string LogFileBaseName = "PririRen_ERC_UI_";
        /// <summary>
        /// Every user of the machine shares this folder; only the file name, which includes the
        /// user name, keeps the logs apart.
        /// </summary>
        private static readonly string s_logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"PririRen");
        /// <summary>
        /// Static so the crash handler can reach it; it stays null until Main builds it, which is
        /// why the handler checks for null.
        /// </summary>
        private static Logging s_log = null;

        [STAThread]
        static void Main(string[] args)
        {
            bool dumpFlag = false;
            bool doNotAllowExitFromUIFlag = false;
            if (args.Length > 0)
            {
                foreach (var arg in args)
                {
                    bool goodArg = false;

                    // Matching ignores case, so --noDeactivate, --NODEACTIVATE and --nodeactivate
                    // are all accepted, and both switches may be given together.
                    if (arg.ToUpper().CompareTo("--NODEACTIVATE") == 0)
                    {
                        doNotAllowExitFromUIFlag = true;
                        goodArg = true;
                    }
                    if (arg.ToUpper().CompareTo("--DUMP") == 0)
                    {
                        dumpFlag = true;
                        goodArg = true;
                    }
                    // Any unrecognised argument prints the usage text and ends the process with
                    // exit code 1, before any log or window exists.
                    if (!goodArg)
                    {
                        Console.WriteLine("Usage: \t{0}", Process.GetCurrentProcess().ProcessName);
                        Console.WriteLine("\t\t\t--dump forces a minidump for testing");
                        Console.WriteLine("\t\t\t--noDeactivate prevents exit from UI");
                        Environment.Exit(1);
                    }
                }
            }

            //## Create log stream ##//
            string username = Environment.UserName;
            var logFileBaseName = string.Format("{0}{1}", LogFileBaseName, username);

            var logCreationMsg = "Unknown";
            try
            {
                // A failure here is reported to the Application event log rather than the log
                // file, because the file's folder may not exist; startup continues either way.
                if (!Directory.Exists(s_logPath))
                {
                    Directory.CreateDirectory(s_logPath);
                }

                logCreationMsg = "TRUE";
            }
            catch (Exception e)
            {
                logCreationMsg = string.Format("FAILED: User='{0}' Error='{1}'", username, e.Message);

                using (EventLog eventLog = new System.Diagnostics.EventLog("Application"))
                {
                    var message = string.Format("PririRen: Past UI log creation with a result of {0}", logCreationMsg);
                    eventLog.Source = "Application";
                    eventLog.WriteEntry(message, EventLogEntryType.Information, 101, 1);
                }
            }

            s_log = new Logging(logFileBaseName, s_logPath, true);

            s_log.Log(LogType.Info, String.Format("***** Starting ERC Interface version {0}", VersionInfo.FullVersion));
            s_log.Log(LogType.Info, "Info Output Enabled");
            s_log.Log(LogType.Debug, "Debug Output Enabled");
            s_log.Log(LogType.Trace, "Trace Output Enabled");
            s_log.Log(LogType.Verbose, "Verbose Output Enabled");

            // This is only logged; the UI still starts in session 0.
            if (Process.GetCurrentProcess().SessionId == 0)
            {
                s_log.Log(LogType.Error, "UI launched in session 0!");
            }

            // CatchException has to be set before any window is created, otherwise WinForms
            // throws; with it set, UI-thread exceptions reach the handler instead of the default
            // error dialog.
            Application.ThreadException += Application_ThreadException;
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            s_log.Log(LogType.Debug, "Checking for other instances");
            // Kill the other process if another is already running
            bool createdNew;
            // Requests initial ownership of the named mutex. createdNew is false when the mutex
            // already existed, and then every other process named ERCInterface is killed so that
            // this one takes over.
            Mutex mutex = new Mutex(true, "ERCInterface", out createdNew);
            if (!createdNew)
            {
                s_log.Log(LogType.Debug, "Attempting to kill other instances");
                int currentID = Process.GetCurrentProcess().Id;
                foreach (var p in Process.GetProcessesByName("ERCInterface"))
                {
                    if (p.Id != currentID)
                    {
                        p.Kill();
                    }
                }
            }

            s_log.Log(LogType.Debug, "Refreshing Notification Area");
            // Refresh the system tray icons to remove stale entries
            RefreshTaskbarNotificationArea();

            s_log.Log(LogType.Debug, "Launching User Interface");

            Parameters parameters = new Parameters();
            parameters.log = s_log;
            parameters.dump = dumpFlag;
            parameters.doNotAllowExitFromUI = doNotAllowExitFromUIFlag;
            // Run the UI
            Application.Run(new ERCInterface(parameters));
            // Keeps the mutex reachable until Application.Run returns, so it is not collected and
            // released while the form is open.
            GC.KeepAlive(mutex);
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The finally block exits the application even if writing the dump or logging throws.
            try
            {
                CrashHandler.CreateMiniDump("PririRen");

                if (s_log != null)
                {
                    s_log.Log(LogType.Error, "Checking privs in crash handler");
                }

                if (s_log != null)
                {
                    s_log.Log(LogType.Error, "Crash Exception: ");
                    s_log.Log(LogType.Error, e.Exception.ToString());
                }
            }
            finally
            {
                Application.Exit();
            }
        }

        public static void RefreshTaskbarNotificationArea()
        {
            // Follows the taskbar window chain Shell_TrayWnd, TrayNotifyWnd, SysPager to reach the
            // container that holds the tray toolbar.
            IntPtr systemTrayContainerHandle = Win32UI.FindWindowEx(
                Win32UI.FindWindowEx(Win32UI.FindWindow("Shell_TrayWnd", null), IntPtr.Zero, "TrayNotifyWnd", null),
                IntPtr.Zero, "SysPager", null);
            IntPtr systemTrayHandle = Win32UI.FindWindowEx(systemTrayContainerHandle, IntPtr.Zero, "ToolbarWindow32",
                                                     "Notification Area");
            // When no toolbar has the first caption, the alternative caption is tried in the same
            // container, and the overflow window's toolbar is swept as well.
            if (systemTrayHandle == IntPtr.Zero)
            {
                systemTrayHandle = Win32UI.FindWindowEx(systemTrayContainerHandle, IntPtr.Zero, "ToolbarWindow32",
                                                  "User Promoted Notification Area");
                IntPtr windowHandle = Win32UI.FindWindowEx(
                    Win32UI.FindWindow("NotifyIconOverflowWindow", null),
                    IntPtr.Zero, "ToolbarWindow32", "Overflow Notification Area");
                RefreshTaskbarNotificationArea(windowHandle);
            }
            RefreshTaskbarNotificationArea(systemTrayHandle);
        }
        /// <summary>
        /// Sweeps the given toolbar's client area on a 5-pixel grid, sending one message per point;
        /// an empty rectangle sends none.
        /// </summary>
        private static void RefreshTaskbarNotificationArea(IntPtr windowHandle)
        {
            Win32UI.RECT rect;
            Win32UI.GetClientRect(windowHandle, out rect);
            // Each point is packed with y in the high 16 bits and x in the low 16, so x=10, y=5
            // gives 5*65536+10 = 327690.
            for (int x = 0; x < rect.Right; x += 5)
                for (int y = 0; y < rect.Bottom; y += 5)
                    Win32UI.SendMessage(windowHandle, 0x0200, 0, (y << 16) + x);
        }

    }
}
