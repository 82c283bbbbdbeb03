/*
 * Each test writes registry values through WriteKey, calls the code under test, and rewrites the
 * keys to reach the next case. In finally it deletes its key tree even when an assertion fails.
 * Writing under HKEY_LOCAL_MACHINE needs write access there, and while a test runs, the machine's
 * own keys at those paths are replaced.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using NetFrameworks;
using OperatingSystems;
using Xunit;

namespace PreInstallationChecker.Tests
{
    /// <summary>
    /// The checks that read this PC's registry: the tests write the keys they need and delete them afterwards
    /// </summary>
    public class RegistryChecksTests
    {
        private static void WriteKey(string keyName, params (string name, object value)[] values)
        {
            // Deleting first (false means no error when the key is absent) drops values from an
            // earlier call. So the Windows 7 ProductName is gone once the 6.3 key is written, and
            // the 6.0 key no longer carries the major and minor DWORDs.
            Registry.LocalMachine.DeleteSubKeyTree(keyName, false);
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                // SetValue picks the registry kind from the object: an int becomes a DWORD, which
                // the code under test reads back as int, and a string becomes text.
                foreach (var (name, value) in values)
                    key.SetValue(name, value);
            }
        }

        [Fact]
        public void CheckFramework_GivesHighestVersionAndListsEachFramework()
        {
            const string ndp = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP";
            try
            {
                WriteKey(ndp + "\\v3.5", ("Version", "3.5.30729.4926"), ("SP", 1));
                WriteKey(ndp + "\\v4\\Full", ("Version", "4.8.04084"), ("Release", 528040));
                // Holds the highest Version of the three but lies outside any key starting with v,
                // so it must not raise the result above 4.8.
                WriteKey(ndp + "\\CDF\\v4.0", ("Version", "9.0.0"));

                // v3.5 has no Release and gives 3.5. v4 has no Version of its own, so Full is
                // read, and its Release 528040 gives 4.8.
                Assert.Equal("4.8", Frameworks.GetVersionFromRegistry(out List<Framework> frameworks));
                // key names keep their case on Windows, Mono's registry gives them in lower case
                Assert.Collection(frameworks,
                    fw => Assert.Equal(("v3.5", "", "3.5.30729.4926", "1"), (fw.VersionKeyName, fw.SubVersionKeyName, fw.Name, fw.ServicePack)),
                    fw => Assert.Equal(("v4", "full", "4.8.04084", ""), (fw.VersionKeyName, fw.SubVersionKeyName.ToLowerInvariant(), fw.Name, fw.ServicePack)));

                // Release 394254 lies between the 4.6.1 and 4.6.2 minimums, so the result becomes
                // 4.6.1.
                WriteKey(ndp + "\\v4\\Full", ("Version", "4.6.01590"), ("Release", 394254));
                string maxVersion = Frameworks.GetVersionFromRegistry(out frameworks);
                Assert.Equal("4.6.1", maxVersion);
                // Checks that the result also orders below "4.6.2" as text.
                Assert.True(string.Compare(maxVersion, "4.6.2") < 0);

                Registry.LocalMachine.DeleteSubKeyTree(ndp, false);
                Assert.Equal("", Frameworks.GetVersionFromRegistry(out frameworks));
                Assert.Empty(frameworks);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(ndp, false);
            }
        }

        [Fact]
        public void CheckOS_FollowsWhatTls12Needs()
        {
            const string currentVersion = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
            try
            {
                WriteKey(currentVersion, ("ProductName", "Windows 7 Professional"), ("CurrentVersion", "6.1"), ("CurrentBuild", "7601"),
                    ("EditionID", "Professional"), ("CSDVersion", "Service Pack 1"));
                Assert.Equal(OSList.OSSupportedType.OSSupportedNeedToPatch, OSList.CheckOS());
                Assert.Equal("Service Pack 1", OSVersionInfo.ServicePack);
                Assert.Equal("Windows 7 Professional 6.1.7601", OSVersionInfo.VersionString);

                // The string stays 6.3 as on Windows 10, and the DWORDs 10 and 0 must win over it.
                // CSDVersion is gone, so ServicePack is empty.
                WriteKey(currentVersion, ("CurrentVersion", "6.3"), ("CurrentMajorVersionNumber", 10), ("CurrentMinorVersionNumber", 0));
                Assert.Equal(OSList.OSSupportedType.OSSupported, OSList.CheckOS());
                Assert.Equal("", OSVersionInfo.ServicePack);

                // Neither DWORD is left, so the string 6.0 is parsed, and it lies below 6.1.
                WriteKey(currentVersion, ("CurrentVersion", "6.0"));
                Assert.Equal(OSList.OSSupportedType.OSNotSupported, OSList.CheckOS());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(currentVersion, false);
            }
        }

        [Fact]
        public void AgentLine_ReadsInstallationFolderFromRegistry()
        {
            const string velderen = "SOFTWARE\\Velderen";
            // A fresh, uniquely named temp folder holding an empty Agent.exe, so that
            // InstallationPath names a file that exists.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string agent = Path.Combine(folder, "Agent.exe");
            File.WriteAllText(agent, "");
            try
            {
                WriteKey(velderen + "\\Products\\Dicom Agent\\Configuration", ("InstallationPath", agent));
                // The expected result is the folder containing the file named in InstallationPath,
                // not the file path itself; without the key it is empty text.
                Assert.Equal(folder, PackageLoader.LoadAgentFolderInstallation());

                Registry.LocalMachine.DeleteSubKeyTree(velderen, false);
                Assert.Equal("", PackageLoader.LoadAgentFolderInstallation());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(velderen, false);
                Directory.Delete(folder, true);
            }
        }
    }
}
