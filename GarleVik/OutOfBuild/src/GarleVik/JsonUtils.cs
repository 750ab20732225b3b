/*
 * Loads a JSON object of type T from Network.json in the Public\PelvatorCache\Network folder on
 * the users' catalog drive. The path is resolved once, on the first GetJsonObject call, and reused
 * afterwards.
 */
using Newtonsoft.Json;
using System.IO;
using GarleVik.Utils;

namespace GarleVik
{
    public class JsonUtils
    {
        static string pelvatorCachePath = null;
        public static T GetJsonObject<T>() where T : new()
        {
            if (pelvatorCachePath == null)
            {
                setPath();
            }
            
            if (!File.Exists(pelvatorCachePath))
            {
                // A missing file is not an error: callers get a default-constructed T.
                return new T();
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(pelvatorCachePath));
        }

        /// <summary>
        /// Path is computed once per process and cached in pelvatorCachePath.
        /// </summary>
        private static void setPath() {
            string publicCatalogPath = PathUtil.GetVolumenDriveForUsersCatalog();
            string catalogPath = Path.Combine(publicCatalogPath, @"Public\PelvatorCache\Network\");
            if (!Directory.Exists(catalogPath))
            {
                // The folder is created while resolving the path, so it exists even before
                // Network.json does.
                Directory.CreateDirectory(catalogPath);
            }
            pelvatorCachePath = Path.Combine(publicCatalogPath, @"Public\PelvatorCache\Network\" + "Network.json");
        }

    }
}
