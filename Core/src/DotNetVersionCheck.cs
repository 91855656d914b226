/*
 * Determines the installed .NET Framework version from the running runtime's version string and,
 * where needed, from the machine's NDP setup keys in the registry. GetDotNetFrameworkVersion is
 * the entry point. It sends one exact 4.0 runtime string to a lookup of the Release number and
 * other 4.0.30319 runtimes to a scan of the v4 subkeys. Both helpers report through an out string
 * and return false when the registry yields no version, swallowing any exception. No state is kept
 * between calls, so every call rereads the registry.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Core
{
    public static class DotNetVersionCheck
    {
        /// <summary>
        /// Holds the raw Version and SP strings copied from one registry key; they are parsed only
        /// later, when the highest version is chosen.
        /// </summary>
        private struct DotNetVersionInfo
        {
            public string version;
            public string sp;
        }

        /// <summary>
        /// Maps the DWORD Release value under the v4 Full key to a version label. The thresholds
        /// are tested from highest to lowest and the first one reached wins. For example, a Release
        /// of 461814 fails 528040 but passes 461808 and yields "4.7.2". Returns false with an empty
        /// version when the key is absent, the value is not a DWORD, it is zero, or it is below the
        /// lowest threshold.
        /// </summary>
        private static Boolean GetInstalledDotNetFrameworkVersionFor45AndUp(out string version)
        {
            // Set before the try so the out parameter is assigned on every exit path, including
            // the one through the catch.
            version = string.Empty;           
            try
            {
                // .NET 4.5+
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    if (ndpKey != null)
                    {
                        // GetValueKind throws when the Release value is missing; that exception
                        // lands in the catch below and the method returns false.
                        RegistryValueKind regValueKind = ndpKey.GetValueKind("Release");
                        if (RegistryValueKind.DWord != regValueKind) return false;

                        // The default of 0 stands for a missing value and is rejected on the next
                        // line.
                        int releaseKey = (int)ndpKey.GetValue("Release", 0, RegistryValueOptions.None);
                        if (releaseKey == 0) return false;
                        if (releaseKey >= 528040)
                        {
                            // .NET 4.8
                            version = "4.8+";
                        }
                        else if (releaseKey >= 461808)
                        {
                            // .NET 4.7.2
                            version = "4.7.2";
                        }
                        else if (releaseKey >= 461308)
                        {
                            // .NET 4.7.1
                            version = "4.7.1";
                        }
                        else if (releaseKey >= 460798)
                        {
                            // .NET 4.7
                            version = "4.7";
                        }
                        else if (releaseKey >= 394802)
                        {
                            // .NET 4.6.2
                            version = "4.6.2";
                        }
                        else if (releaseKey >= 394254)
                        {
                            // .NET 4.6.1
                            version = "4.6.1";
                        }
                        else if (releaseKey >= 393295)
                        {
                            // .NET 4.6
                            version = "4.6";
                        }
                        else if (releaseKey >= 379893)
                        {
                            // .NET 4.5.2
                            version = "4.5.2";
                        }
                        else if (releaseKey >= 378675)
                        {
                            // .NET 4.5.1
                            version = "4.5.1";
                        }
                        else if (releaseKey >= 378389)
                        {
                            // .NET 4.5
                            version = "4.5";
                        }
                        else
                        {
                            // Release values below the lowest listed threshold get no label, and
                            // version stays empty.
                            return false;
                        }

                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Scans every NDP subkey whose name starts with "v4" and collects Version/SP pairs. It
        /// then keeps the highest major.minor and, within that, the highest service pack. A version
        /// key with a non-empty Install value and a Version is recorded as is, and its children are
        /// skipped. Otherwise each child key with Install equal to "1" and a Version is recorded.
        /// The result is "major.minor", or "major.minor spN" when N is not zero.
        /// </summary>
        private static Boolean GetInstalledDotNetFrameworkVersionBetween4And45(out string version)
        {
            try
            {
                List<DotNetVersionInfo> versionInfos = new List<DotNetVersionInfo>();
                version = string.Empty;

                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    if (ndpKey == null) return false;

                    foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                    {
                        // Only v4 entries are considered; keys for other framework versions are
                        // passed over.
                        if (!versionKeyName.StartsWith("v4")) continue;

                        using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
                        {
                            if (versionKey == null) continue;

                            string installString = versionKey.GetValue("Install", string.Empty).ToString();
                            if (!string.IsNullOrEmpty(installString))
                            {
                                string servicePack = versionKey.GetValue("SP", string.Empty).ToString();
                                string installedVersion = versionKey.GetValue("Version", string.Empty).ToString();
                                if (!string.IsNullOrEmpty(installedVersion))
                                {
                                    versionInfos.Add(new DotNetVersionInfo() { version = installedVersion, sp = servicePack });
                                    // The continue skips the child-key loop, so the same install
                                    // is not recorded from both the parent and its children.
                                    continue;
                                }
                            }

                            // Reached when the parent has no Install value or no Version; the
                            // child keys are searched for the data instead.
                            foreach (string clientSubKeyName in versionKey.GetSubKeyNames())
                            {
                                using (RegistryKey clientKey = versionKey.OpenSubKey(clientSubKeyName))
                                {
                                    if (clientKey == null) continue;
                                    installString = clientKey.GetValue("Install", string.Empty).ToString();
                                    // Unlike the parent check, a child needs Install exactly "1",
                                    // not merely non-empty.
                                    if ("1" == installString)
                                    {
                                        string servicePack = clientKey.GetValue("SP", string.Empty).ToString();
                                        string installedVersion = clientKey.GetValue("Version", string.Empty).ToString();
                                        if (!string.IsNullOrEmpty(installedVersion))
                                        {
                                            versionInfos.Add(new DotNetVersionInfo() { version = installedVersion, sp = servicePack });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The highest starts at 0.0 with SP 0, so any parsed entry with a positive major
                // replaces it.
                int highestVersionMajor = 0;
                int highestVersionMinor = 0;
                int highestVersionServicePackLevel = 0;
                // Needs at least three dot-separated parts: a Version such as "4.0" with no third
                // part does not match and is skipped. Only the first two numbers are compared.
                Regex versionRegex = new Regex(@"(\d+)\.(\d+)\..+");
                foreach (DotNetVersionInfo versionInfo in versionInfos)
                {
                    int servicePack; 
                    // A missing or non-numeric SP counts as level 0.
                    if (!int.TryParse(versionInfo.sp, out servicePack)) servicePack = 0;
                    Match match = versionRegex.Match(versionInfo.version);
                    if (match.Success)
                    {
                        int major = 0;
                        int minor = 0;
                        if 
                        (
                            int.TryParse(match.Groups[1].Value, out major) &&
                            int.TryParse(match.Groups[2].Value, out minor)
                        )
                        {
                            // The comparison runs over major, then minor, then SP. A higher major
                            // replaces all three; an equal major with a higher minor replaces
                            // minor and SP; equal major and minor can only raise SP. For example,
                            // Version "4.0.30319" with SP "0" followed by the same Version with SP
                            // "1" ends as 4.0 with SP 1.
                            if (highestVersionMajor < major)
                            {
                                highestVersionMajor = major;
                                highestVersionMinor = minor;
                                highestVersionServicePackLevel = servicePack;
                            }
                            else if ((highestVersionMajor == major) && (highestVersionMinor < minor))
                            {
                                highestVersionMinor = minor;
                                highestVersionServicePackLevel = servicePack;
                            }
                            else if ((highestVersionMajor == major) && (highestVersionMinor == minor) && (highestVersionServicePackLevel < servicePack))
                            {
                                highestVersionServicePackLevel = servicePack;
                            }
                        }
                    }
                }

                if (highestVersionServicePackLevel != 0)
                {
                    // Example: major 4, minor 0 and SP 1 format as "4.0 sp1".
                    version = string.Format("{0}.{1} sp{2}", highestVersionMajor, highestVersionMinor, highestVersionServicePackLevel);
                }
                else
                {
                    version = string.Format("{0}.{1}", highestVersionMajor, highestVersionMinor);
                }

                return true;
            }
            catch (Exception)
            {
            }

            // Assigned here because the assignment inside the try may not have run before an
            // exception.
            version = string.Empty;
            return false;
        }

        /// <summary>
        /// Always sets runtimeVersion from the running CLR's Environment.Version. frameworkVersion
        /// depends on which branch the runtime string falls into and stays null when no branch
        /// applies.
        /// </summary>
        public static Boolean GetDotNetFrameworkVersion(out string runtimeVersion, out string frameworkVersion)
        {
            frameworkVersion = null;
            runtimeVersion = Environment.Version.ToString();
            // A 2.x CLR is reported as framework 3.5 SP1 without reading the registry.
            if (runtimeVersion.StartsWith("2."))
            {
                // .NET 3.5 is using 2.x runtime (CLR 2.0)
                frameworkVersion = "3.5 sp1";
            }
            else if (runtimeVersion == "4.0.30319.42000")
            {
                // The exact string 4.0.30319.42000 goes to the Release-number lookup. It is tested
                // before the broader 4.0.30319 prefix below, which would otherwise send it to the
                // subkey scan.
                return GetInstalledDotNetFrameworkVersionFor45AndUp(out frameworkVersion);
            }
            else if (runtimeVersion.StartsWith("4.0.30319."))
            {
                // Every other 4.0.30319.x runtime goes to the subkey scan.
                return GetInstalledDotNetFrameworkVersionBetween4And45(out frameworkVersion);
            }

            // A runtime that matches no branch arrives here with frameworkVersion still null.
            return false;
        }
    }
}
