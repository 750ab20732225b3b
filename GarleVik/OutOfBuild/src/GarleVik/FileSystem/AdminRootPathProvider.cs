/*
 * Reads a Path value once, in the static constructor, from a fixed key under the local-machine
 * registry hive and exposes it as RootPath. A missing key, a missing value or any exception leaves
 * RootPath as an empty string.
 */
global using Microsoft.Win32;

namespace GarleVik.FileSystem
{
    public static class AdminRootPathProvider
    {
        public static string RootPath { get; }

        static AdminRootPathProvider()
        {
            try
            {
                string rootPath = "";
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"Software\Pelvator.AI\ZenveRa"))
                {
                    if (key != null)
                    {
                        object? k = key.GetValue("Path");
                        if (k != null)
                        {
                            // A value that is not a string becomes null through the as cast.
                            rootPath = k as string;
                        }
                    }
                }

                RootPath = rootPath;
            }
            catch (Exception)
            {
                RootPath = string.Empty;
            }
        }
    }
}
