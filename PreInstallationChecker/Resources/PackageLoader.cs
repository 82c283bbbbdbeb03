/*
 * Finds the agent's installation folder from the local machine registry. It opens the products
 * key, trying the first path and then the Wow6432Node path. It then finds the agent's subkey by a
 * case-insensitive name match and scans the string values under its Configuration subkey for a
 * path to an existing file. The result is that file's directory, or an empty string if no step
 * succeeds.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace PreInstallationChecker
{
    public static class PackageLoader
    {
        private static readonly string _keyName32bit =
            "SOFTWARE\\Velderen\\Products";

        private static readonly string _keyName64bit =
            "SOFTWARE\\Wow6432Node\\Velderen\\Products";

        private static readonly string _agentProductName = "Dicom Agent";

        /// <summary>
        /// Loads installation folder path from Windows registry
        /// </summary>
        /// <returns>Installation folder</returns>
        internal static string LoadAgentFolderInstallation()
        {
            string ret = string.Empty;

            Debug.WriteLine("Loading packages...");
            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_keyName32bit, false) ??
                                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_keyName64bit, false);

            if (key == null)
            {
                Debug.WriteLine($"Registry keys {_keyName32bit} or {_keyName64bit} not found!");
                return ret;
            }

            foreach (string name in key.GetSubKeyNames())
            {
                if (!string.Equals(name, _agentProductName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The loop stops at the break only once a matching product has a Configuration
                // subkey. Without that subkey the search moves on to the next name.
                var subKey = key.OpenSubKey($"{name}\\Configuration", false);
                if (subKey == null)
                {
                    continue;
                }

                foreach (string valueName in subKey.GetValueNames())
                {
                    var valueKind = subKey.GetValueKind(valueName);
                    if (valueKind != Microsoft.Win32.RegistryValueKind.ExpandString &&
                        valueKind != Microsoft.Win32.RegistryValueKind.String)
                    {
                        continue;
                    }

                    var v = subKey.GetValue(valueName) as string;
                    if (string.IsNullOrEmpty(v))
                    {
                        continue;
                    }

                    // A value naming X\Y\agent.exe yields X\Y. Each existing file overwrites ret,
                    // so the last qualifying value wins.
                    var fileInfo = new System.IO.FileInfo(v);
                    if (fileInfo.Exists)
                        ret = fileInfo.DirectoryName;

                }
                break;
            }

            return ret;
        }
    }
}
