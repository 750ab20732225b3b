using System;

namespace GarleVik.Version
{

    /// <summary>
    /// We expect the major and minor versions to be bound between 0 - 99 and the attempt between 0.0 - 9.9.
    /// 
    /// We are doing this so that we can freely compare versions using simple string comparison.
    /// 
    /// In order to avoid double types and rounding issues we will embed the version as a string: aabbcc.
    /// 
    /// 00 = Major verison
    /// 00 = Minor version
    /// 0.0 = attempt version (base level of the major-minor combination determined by number of false positives to base on threasholds)
    /// 
    /// Major = major names presented to the user (major version means function and/or architectural change)
    /// Minor = a meaningfull alteration of the base which probably needs to be rebased later on if we do not do automatic reapir of threasholds
    /// Attempt = a simple attempt to repair a minor version from the admin site
    /// </summary>
    public static class VersionProvider
    {
        private static string _version;
        private static string _major;
        private static string _minor;
        private static string _attempt;
        private static string _versionWithDots;

        public static void Construct(string assemblyVersion)
        {
            try
            {
                // Needs at least three dot-separated parts; fewer throws and falls to the catch.
                // Split never returns null parts, so the null checks below never fire.
                _major = assemblyVersion.Split('.')[0];
                _minor = assemblyVersion.Split('.')[1];
                _attempt = assemblyVersion.Split('.')[2];
                if (_minor == null)
                    _minor = "00";
                if (_attempt == null)
                    _attempt = "00";
                // Single digits are zero-padded so the string compares correctly, e.g. "1.2.3"
                // gives "010203" and "01.02.03".
                if (_major.Length == 1)
                    _major = "0" + _major;
                if (_minor.Length == 1)
                    _minor = "0" + _minor;
                if (_attempt.Length == 1)
                    _attempt = "0" + _attempt;

                _version = _major + _minor + _attempt;
                _versionWithDots = _major + "." + _minor + "." + _attempt;
            }
            catch
            {
                // The catch leaves _major unchanged, so VersionToPrint may be null or stale after
                // a failure.
                _version = "000";
                _versionWithDots = "0.0.0";
            }
        }

        public static string Version => _version;

        /// <summary>
        /// Only the padded major part, e.g. "01".
        /// </summary>
        public static string VersionToPrint => _major;

        public static string VersionWithDots => _versionWithDots;
    }
}
