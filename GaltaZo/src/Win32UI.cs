/*
 * Declares user32 entry points for finding windows by class and title, reading a window's client
 * size and sending it a message; all are plain P/Invoke declarations with no logic of their own.
 */
using System;
using System.Runtime.InteropServices;

namespace GaltaZo
{
    /// <summary>
    /// The user32 calls Program uses to refresh the notification area.
    /// </summary>
    public static class Win32UI
    {
        /// <summary>
        /// Sequential layout with four 32-bit ints matches the Win32 RECT field order, so
        /// GetClientRect can fill it. For a client rect, Left and Top are 0, and Right and Bottom
        /// give width and height.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a lookup returned IntPtr.Zero.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    }
}
