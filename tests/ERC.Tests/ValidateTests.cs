/*
 * Checks that uninstall codes are accepted only for the exact seed, organisation and device they
 * were built from. KeyFor derives the expected code, and the test passes it to
 * Validate.verifyUninstallCodeValid, changing one input at a time.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Core;
using Xunit;

namespace ERC.Tests
{
    public class ValidateTests
    {
        internal static string KeyFor(string seed, string orgId, string deviceId)
        {
            using (var sha = SHA256.Create())
            {
                // The "|" separators stop adjacent fields from running together, so "ab" plus "c"
                // hashes differently from "a" plus "bc".
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed + "|" + orgId + "|" + deviceId));
                // Keeps the first 8 of 32 hash bytes, giving 16 lowercase hex digits once the
                // dashes are removed.
                return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        [Fact]
        public void StopKeyIsValidOnlyForItsSeedDeviceAndOrg()
        {
            Exception error;
            string key = KeyFor("seed-1", "1234", "00aa11bb22cc33dd");
            // A match must grant both flags together.
            Assert.Equal(Validate.validFor.stop | Validate.validFor.uninstall,
                Validate.verifyUninstallCodeValid(key, "00aa11bb22cc33dd", "1234", "seed-1", out error));
            Assert.Null(error);
            Assert.Equal(Validate.validFor.none, Validate.verifyUninstallCodeValid(key, "00aa11bb22cc33de", "1234", "seed-1", out error));
            Assert.Equal(Validate.validFor.none, Validate.verifyUninstallCodeValid(key, "00aa11bb22cc33dd", "1235", "seed-1", out error));
            Assert.Equal(Validate.validFor.none, Validate.verifyUninstallCodeValid(key, "00aa11bb22cc33dd", "1234", "seed-2", out error));
            Assert.Equal(Validate.validFor.none, Validate.verifyUninstallCodeValid("wrong", "00aa11bb22cc33dd", "1234", "seed-1", out error));
            // A correctly derived key is still refused when the seed is empty.
            Assert.Equal(Validate.validFor.none, Validate.verifyUninstallCodeValid(KeyFor("", "1234", "00aa11bb22cc33dd"), "00aa11bb22cc33dd", "1234", "", out error));
            Assert.Equal(Validate.validFor.none, Validate.verifyUninstallCodeValid(key, "00aa11bb22cc33dd", "1234", null, out error));
            Assert.Equal(Validate.validFor.none, Validate.verifyUninstallCodeValid("", "00aa11bb22cc33dd", "1234", "seed-1", out error));
        }
    }
}
