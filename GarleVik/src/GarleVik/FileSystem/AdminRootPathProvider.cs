/*
 * Reads an installation root once, in the static constructor, from the "Path" value of a fixed
 * HKLM subkey, and exposes it as RootPath.
 */
using Microsoft.Win32;

namespace GarleVik.FileSystem
{
    public static class AdminRootPathProvider
    {
        public static string RootPath { get; }

        static AdminRootPathProvider()
        {
            try
            {
                var path = string.Empty;
                const string KeyHklMPath = @"Software\Pelvator.AI\ZenveRa";
                using (var subKey = Registry.LocalMachine.OpenSubKey(KeyHklMPath))
                {
                    var dataPath = subKey?.GetValue("Path");
                    if (dataPath != null)
                    {
                        // A missing key or value leaves the empty string, while a value that is
                        // not a string becomes null through the as cast.
                        path = dataPath as string;
                    }
                }

                RootPath = path;
            }
            catch (System.Exception)
            {
                RootPath = string.Empty;
            }
        }
    }
}
