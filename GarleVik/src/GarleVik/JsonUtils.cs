/*
 * Stores one object as JSON in a single cache file, Public\PelvatorCache\Network\Network.json on
 * the users-catalog drive, and reads it back. The path is resolved and its folder created on first
 * use, then kept in a static field. DeleteIfExist rebuilds the same path itself and ignores any
 * failure.
 */
using GarleVik.Utils;
using Newtonsoft.Json;
using System;
using System.IO;

namespace GarleVik
{
    public class JsonUtils
    {
        static string pelvatorCachePath;

        public static void SimpleWrite(object obj)
        {
            if (pelvatorCachePath == null)
                setPath();

            var json = JsonConvert.SerializeObject(obj);
            // Overwrites the whole file each time, and I/O errors reach the caller.
            File.WriteAllText(pelvatorCachePath, json);
        }

        public static T GetJsonObject<T>() where T : new()
        {
            if (pelvatorCachePath == null)
                setPath();

            if (!File.Exists(pelvatorCachePath))
            {
                // A missing file yields a fresh T, whereas a file holding only null deserializes
                // to null.
                return new T();
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(pelvatorCachePath));
        }

        static void setPath()
        {
            var path = PathUtil.GetVolumenDriveForUsersCatalog();
            var catalogPath = Path.Combine(path, @"Public\PelvatorCache\" + "Network" + @"\");
            if (!Directory.Exists(catalogPath))
                Directory.CreateDirectory(catalogPath);
            path = PathUtil.GetVolumenDriveForUsersCatalog();
            pelvatorCachePath = Path.Combine(path, @"Public\PelvatorCache\" + "Network" + @"\" + "Network.json");
        }

        public static void DeleteIfExist()
        {
            try
            {
                string networkFile = Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), @"Public\PelvatorCache\" + "Network" + @"\" + "Network.json");
                if (File.Exists(networkFile))
                    File.Delete(networkFile);
            }
            catch (Exception)
            {

            }
        }
    }
}
