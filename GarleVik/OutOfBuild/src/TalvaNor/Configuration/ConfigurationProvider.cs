/*
 * Serves two kinds of configuration. The first is a cached MetricsRuntimeConfiguration built from
 * admin_config.json plus the admin network settings. The second is per-user ConfigurationHM
 * entries, kept in the public memoryConfiguration dictionary and mirrored to config.json. Both
 * file names are relative paths, so they resolve against the process's current directory.
 * UpdateConfigurationHM(user, configuration) indexes memoryConfiguration directly, so
 * ConfigurationGetter must have filled it first.
 */
using GarleVik.Configuration;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Utils;
using TalvaNor.Database.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace TalvaNor.Configuration
{
    public static class ConfigurationProvider
    {
        private const string ConfigurationFile = "../../admin_config.json";
        private const string OfflineConfigurationFile = "config.json";
        private static MetricsRuntimeConfiguration _configuration;
        /// <summary>
        /// Null until ConfigurationGetter loads or creates config.json. After that it is the copy
        /// that each write serializes in full.
        /// </summary>
        public static Dictionary<string, ConfigurationHM> memoryConfiguration = null;

        public static MetricsRuntimeConfiguration Get()
        {
            // Built once per process; later edits to admin_config.json are not read.
            if (_configuration == null)
            {
                var config = LoadParametersFile();
                var network = PathUtil.ParseAdminStaticNetwork();
                _configuration = new MetricsRuntimeConfiguration(config, network);
            }
            return _configuration;
        }

        public static ConfigurationHM ConfigurationGetter(string user)
        {
            if (memoryConfiguration != null)
            {
                if (memoryConfiguration.ContainsKey(user))
                {
                    return memoryConfiguration[user];
                }

                // An unknown user gets defaults here but is not added to the dictionary or the
                // file.
                return ConfigurationHM.Default();
            }

            if (File.Exists(OfflineConfigurationFile))
            {
                string text = File.ReadAllText(OfflineConfigurationFile);

                try
                {
                    var configuration = JsonConvert.DeserializeObject<Dictionary<string, ConfigurationHM>>(text);

                    // The loaded dictionary becomes the in-memory copy. The Add below therefore
                    // also changes memoryConfiguration, and UpdateConfigurationHM then writes the
                    // new user to disk.
                    if(memoryConfiguration == null)
                    {
                        memoryConfiguration = configuration;
                    }

                    if (configuration != null && configuration.ContainsKey(user))
                    {
                        return configuration[user];
                    }

                    configuration.Add(user, ConfigurationHM.Default());

                    UpdateConfigurationHM();
                    return configuration[user];
                }
                catch (Exception ex)
                {
                    // Unreadable JSON deletes config.json. Because memoryConfiguration stays null,
                    // the next call finds no file and writes a new one holding only that caller's
                    // defaults.
                    File.Delete(OfflineConfigurationFile);
                    return ConfigurationHM.Default();
                }
            }


            var config = new Dictionary<string, ConfigurationHM>
            {
                { user, ConfigurationHM.Default() }
            };

            // A failed write is ignored, but the dictionary is still kept in memory and used for
            // the rest of the process.
            CreateDefaultConfig(config);
            memoryConfiguration = config;

            return ConfigurationHM.Default();
        }

        public static void UpdateConfigurationHM()
        {
            string serialized = JsonConvert.SerializeObject(memoryConfiguration, Formatting.Indented);
            File.WriteAllText(OfflineConfigurationFile, serialized);
        }

        public static void UpdateConfigurationHM(string user, ConfigurationHM configuration)
        {
            memoryConfiguration[user] = configuration;
            string serialized = JsonConvert.SerializeObject(memoryConfiguration, Formatting.Indented);
            File.WriteAllText(OfflineConfigurationFile, serialized);
        }

        private static void CreateDefaultConfig(Dictionary<string, ConfigurationHM> configurations)
        {
            try
            {
                string serialized = JsonConvert.SerializeObject(configurations, Formatting.Indented);
                File.WriteAllText(OfflineConfigurationFile, serialized);
            }
            catch (Exception ex) { }
        }

        private static Config LoadParametersFile()
        {
            try
            {
                return ConfigurationParser.Parse<Config>(ConfigurationFile);
            }
            catch (Exception e)
            {
                // A missing or unparsable admin_config.json falls back to an empty Config.
                return new Config();
            }
        }
    }
}
