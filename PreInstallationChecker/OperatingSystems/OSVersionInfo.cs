/*
 * Reads the Windows name, version, edition and service pack from HKLM's CurrentVersion key,
 * opening the key anew on every property read, and reports the bit widths of the processor, the
 * system and this process. OSList.CheckOS maps the major.minor from CurrentVersion onto three
 * levels of TLS 1.2 support.
 */
using System;
using Microsoft.Win32;

namespace OperatingSystems
{
    /// <summary>
    /// Operating System informations, read from the registry when asked
    /// (Environment.OSVersion says 6.2 on every Windows from 8 on to a program without a manifest)
    /// </summary>
    public static class OSVersionInfo
    {
        private static readonly string _keyName = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";

        public static string VersionString
        {
            // With nothing in the registry this gives " 0.0."; the test's Windows 7 values give
            // "Windows 7 Professional 6.1.7601".
            get { return string.Format("{0} {1}.{2}", ReadString("ProductName"), CurrentVersion, ReadString("CurrentBuild")); }
        }

        public static string Edition
        {
            get { return ReadString("EditionID"); }
        }

        public static string ServicePack
        {
            get { return ReadString("CSDVersion"); }
        }

        public static int ProcessorBits
        {
            get
            {
                // A 32-bit process on 64-bit Windows sees x86 in PROCESSOR_ARCHITECTURE, while
                // PROCESSOR_ARCHITEW6432 holds the real architecture (for example AMD64), so that
                // variable is tried first. If neither is set, the result is 32.
                string architecture = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ??
                                      System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? string.Empty;
                return architecture.Contains("64") ? 64 : 32;
            }
        }

        public static int OSBits
        {
            get { return System.Environment.Is64BitOperatingSystem ? 64 : 32; }
        }

        public static int ProgramBits
        {
            // Pointer size of the running process: 4 bytes gives 32 and 8 gives 64.
            get { return IntPtr.Size * 8; }
        }

        /// <summary>
        /// major.minor of Windows, 0.0 when the registry does not say it
        /// </summary>
        internal static Version CurrentVersion
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(_keyName, false))
                {
                    if (key == null)
                        return new Version(0, 0);

                    object major = key.GetValue("CurrentMajorVersionNumber");
                    object minor = key.GetValue("CurrentMinorVersionNumber");
                    // The DWORD pair wins because from Windows 10 on the CurrentVersion string
                    // stays at 6.3. The string 6.3 with DWORDs 10 and 0 gives 10.0; if only one
                    // DWORD exists, the string is used.
                    if (major is int && minor is int)
                        return new Version((int)major, (int)minor);

                    Version version;
                    // A missing or non-text CurrentVersion makes TryParse fail, which gives 0.0.
                    return Version.TryParse(key.GetValue("CurrentVersion") as string, out version) ? version : new Version(0, 0);
                }
            }
        }

        private static string ReadString(string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(_keyName, false))
            {
                return key?.GetValue(valueName) as string ?? string.Empty;
            }
        }
    }

    public static class OSList
    {
        public enum OSSupportedType
        {
            OSNotSupported,
            OSSupportedNeedToPatch,
            OSSupported
        }

        /// <summary>
        /// TLS 1.2: Windows 7, Server 2008 R2, 8 and Server 2012 (6.1, 6.2) need the patch, from 6.3 on it is there
        /// </summary>
        public static OSSupportedType CheckOS()
        {
            Version version = OSVersionInfo.CurrentVersion;
            // Also catches the 0.0 that an unreadable registry yields.
            if (version < new Version(6, 1))
                return OSSupportedType.OSNotSupported;
            if (version < new Version(6, 3))
                return OSSupportedType.OSSupportedNeedToPatch;
            return OSSupportedType.OSSupported;
        }
    }
}
