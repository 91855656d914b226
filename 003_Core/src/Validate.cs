using System;
using System.Security.Cryptography;
using System.Text;

namespace Core
{
    public static class Validate
    {
        [Flags]
        public enum validFor
        {
            none = 0,
            stop = 1,
            uninstall = 2
        }

        /// <summary>
        /// A stop or uninstall key is the first 16 hex digits of SHA-256 over the required value
        /// (the policy's key seed, as stored in the registry), the org id and the device id, joined
        /// by '|'. A matching key is valid for both stop and uninstall; the caller's mask decides
        /// which it accepts. An absent or empty required value, key, org or device validates nothing.
        /// </summary>
        public static validFor verifyUninstallCodeValid(string key, string deviceId, string orgId, string requiredHash, out Exception error)
        {
            error = null;
            if (string.IsNullOrEmpty(requiredHash) || string.IsNullOrEmpty(key)
                || string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(orgId))
            {
                return validFor.none;
            }

            try
            {
                string expected;
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(requiredHash + "|" + orgId + "|" + deviceId));
                    expected = BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
                }

                return string.Equals(key.Trim(), expected, StringComparison.OrdinalIgnoreCase)
                    ? validFor.stop | validFor.uninstall
                    : validFor.none;
            }
            catch (Exception e)
            {
                error = e;
                return validFor.none;
            }
        }
    }
}
