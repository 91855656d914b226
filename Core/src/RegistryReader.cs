/*
 * Reads string values from the Windows registry and opens key handles through direct advapi32
 * calls. Every public entry point picks a hive and a registry view (the 64-bit view, the 32-bit
 * view, or 0 for the process's default view) and forwards to one of two private workers.
 * OpenRegKey returns a raw handle that the caller owns and must release with RegCloseKey.
 * GetRegString opens the key, asks for the value's size, reads it into a buffer of that size, and
 * keeps the result only if the value is REG_SZ. That worker always closes its handle before
 * returning. Both workers report failure by returning a sentinel (UIntPtr.Zero or null) rather
 * than by throwing.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Core
{
    class RegistryReader
    {
        /// <summary>
        /// The members are the predefined hive handle values. They are widened to UIntPtr and
        /// passed where the API expects an open key handle.
        /// </summary>
        public enum RegHive : uint
        {
            HKEY_LOCAL_MACHINE = 0x80000002,
            HKEY_CURRENT_USER = 0x80000001
        }
        /// <summary>
        /// Access-mask flags that the code combines with bitwise OR. The WOW64 members choose which
        /// registry view a 64-bit or 32-bit process opens.
        /// </summary>
        public enum RegSAM : int
        {
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            Read = (0x00020000 | QueryValue | EnumerateSubKeys | Notify),
            Write = (0x00020000 | SetValue | CreateSubKey),
            Execute = Read,
            AllAccess = 0x000f003f,
        }

        /// <summary>
        /// Returns 0 on success and writes the opened handle to phkResult. Any other return value
        /// is an error code, and the callers only test it against 0.
        /// </summary>
        [DllImport("Advapi32.dll")]
        private static extern int RegOpenKeyEx(UIntPtr hKey,
                string lpSubKey, uint ulOptions, int samDesired,
                out UIntPtr phkResult);

        [DllImport("Advapi32.dll")]
        public static extern uint RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// The value name is marshalled as an ANSI string. The data comes back as raw bytes, which
        /// the caller later decodes with Encoding.Default.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = false, CharSet = CharSet.Ansi)]
        public static extern int RegQueryValueEx(
            UIntPtr hKey,

            // name of the value to query
            string lpValueName,

            // reserved; must be 0
            int lpReserved,

            // data type of the value
            ref uint lpType,

            // buffer to receive the data
            Byte[] data,

            // size of the buffer
            ref uint lpcbData
        );

        /// <summary>
        /// "Safe" accessor for REG_SZ string registry values.
        /// Supports only the basic HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER hives.
        /// </summary>
        /// <param name="inHive"></param>
        /// <param name="subkey"></param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public static string GetRegString64(RegHive inHive, string subkey, string valueName)
        {
            return GetRegString(inHive, subkey, RegSAM.WOW64_64Key, valueName);
        }

        public static string GetRegString32(RegHive inHive, string subkey, string valueName)
        {
            return GetRegString(inHive, subkey, RegSAM.WOW64_32Key, valueName);
        }

        public static string GetRegString(RegHive inHive, string subkey, string valueName)
        {
            // Passing 0 as the view sets neither WOW64 flag, so the key is opened in the calling
            // process's default view.
            return GetRegString(inHive, subkey, 0, valueName);
        }

        public static UIntPtr OpenRegKey32(RegHive inHive, string subkey, bool forWriting)
        {
            return OpenRegKey(inHive, subkey, RegSAM.WOW64_32Key, forWriting);
        }

        public static UIntPtr OpenRegKey64(RegHive inHive, string subkey, bool forWriting)
        {
            return OpenRegKey(inHive, subkey, RegSAM.WOW64_64Key, forWriting);
        }

        public static UIntPtr OpenRegKey(RegHive inHive, string subkey, bool forWriting)
        {
            return OpenRegKey(inHive, subkey, 0, forWriting);
        }

        /// <summary>
        /// Builds the access mask from the view flag plus QueryValue, and adds the Write bits only
        /// when forWriting is true. On success it returns the handle, which the caller must close.
        /// Any nonzero result from RegOpenKeyEx returns UIntPtr.Zero, so callers must check for
        /// Zero before using the handle.
        /// </summary>
        private static UIntPtr OpenRegKey(RegHive inHive, string subkey, RegSAM in32or64Key, bool forWriting)
        {
            UIntPtr okKey = UIntPtr.Zero;
            UIntPtr ourHive = new UIntPtr((uint)inHive);

            Int32 samDesired = ((int)in32or64Key | (int)RegSAM.QueryValue);
            if (forWriting)
            {
                samDesired |= (int)RegSAM.Write;
            }

            Int32 ret = RegOpenKeyEx(ourHive, subkey, 0, samDesired, out okKey);
            if (0 == ret)
            {
                return okKey;
            }

            return UIntPtr.Zero;
        }

        // Reads a REG_SZ value; returns null when the key or value cannot be read or is not a string.
        private static string GetRegString(RegHive inHive, string subkey, RegSAM in32or64key, string valueName)
        {
            UIntPtr ourHive = new UIntPtr((uint)inHive);
            UIntPtr okKey = (UIntPtr)0;

            try
            {
                // Opens the key for reading in the requested view. If this fails, okKey stays 0
                // and the finally block skips RegCloseKey.
                Int32 ret = RegOpenKeyEx(ourHive, subkey, 0, ((int)RegSAM.EnumerateSubKeys | (int)RegSAM.QueryValue | (int)RegSAM.Read | (int)in32or64key), out okKey);
                if (0 != ret)
                {
                    return null;
                }

                // The first query passes a null buffer with length 0. Only the required byte count
                // (written into bufferLength) and the value type come back from it.
                UInt32 type = 0;
                UInt32 bufferLength = 0;

                // reading gets the key length necessary for the read buffer
                ret = RegQueryValueEx(okKey, valueName, 0, ref type, null, ref bufferLength);

                // 0xEA == more data is available.  So the query did work just right, just as it is supposed to.
                if ((0xEA != ret) && (0 != ret))
                {
                    return null;
                }

                // bufferLength now holds the size in bytes, including any terminating zero bytes.
                // The second query fills exactly this buffer.
                Byte[] buff = new Byte[bufferLength];

                // query again with a properly sized memory buffer
                ret = RegQueryValueEx(okKey, valueName, 0, ref type, buff, ref bufferLength);
                if (0 != ret)
                {
                    return null;
                }

                // 1 == REG_SZ, which is a null-terminated string of characters
                if (1 != type)
                {
                    return null;
                }

                // determine actual string length by counting the non-null bytes
                int actualBuffLen = 0;
                // Counts every nonzero byte in the buffer, wherever it appears, and decodes that
                // many bytes from the start. For example, the bytes 'a','b',0 count as 2 and
                // decode to "ab".
                foreach (Byte x in buff) { if (0 != x) { actualBuffLen++; } }

                return Encoding.Default.GetString(buff, 0, actualBuffLen);
            }
            finally
            {
                // _open keys must be closed_
                if ((UIntPtr)0 != okKey)
                {
                    // The finally block closes the handle on every path out of the try block,
                    // including the early null returns and exceptions.
                    RegCloseKey(okKey);
                }
            }
        }
    }
}
