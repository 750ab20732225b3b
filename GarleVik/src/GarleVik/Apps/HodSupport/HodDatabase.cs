using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarleVik.Log;
using Newtonsoft.Json;

namespace GarleVik.Apps.HodSupport
{
    /// <summary>
    /// HOD.db, kept by the recorder in the user's Roaming\ZenveRa folder: a JSON file with the
    /// extensions of the emulator's log files ("patterns"), the folders they are cleaned from
    /// ("cleanUpPaths") and the emulator settings saved before the recorder changed them
    /// ("configurations", by HOD session key).
    /// </summary>
    public class HodDatabase
    {
        /// <summary>
        /// Lower-case extensions with a leading dot, from the last database loaded.
        /// </summary>
        public static List<string> Patterns { get; private set; } = new List<string>();

        [JsonProperty("patterns")]
        public List<string> FilePatterns { get; set; } = new List<string>();

        [JsonProperty("cleanUpPaths")]
        public List<string> CleanUpPaths { get; set; } = new List<string>();

        [JsonProperty("configurations")]
        public Dictionary<string, HodConfiguration> Configurations { get; set; } = new Dictionary<string, HodConfiguration>();

        /// <summary>
        /// The database in that file, or null when it is missing or can't be read.
        /// </summary>
        public static HodDatabase Load(string dbFile)
        {
            if (!File.Exists(dbFile)) return null;
            try
            {
                var database = JsonConvert.DeserializeObject<HodDatabase>(File.ReadAllText(dbFile));
                if (database == null) return null;
                Patterns = database.FilePatterns
                    .Select(pattern => "." + pattern.TrimStart('*', '.').ToLowerInvariant()).ToList();
                DebugLogger?.Debug($"HOD database loaded: {dbFile}");
                return database;
            }
            catch (Exception e)
            {
                DebugLogger?.Error($"HOD database not loaded: {dbFile}: {e.Message}");
                return null;
            }
        }

        public static void EnableDebug(ILogger logger)
        {
            DebugLogger = logger;
        }

        internal static ILogger DebugLogger { get; private set; }

        public string[] GetCleanUpPaths()
        {
            return CleanUpPaths.ToArray();
        }

        public IDictionary<string, HodConfiguration> GetRestoreConfigurations()
        {
            return Configurations;
        }
    }

    /// <summary>
    /// One saved emulator settings file: where it lives and its content before the recorder's change.
    /// </summary>
    public class HodConfiguration
    {
        [JsonProperty("file")]
        public string File { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }
    }
}
