/*
 * Drives the checker's private static steps through reflection, against a registry kept in a
 * temporary folder. Install writes an Uninstall subkey holding a DisplayVersion. LoadPackagesFile
 * and LoadPackages read an XML list into the static m_Packages, CheckPackageInstalled judges each
 * entry, and ConstructWarningMessage reports the entries that were not accepted. The tests share
 * that static list, so a test that needs a known list sets m_Packages itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Microsoft.Win32;
using Xunit;

namespace VerifyPackagesdeployed.Tests
{
    /// <summary>
    /// Runs the program's own steps, reached by reflection, against Mono's registry file store.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Found by name in the assembly that defines Package; a misspelled name leaves this null,
        /// and every call then fails.
        /// </summary>
        private static readonly Type s_Program = typeof(Package).Assembly.GetType("VerifyPackagesdeployed.Program");
        /// <summary>
        /// A new GUID in the "N" form keeps each run's files apart.
        /// </summary>
        private static readonly string s_sTempDir = Path.Combine(Path.GetTempPath(), "VerifyPackagesDeployed.Tests." + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Point Mono's registry at a fresh folder before the first registry access.
        /// </summary>
        static ProgramTests()
        {
            Directory.CreateDirectory(s_sTempDir);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(s_sTempDir, "registry"));
        }

        private static object Call(string sMethod, params object[] args)
        {
            // Only private static methods match; an unknown name makes GetMethod return null, and
            // Invoke then throws.
            return s_Program.GetMethod(sMethod, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static FieldInfo Field(string sName)
        {
            return s_Program.GetField(sName, BindingFlags.NonPublic | BindingFlags.Static);
        }

        private static void Install(string sKey, string sVersion)
        {
            // CreateSubKey opens the key if it exists, so repeating a call just overwrites
            // DisplayVersion.
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + sKey))
            {
                regKey.SetValue("DisplayVersion", sVersion);
            }
        }

        [Fact]
        public void ListsEveryPackageThatIsNotAccepted()
        {
            Install("ExactKey", "1.2.3");
            Install("LaterAllowedKey", "2.1");
            Install("LaterRefusedKey", "3.1");
            Install("OlderKey", "4.1");
            Install("NotNumericKey", "6.0-beta");

            string sFile = Path.Combine(s_sTempDir, "packages.xml");
            File.WriteAllText(sFile,
                "<Installer Name=\"Suite\"><Packages>" +
                "<Package DisplayName=\"Exact Tool\" DisplayVersion=\"1.2.3\" UninstallKey=\"ExactKey\" />" +
                "<Package DisplayName=\"Later Allowed Tool\" DisplayVersion=\"2.0\" UninstallKey=\"LaterAllowedKey\" AllowLaterVersion=\"1\" />" +
                "<Package DisplayName=\"Later Refused Tool\" DisplayVersion=\"3.0\" UninstallKey=\"LaterRefusedKey\" />" +
                "<Package DisplayName=\"Older Tool\" DisplayVersion=\"4.2\" UninstallKey=\"OlderKey\" />" +
                "<Package DisplayName=\"Absent Tool\" DisplayVersion=\"5.0\" UninstallKey=\"AbsentKey\" />" +
                "<Package DisplayName=\"Unversioned Tool\" UninstallKey=\"UnversionedKey\" />" +
                "<Package DisplayName=\"Not Numeric Tool\" DisplayVersion=\"6.0\" UninstallKey=\"NotNumericKey\" AllowLaterVersion=\"1\" />" +
                "</Packages></Installer>");

            // The steps as Main joins them
            Assert.True((bool)Call("LoadPackagesFile", sFile));
            Call("LoadPackages");
            foreach (var item in (List<Package>)Field("m_Packages").GetValue(null))
            {
                // Found is stored on each entry for ConstructWarningMessage to read.
                item.Found = (bool)Call("CheckPackageInstalled", item);
            }
            string sMessage = (string)Call("ConstructWarningMessage");

            // Package names are the lines of the CRLF-separated message that start with four
            // spaces.
            var listed = sMessage.Split(new[] { "\r\n" }, StringSplitOptions.None).Where(l => l.StartsWith("    ")).Select(l => l.Trim());
            // 1.2.3 matches exactly, and 2.1 passes as later than 2.0 with AllowLaterVersion. The
            // others are listed: 3.1 is later without permission, 4.1 is older, AbsentKey is
            // missing, and 6.0-beta is refused despite permission. Unversioned Tool is not
            // expected in the list.
            Assert.Equal(new[] { "Later Refused Tool", "Older Tool", "Absent Tool", "Not Numeric Tool" }, listed);
            // The installer's Name attribute, Suite, is expected in the advice text.
            Assert.Contains("uninstall Suite and the tools", sMessage);
        }

        [Theory]
        [InlineData("1.2.1", "1.2", -1)]
        [InlineData("1.0", "", 2)]
        [InlineData("", "1.0", 3)]
        [InlineData("", "", 4)]
        public void CompareVersionNumbersCountsMissingPartsAsZeroAndFlagsMissingVersions(string sReference, string sVersion, int iExpected)
        {
            // 1.2.1 against 1.2 gives -1, so 1.2 counts as 1.2.0 and older. An empty version gives
            // 2, an empty reference 3, and both empty 4.
            Assert.Equal(iExpected, (int)Call("CompareVersionNumbers", sReference, sVersion));
        }

        [Fact]
        public void ConstructWarningMessageIsEmptyWhenEveryPackageWasFound()
        {
            Package package = new Package("Key", "Tool", "1.0", false);
            package.Found = true;
            // Replaces whatever list an earlier test left in the shared field.
            Field("m_Packages").SetValue(null, new List<Package>() { package });

            Assert.Equal(string.Empty, (string)Call("ConstructWarningMessage"));
        }

        [Fact]
        public void LoadPackagesFileFailsForAMissingOrNonXmlFile()
        {
            string sNotXml = Path.Combine(s_sTempDir, "notxml.txt");
            File.WriteAllText(sNotXml, "not xml");

            Assert.False((bool)Call("LoadPackagesFile", Path.Combine(s_sTempDir, "missing.xml")));
            Assert.False((bool)Call("LoadPackagesFile", sNotXml));
        }
    }
}
