/*
 * Derives base folders from the location of the executing assembly. GetRootPath returns the parent
 * of the assembly's folder and GetRootPathPeriodicals returns its grandparent, both recomputed on
 * every call. The Combine methods append a relative path to these roots.
 */
using System.Reflection;
using System.IO;

namespace GarleVik.FileSystem
{
    public static class Paths
    {
        public static string GetRootPath()
        {
            var executingFile = Assembly.GetExecutingAssembly().Location;
            // Location normally names the assembly file, so its folder is taken; a path that is
            // already a directory is used as it is.
            var isExecutingFileDir = (File.GetAttributes(executingFile) & FileAttributes.Directory) == FileAttributes.Directory;
            if (!isExecutingFileDir)
            {
                executingFile = Path.GetDirectoryName(executingFile);
            }

            var parentDir = Directory.GetParent(executingFile);
            // For C:\A\B\bin\x.dll this gives C:\A\B; a folder with no parent gives an empty
            // string.
            return parentDir?.FullName ?? string.Empty;
        }

        public static string GetRootPathPeriodicals()
        {
            var executingFile = Assembly.GetExecutingAssembly().Location;
            var isExecutingFileDir = (File.GetAttributes(executingFile) & FileAttributes.Directory) == FileAttributes.Directory;
            if (!isExecutingFileDir)
            {
                executingFile = Path.GetDirectoryName(executingFile);
            }

            var parentDir = Directory.GetParent(executingFile);
            // For the same example this gives C:\A.
            var grandParentDir = Directory.GetParent(parentDir?.FullName);
            return grandParentDir?.FullName ?? string.Empty;
        }

        public static string CombineWithRootPath(string path)
        {
            return Path.Combine(GetRootPath(), path);
        }

        public static string CombineWithRootPathPeriodicals(string path)
        {
            return Path.Combine(GetRootPathPeriodicals(), path);
        }
    }
}
