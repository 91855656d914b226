/*
 * Reads the current thread's user name in a chosen format through GetUserNameEx, with one public
 * method per format.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Core
{
    /// <summary>
    /// The calling (or impersonated) user's names through secur32's GetUserNameEx.
    /// </summary>
    public static class Win32UserInfo
    {
        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetUserNameEx(Identity.ExtendedNameFormat nameFormat, StringBuilder userName, ref uint userNameSize);

        public static string GetUPN()
        {
            return GetName(Identity.ExtendedNameFormat.UserPrincipal);
        }

        public static string GetSAMCompatible()
        {
            return GetName(Identity.ExtendedNameFormat.SamCompatible);
        }

        private static string GetName(Identity.ExtendedNameFormat format)
        {
            // The buffer holds 1024 characters, and size passes that capacity in. Any failure,
            // including a name too long for the buffer, returns an empty string instead of
            // throwing, so callers must treat an empty result as unknown.
            uint size = 1024;
            var name = new StringBuilder((int)size);
            return GetUserNameEx(format, name, ref size) ? name.ToString() : string.Empty;
        }
    }
}
