namespace VerifyPackagesdeployed
{
    /// <summary>
    /// Record class for holding information about a Package.
    /// </summary>
    public class Package
    {
        /// <summary>
        /// Uninstall key identifying the package.
        /// </summary>
        public string UninstallKey { get; set; }

        /// <summary>
        /// Display name of the package.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Display version of the package.
        /// </summary>
        public string DisplayVersion { get; set; }

        /// <summary>
        /// Flag indicating whether a version later than the reference version is accepted.
        /// </summary>
        public bool AllowLaterVersion { get; set; }

        /// <summary>
        /// Flag indicating whether the package was found to be installed.
        /// </summary>
        public bool Found { get; set; }

        /// <summary>
        /// Create a package record.
        /// </summary>
        /// <param name="sKey">The uninstall key identifying an installed program</param>
        /// <param name="sName">The display name of the package</param>
        /// <param name="sVersion">The reference version of the package</param>
        /// <param name="bAllowLaterVer">True if a later version is accepted</param>
        public Package(string sKey, string sName, string sVersion, bool bAllowLaterVer)
        {
            UninstallKey = sKey;
            DisplayName = sName;
            // Holds the reference version read from the packages file, not the installed version;
            // the installed one is read from the registry when checking.
            DisplayVersion = sVersion;
            AllowLaterVersion = bAllowLaterVer;
            // Every package starts as not found; Main sets this from the registry check, and the
            // warning message lists only packages still false.
            Found = false;
        }
    }
}
