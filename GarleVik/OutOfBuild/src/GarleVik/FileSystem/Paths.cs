/*
 * Builds paths relative to the folder of the executing assembly. GetRootPath returns that folder's
 * parent, GetRootPathPeriodicals goes one level higher, and the Combine methods join a relative
 * path onto those roots. Every call recomputes the path from the assembly location.
 */
namespace GarleVik.FileSystem
{
    using System.Reflection;

    public static class Paths
    {
        public static string GetRootPath()
        {
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            // Assembly.Location is normally a file, so its containing folder is taken first and
            // parents are counted from there.
            if ((File.GetAttributes(assemblyLocation) & FileAttributes.Directory) != FileAttributes.Directory)
            {
                assemblyLocation = Path.GetDirectoryName(assemblyLocation);
            }

            var parentFolder = Directory.GetParent(assemblyLocation);
            return parentFolder?.FullName ?? string.Empty;
        }

        public static string GetRootPathPeriodicals()
        {
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            if ((File.GetAttributes(assemblyLocation) & FileAttributes.Directory) != FileAttributes.Directory)
            {
                assemblyLocation = Path.GetDirectoryName(assemblyLocation);
            }

            // For example, C:\App\bin\lib\x.dll gives C:\App, and a missing parent gives an empty
            // string.
            var parentFolder = Directory.GetParent(Directory.GetParent(assemblyLocation)?.FullName)?.FullName;
            return parentFolder ?? string.Empty;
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
