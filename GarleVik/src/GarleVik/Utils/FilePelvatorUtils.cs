using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarleVik.Log;

namespace GarleVik.Utils
{
    /// <summary>
    /// Removes the installers (Pelvator_*.zip) and their unpacked folders (Pelvator_*) whose name
    /// does not hold the given version; nothing else in the folder is touched.
    /// </summary>
    public static class FilePelvatorUtils
    {
        private const string InstallerPrefix = "Pelvator_";

        public static void DeleteNonMatchingDirectories(string folder, string version, ILogger logger)
        {
            Delete(folder, version, logger, () => Directory.GetDirectories(folder, InstallerPrefix + "*"), path => Directory.Delete(path, true));
        }

        public static void DeleteNonMatchingZipFiles(string folder, string version, ILogger logger)
        {
            Delete(folder, version, logger, () => Directory.GetFiles(folder, InstallerPrefix + "*.zip"), File.Delete);
        }

        private static void Delete(string folder, string version, ILogger logger, Func<IEnumerable<string>> list, Action<string> delete)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    return;
                }

                foreach (var path in list().Where(path => !Path.GetFileName(path).Contains(version)))
                {
                    delete(path);
                    logger.Info($"Old version removed: {path}");
                }
            }
            catch (Exception e)
            {
                logger.Error($"Unable to remove old versions from {folder}: {e.Message}");
            }
        }
    }
}
