/*
 * Converts a Unicode host name to its ASCII Punycode form with one shared IdnMapping instance, and
 * returns an empty string instead of throwing when the conversion fails.
 */
using System;
using System.Globalization;

namespace Core
{
    static class Punycode
    {
        // For more information on Punycode, see RFC 3490 and 3492: 
        // http://www.ietf.org/rfc/rfc3490.txt and http://www.ietf.org/rfc/rfc3492.txt
        private static readonly System.Globalization.IdnMapping s_idn = new System.Globalization.IdnMapping();

        public static string Encode(string toencode)
        {
            // This is fairly simple: harness the CLR's provided IdnMapping class to compute punycode equivalents of Unicode-containing hostnames.
            try
            {
                return Punycode.s_idn.GetAscii(toencode);
            }
            catch (ArgumentException)
            {
                // Return an empty string as the result of a failed punycode conversion
            }
            // Reached only after GetAscii threw an ArgumentException. A null argument raises
            // ArgumentNullException, which derives from it, so null input also gives an empty
            // string.
            return String.Empty;
        }
    }
}
