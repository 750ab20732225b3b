using System;
using System.IO;
using Newtonsoft.Json;

namespace GarleVik.Utils
{
    using Network = GarleVik.Configuration.RuntimeConfiguration.Network;

    /// <summary>
    /// Where the agent's shared files live: the users folder and the static network files.
    /// </summary>
    public static class PathUtil
    {
        private const string StaticNetworkFile = "StaticNetwork.json";

        /// <summary>
        /// The admin-space static network file, written by the installer for the whole machine.
        /// </summary>
        public static string ConfigAdminSpacePath =>
            Path.Combine(GetVolumenDriveForUsersCatalog(), @"Public\PelvatorCache\" + StaticNetworkFile);

        /// <summary>
        /// The user-space static network file of the account this process runs as.
        /// </summary>
        public static string ConfigUserSpacePath =>
            UserUtils.GetAppDataDirPath(Environment.UserName) + @"\Roaming\ZenveRa\" + StaticNetworkFile;

        /// <summary>
        /// The folder that holds the user profiles (C:\Users), from the parent of %PUBLIC%, else
        /// %SystemDrive%\Users; no trailing separator.
        /// </summary>
        public static string GetVolumenDriveForUsersCatalog()
        {
            var publicDir = Environment.GetEnvironmentVariable("PUBLIC");
            if (!string.IsNullOrEmpty(publicDir))
            {
                return Path.GetDirectoryName(publicDir.TrimEnd('\\', '/'));
            }

            return Environment.GetEnvironmentVariable("SystemDrive") + @"\Users";
        }

        public static Network ParseAdminStaticNetwork()
        {
            return Parse(ConfigAdminSpacePath);
        }

        public static Network ParseUserSpaceStaticNetwork()
        {
            return Parse(ConfigUserSpacePath);
        }

        private static Network Parse(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return JsonConvert.DeserializeObject<Network>(reader.ReadToEnd());
            }
        }
    }
}
