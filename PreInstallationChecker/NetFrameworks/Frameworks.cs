/*
 * Finds the .NET Framework versions recorded under the NDP key of HKEY_LOCAL_MACHINE and reports
 * the highest. GetVersionFromRegistry walks the version keys whose names start with "v". For each
 * key holding a Version value, either directly or one level down, AddFramework appends a Framework
 * entry to the caller's list and returns a short version string. Max keeps the highest of these
 * strings by System.Version order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace NetFrameworks
{
    public class Framework
    {
        public string VersionKeyName { get; set; }
        public string SubVersionKeyName { get; set; }
        public string Name { get; set; }
        public string ServicePack { get; set; }
    }

    public static class Frameworks
    {
        private static readonly string _ndpKeyName = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP";

        // Minimum Release value of each .NET Framework from 4.5 on, as Microsoft publishes it
        private static readonly (int minimumRelease, string version)[] _releases =
        {
            (533320, "4.8.1"), (528040, "4.8"), (461808, "4.7.2"), (461308, "4.7.1"), (460798, "4.7"),
            (394802, "4.6.2"), (394254, "4.6.1"), (393295, "4.6"), (379893, "4.5.2"), (378675, "4.5.1"), (378389, "4.5")
        };

        /// <summary>
        /// Lists the installed frameworks
        /// </summary>
        /// <returns>The highest version installed, "" when none</returns>
        public static string GetVersionFromRegistry(out List<Framework> listFrameworks)
        {
            // Set before any early return, so the caller gets a list even when the NDP key is
            // missing; in that case the list is empty.
            listFrameworks = new List<Framework>();
            string maxVersion = string.Empty;

            using (var ndpKey = Registry.LocalMachine.OpenSubKey(_ndpKeyName, false))
            {
                if (ndpKey == null)
                    return maxVersion;

                foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                {
                    // Skips keys whose names do not start with a lower-case v, such as CDF, so a
                    // Version under CDF\v4.0 never enters the list or the maximum.
                    if (!versionKeyName.StartsWith("v"))
                        continue;

                    using (var versionKey = ndpKey.OpenSubKey(versionKeyName, false))
                    {
                        if (versionKey.GetValue("Version") != null)
                        {
                            maxVersion = Max(maxVersion, AddFramework(listFrameworks, versionKey, versionKeyName, string.Empty));
                            continue;
                        }

                        // A key without a Version of its own, such as v4 in the tests, is searched
                        // one level down, for example v4\Full; deeper keys are not read.
                        foreach (string subVersionKeyName in versionKey.GetSubKeyNames())
                        {
                            using (var subVersionKey = versionKey.OpenSubKey(subVersionKeyName, false))
                            {
                                if (subVersionKey.GetValue("Version") != null)
                                    maxVersion = Max(maxVersion, AddFramework(listFrameworks, subVersionKey, versionKeyName, subVersionKeyName));
                            }
                        }
                    }
                }
            }
            return maxVersion;
        }

        /// <returns>The version of the framework as major.minor[.build]</returns>
        private static string AddFramework(List<Framework> listFrameworks, RegistryKey key, string versionKeyName, string subVersionKeyName)
        {
            Framework framework = new Framework
            {
                VersionKeyName = versionKeyName,
                SubVersionKeyName = subVersionKeyName,
                Name = key.GetValue("Version").ToString(),
                ServicePack = key.GetValue("SP", string.Empty).ToString()
            };
            listFrameworks.Add(framework);

            // Release counts only when stored as a DWORD, which GetValue returns as int. _releases
            // runs from the highest minimum to the lowest, so the first match is the newest
            // version the number reaches: 528040 gives "4.8" and 394254 gives "4.6.1".
            object release = key.GetValue("Release");
            if (release is int)
            {
                foreach (var (minimumRelease, version) in _releases)
                {
                    if ((int)release >= minimumRelease)
                        return version;
                }
            }
            // With no int Release, or one below every minimum, only major.minor of Version is
            // kept, so "3.5.30729.4926" gives "3.5".
            return new Version(framework.Name).ToString(2);
        }

        private static string Max(string maxVersion, string version)
        {
            // The first result always replaces the empty start value; later ones replace it only
            // when higher as System.Version. So "4.8" beats "3.5", and "4.8.1" beats "4.8", whose
            // missing build counts as lower.
            return maxVersion == string.Empty || new Version(version) > new Version(maxVersion) ? version : maxVersion;
        }
    }
}
