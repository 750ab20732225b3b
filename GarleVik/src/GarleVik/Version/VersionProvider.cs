/*
 * Turns an assembly version string into two-digit major, minor and attempt parts and caches the
 * joined forms. Construct must run before the getters, which otherwise return null.
 */
using System;

namespace GarleVik.Version
{
    public static class VersionProvider
    {
        private static string _version;
        private static string _major;
        private static string _minor;
        private static string _attempt;
        private static string _versionWithDots;

        public static void Construct(string assemblyVersion)
        {
            var parts = assemblyVersion.Split('.');
            _major = parts[0];
            _minor = parts.Length > 1 ? parts[1] : null;
            _attempt = parts.Length > 2 ? parts[2] : null;

            if (_minor == null)
                _minor = "00";

            if (_attempt == null)
                _attempt = "00";

            if (_major.Length == 1)
                _major = "0" + _major;

            if (_minor.Length == 1)
                _minor = "0" + _minor;
            
            if (_attempt.Length == 1)
                _attempt = "0" + _attempt;


            _version = _major + _minor + _attempt;
            _versionWithDots = _major + "." + _minor + "." + _attempt;
        }

        public static string Version
        {
            get => _version;
        }

        public static string VersionToPrint
        {
            // Returns the padded major part only, for example "01".
            get => _major;
        }
        
        public static string VersionWithDots
        {
            get => _versionWithDots;
        }
    }
}
