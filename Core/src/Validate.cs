using System;
using System.Linq;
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
        /// Org and user ids are digits (the registration request writes them as JSON numbers),
        /// and a fingerprint is present.
        /// </summary>
        public static bool OrgInfo(ILogging logger, OrgInfoData orgInfo)
        {
            return Check(logger, orgInfo != null, "org info missing")
                && Check(logger, IsDigits(orgInfo.OrganizationId), "organizationId is not a number")
                && Check(logger, IsDigits(orgInfo.UserId), "userId is not a number")
                && Check(logger, !string.IsNullOrEmpty(orgInfo.Fingerprint), "fingerprint missing");
        }

        /// <summary>
        /// A device id is 16 hex digits, not all zero, and an origin id is present.
        /// </summary>
        public static bool Config(ILogging logger, ConfigData config)
        {
            return Check(logger, config != null, "config missing")
                && Check(logger, config.DeviceId != null && config.DeviceId.Length == 16
                    && config.DeviceId.All(Uri.IsHexDigit) && config.DeviceId.Any(c => c != '0'), "deviceId is not 16 hex digits")
                && Check(logger, !string.IsNullOrEmpty(config.OriginId), "originId missing");
        }

        public static bool DeviceLookupResponse(ILogging logger, RoamingDeviceLookupResponseData response)
        {
            return Check(logger, response != null, "lookup response missing")
                && Check(logger, !string.IsNullOrEmpty(response.DeviceId) && !string.IsNullOrEmpty(response.OriginId), "lookup response lacks deviceId or originId");
        }

        public static bool RegistrationResponse(ILogging logger, RoamingDeviceCreateResponseData response)
        {
            return Check(logger, response != null, "registration response missing")
                && Check(logger, !string.IsNullOrEmpty(response.DeviceId) && !string.IsNullOrEmpty(response.OriginId), "registration response lacks deviceId or originId");
        }

        public static bool RoamingProfile(ILogging logger, RoamingDeviceProfileResponseData profile)
        {
            return Check(logger, profile != null, "roaming profile missing")
                && Check(logger, !string.IsNullOrEmpty(profile.Secret) && !string.IsNullOrEmpty(profile.VpnHostname), "roaming profile lacks secret or vpnHostname");
        }

        private static bool IsDigits(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(c => c >= '0' && c <= '9');
        }

        private static bool Check(ILogging logger, bool condition, string failure)
        {
            if (!condition && logger != null)
            {
                logger.LogWarn("validation failed: {0}", failure);
            }
            return condition;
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
