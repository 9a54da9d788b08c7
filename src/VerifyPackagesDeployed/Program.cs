using System;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

using Microsoft.Win32;

namespace VerifyPackagesdeployed
{
    /// <summary>
    /// Verifies that the packages deployed by a parent installer are installed.
    /// </summary>
    class Program
    {
        private static string m_sParentInstaller = string.Empty;
        private static XmlDocument m_PackagesXmlDoc = null;
        private static List<Package> m_Packages = null;

        /// <summary>
        /// Mainline
        /// </summary>
        /// <param name="args">Optional path of the packages xml file</param>
        static void Main(string[] args)
        {
            bool bWarn = false;
            // A relative path, so it resolves against the current working directory, which may
            // differ from the executable's folder. It is replaced only when exactly one argument
            // is given; with two or more the default is still used.
            string sPkgXmlFile = System.IO.Path.Combine(".", "VerifyPackagesDeployed.xml");

            // Check for an optional file paty
            if ((null != args) && (1 == args.Length))
                sPkgXmlFile = args[0];
            
            // A missing or unparsable file ends the run silently: nothing is checked and no
            // message is shown.
            if (LoadPackagesFile(sPkgXmlFile))
            {
                // Packages lacking a display name, version or uninstall key are dropped while
                // loading, so they are neither checked nor reported.
                LoadPackages();

                if ((null != m_Packages) && (m_Packages.Count > 0))
                {
                    foreach (var item in m_Packages)
                    {
                        // Check to see if the package is installed
                        item.Found = CheckPackageInstalled(item);
                        if (!item.Found)
                        {
                            // At least one wasn't installed, raise a warning.
                            bWarn = true;
                        }
                    }
                }

                // Shown only when at least one package was not found; an empty or missing package
                // list never shows a message.
                if (bWarn)
                {
                    // The name comes from the root element's Name attribute; when that is absent
                    // the caption is just " Prerequisite Check".
                    string sCaption = m_sParentInstaller + " Prerequisite Check";
                    MessageBox.Show(ConstructWarningMessage(), sCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Clean up after our selves
                if (null != m_Packages)
                    m_Packages.Clear();
                m_Packages = null;
                m_PackagesXmlDoc = null;
            }
        }

        private static bool LoadPackagesFile(string sPackagesXmlFile)
        {
            bool bRet = false;

            try
            {
                if (System.IO.File.Exists(sPackagesXmlFile))
                {
                    m_PackagesXmlDoc = new XmlDocument();
                    m_PackagesXmlDoc.Load(sPackagesXmlFile);
                    bRet = true;
                }
            }
            catch (Exception)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Load the an array of packages from the already loaded xml document.
        /// </summary>
        private static bool LoadPackages()
        {
            bool bRet = false;

            try
            {
                if (null != m_PackagesXmlDoc)
                {
                    m_sParentInstaller = m_PackagesXmlDoc.DocumentElement.GetAttribute("Name");

                    // Takes the first Packages element anywhere below the root, in document order;
                    // with none, the indexer yields null, nothing is loaded and m_Packages stays
                    // null.
                    XmlElement xmlPackages = (m_PackagesXmlDoc.DocumentElement.GetElementsByTagName("Packages")[0] as XmlElement);
                    if (null != xmlPackages)
                    {
                        XmlNodeList xmlNodes = xmlPackages.ChildNodes;
                        if (null != xmlNodes)
                        {
                            m_Packages = new List<Package>();

                            int iNodes = xmlNodes.Count;
                            for (int iPos = 0; iPos < iNodes; iPos++)
                            {
                                // Comments, text and whitespace children are not elements and are
                                // skipped.
                                XmlElement xmlPackage = xmlNodes[iPos] as XmlElement;
                                if (null != xmlPackage)
                                {
                                    // Load the registry key name,display name and version number from the xml.
                                    string sDisplayName = LoadAttribute(xmlPackage, "DisplayName", string.Empty);
                                    string sDisplayVersion = LoadAttribute(xmlPackage, "DisplayVersion", string.Empty);
                                    string sKey = LoadAttribute(xmlPackage, "UninstallKey", string.Empty);
                                    // Only the exact string "1" enables later versions; values
                                    // such as "true" or "yes" leave it off.
                                    string sLaterVer = LoadAttribute(xmlPackage, "AllowLaterVersion", "0");

                                    // Check to make sure we have at least the key name, version and display name
                                    if (!string.IsNullOrEmpty(sDisplayName) && !string.IsNullOrEmpty(sDisplayVersion) && !string.IsNullOrEmpty(sKey))
                                    {
                                        bool bLaterVersion = (("1" == sLaterVer) ? true : false);
                                        m_Packages.Add(new Package(sKey, sDisplayName, sDisplayVersion, bLaterVersion));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Get an attribute from an XML element.
        /// </summary>
        /// <param name="e">The XML element</param>
        /// <param name="sName">The attribute name</param>
        /// <param name="sDefault">The default value</param>
        /// <returns>Returns the value if found otherwise default</returns>
        private static string LoadAttribute(XmlElement e, string sName, string sDefault)
        {
            string sRet = sDefault;
            if ((null != e) && (null != e.Attributes[sName]))
            {
                sRet = e.Attributes[sName].Value;
            }
            return sRet;
        }

        /// <summary>
        /// Return the version of the installed package being checked.
        /// </summary>
        /// <param name="package">The package object</param>
        /// <returns>The display version or empty string if not found</returns>
        private static string GetPackageRegistryVersion(Package package)
        {
            string sRet = string.Empty;
            try
            {
                if (null != package)
                {
                    // Check both 64 and 32bit registry views for the package
                    string sRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" + @"\" + package.UninstallKey;
                    string sValueName = @"DisplayVersion";

                    // The 64-bit view is tried first; the 32-bit view is read only when the key is
                    // missing there or its DisplayVersion is empty or not a string.
                    List<RegistryView> lstViews = new List<RegistryView>() { RegistryView.Registry64, RegistryView.Registry32 };
                    foreach (var view in lstViews)
                    {
                        RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                        RegistryKey regKey = rk.OpenSubKey(sRegKey);
                        if (null != regKey)
                        {
                            // A non-string value such as a DWORD becomes null here, which the
                            // emptiness test treats like a missing value.
                            sRet = (regKey.GetValue(sValueName, string.Empty) as string);
                            if (!string.IsNullOrEmpty(sRet))
                            {
                                // We've found something, so don't check any more hives.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                sRet = string.Empty;
            }

            return sRet;
        }

        /// <summary>
        /// Compare a reference with a given version number, e.g. compare 2.10.0.0 with 2.10.1.0.
        /// Returns arbitrary value to indicate the result.
        /// </summary>
        /// <param name="sReference">The reference version e.g. 3.1.0.23</param>
        /// <param name="sVersion">The version to test e.g. 3.2.0.1</param>
        /// <returns>
        /// 0 indicates that the version matches the reference.
        /// 1 indicates the version is greater than the reference.
        /// -1 indicates the version is smaller than the reference.
        /// 2 indicates that only the second version is missing.
        /// 3 indicates that only the first version is missing.
        /// 4 indicates that both versions are missing.
        /// -2 indicates that a part of a version could not be read as a number.
        /// </returns>
        private static int CompareVersionNumbers(string sReference, string sVersion)
        {
            // Stays 0 when every compared part is equal.
            int iRet = 0;

            try
            {
                // Check that we actually have valid versions to compare
                if (!string.IsNullOrEmpty(sReference) && !string.IsNullOrEmpty(sVersion))
                {
                    char[] SplitChar = { '.' };
                    string[] sRefBits = sReference.Split(SplitChar);
                    string[] sVerBits = sVersion.Split(SplitChar);

                    bool bDiffers = false;
                    // Only as many parts as the reference has are compared, so extra installed
                    // parts are ignored. Reference 2.10 against installed 2.10.5 gives 0.
                    // Reference 2.10.1 against installed 2.10 gives -1, because the missing part
                    // counts as 0.
                    int iCount = sRefBits.Length;
                    for (int iPos = 0; (iPos < iCount) && !bDiffers; iPos++)
                    {
                        int iRef = 0;
                        int iVer = 0;
                        // A part that is empty, not a number or beyond Int32 range, as in "2..1"
                        // or "1a", throws here and the result becomes -2.
                        iRef = System.Convert.ToInt32(sRefBits[iPos]);
                        
                        // The version to test may have fewer parts than the reference version;
                        // missing parts count as 0.
                        if (sVerBits.Length >= (iPos + 1))
                        {
                            iVer = System.Convert.ToInt32(sVerBits[iPos]);
                        }

                        if (iVer > iRef)
                        {
                            // The test version is NEWER than the reference
                            iRet = 1;
                            bDiffers = true;
                        }
                        else if (iVer < iRef)
                        {
                            // The test version is OLDER than the reference
                            iRet = -1;
                            bDiffers = true;
                        }
                    }
                }
                else if (string.IsNullOrEmpty(sReference) && string.IsNullOrEmpty(sVersion))
                {
                    iRet = 4;
                }
                else if (string.IsNullOrEmpty(sReference))
                {
                    iRet = 3;
                }
                else if (string.IsNullOrEmpty(sVersion))
                {
                    iRet = 2;
                }
            }
            catch (Exception)
            {
                iRet = -2;
            }

            return iRet;
        }

        /// <summary>
        /// Check whether a suitable version of the package is installed.
        /// </summary>
        /// <param name="package">The package whose reference version is checked against any installed version</param>
        /// <returns>True if a suitable version is installed, false if not</returns>
        private static bool CheckPackageInstalled(Package package)
        {
            bool bRet = false;
            
            try
            {
                if (null != package)
                {
                    string sFoundVersion = GetPackageRegistryVersion(package);
                    if (!string.IsNullOrEmpty(sFoundVersion))
                    {
                        int iResult = CompareVersionNumbers(package.DisplayVersion, sFoundVersion);
                        // The reference was required to be non-empty when loaded and the found
                        // version is non-empty here, so only -2, -1, 0 and 1 can occur. An
                        // unreadable part (-2) and an older version (-1) both count as not
                        // installed.
                        if (iResult >= 0)
                        {
                            // With later versions allowed, both an exact match and a newer version
                            // are accepted.
                            if (package.AllowLaterVersion)
                            {
                                // Anything is accepted
                                bRet = true;
                            }
                            else if (0 == iResult)
                            {
                                // Only a specific version is accepted
                                bRet = true;
                            }

                        }
                    }
                }
            }
            catch (Exception)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Construct a warning message from the installed tools collection.
        /// </summary>
        /// <returns>A string that is the warning message</returns>
        private static string ConstructWarningMessage()
        {
            string sRet = string.Empty;
            try
            {
                bool bWarn = false;
                List<string> lines = new List<string>();
                lines.Add("The installer was unable to update the following tools:\r\n");
                lines.Add("\r\n");
                // m_Packages is non-null whenever this runs, because Main raises the warning only
                // after finding an unfound package in that list.
                foreach (var item in m_Packages)
                {
                    if (!item.Found)
                    {
                        lines.Add("    " + item.DisplayName + "\r\n");
                        lines.Add("\r\n");
                        bWarn = true;
                    }
                }
                lines.Add("Please navigate to Control Panel > Programs and Features\r\n");
                lines.Add("and uninstall " + m_sParentInstaller + " and the tools listed above then\r\n");
                lines.Add("re-run the " + m_sParentInstaller + " installer.\r\n");
                lines.Add("\r\n");
                lines.Add("If this message is raised during the second installation\r\n");
                lines.Add("please contact support@vendor.example.\r\n");

                // If we haven't found any issue then we don't need to construct any messages.
                if (bWarn)
                {
                    foreach (var item in lines)
                    {
                        sRet += item;
                    }
                }
            }
            catch (Exception)
            {
                // Replaces the whole message, so on failure the unfound package names are not
                // listed.
                sRet = "Unexpected exception when checking that child installations have\r\nsuccessfully installed.";
            }

            return sRet;
        }
    }
}
