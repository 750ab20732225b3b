/*
 * Keeps process-wide configuration in static fields. The metrics runtime configuration is built
 * once from admin_config.json and the admin network. Two per-user maps, GenericConfiguration and
 * ConfigurationHM, are each loaded from config.json on first need and cached. Both maps are
 * written back to that same config.json, and each write replaces the whole file with the one map
 * being written. Relative paths resolve against the process working directory.
 */
using GarleVik.Configuration;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Utils;
using TalvaNor.Database.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalvaNor.Configuration
{
    public static class ConfigurationProvider
    {
        private const string ConfigurationFile = @"../../admin_config.json";
        private const string OfflineConfigurationFile = "config.json";

        private static MetricsRuntimeConfiguration _configuration;

        public static Dictionary<string, ConfigurationHM> memoryConfiguration;

        public static Dictionary<string, GenericConfiguration> memoryGenericConfig;

        /// <summary>
        /// Retrieve runtime configuration
        /// </summary>
        public static MetricsRuntimeConfiguration Get()
        {
            // Built on the first call and reused afterwards. A missing or unparsable admin file
            // falls back to an empty Config instead of failing.
            if (_configuration == null)
            {
                var config = LoadParametersFile();
                var network = PathUtil.ParseAdminStaticNetwork();

                _configuration = new MetricsRuntimeConfiguration(config, network);
            }
            return _configuration;
        }

        public static GenericConfiguration GetConfig(string user)
        {
            // A cache hit returns directly. Otherwise the file is reread and its whole content
            // replaces the cache, so a user absent from the file causes a reread on every call.
            if(memoryGenericConfig != null && memoryGenericConfig.TryGetValue(user, out var cachedConfig))
            {
                return cachedConfig;
            }
            else if (File.Exists(OfflineConfigurationFile))
            {
                string text = File.ReadAllText(OfflineConfigurationFile);
                try
                {
                    var all = JsonConvert.DeserializeObject<Dictionary<string, GenericConfiguration>>(text);
                    memoryGenericConfig = all.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                    // A missing user, a file holding null, or unparsable text all end in the empty
                    // catch. The result is then a new GenericConfiguration that is not cached.
                    return all[user];
                }
                catch (Exception e)
                {
                }
            }
            return new GenericConfiguration();
        }

        public static ConfigurationHM ConfigurationGetter(string user)
        {
            // Once the cache exists, the file is never read again here. An unknown user gets a
            // default that is neither cached nor saved.
            if (memoryConfiguration != null)
            {
                if (memoryConfiguration.ContainsKey(user))
                {
                    return memoryConfiguration[user];
                }
                return ConfigurationHM.Default();
            }
            else if (File.Exists(OfflineConfigurationFile))
            {
                string text = File.ReadAllText(OfflineConfigurationFile);
                try
                {
                    var all = JsonConvert.DeserializeObject<Dictionary<string, ConfigurationHM>>(text) ?? new Dictionary<string, ConfigurationHM>();
                    // The cache and all are now the same dictionary, so adding the user below also
                    // adds it to the cache that UpdateConfigurationHM writes.
                    if (memoryConfiguration == null)
                        memoryConfiguration = all;

                    if (all != null && all.ContainsKey(user))
                    {
                        return all[user];
                    }
                    else
                    {
                        all.Add(user, ConfigurationHM.Default());
                        UpdateConfigurationHM();
                        return all[user];
                    }
                }
                catch (Exception e)
                {
                    // A file that does not parse is deleted, so the next call takes the branch that
                    // writes a new file holding only this user; a failed write keeps the file.
                    if (memoryConfiguration == null)
                        File.Delete(OfflineConfigurationFile);
                    return ConfigurationHM.Default();
                }
            }
            // When no file exists yet, a map with only this user's default is written, ignoring
            // write errors, and kept as the cache.
            Dictionary<string, ConfigurationHM> configurations = new Dictionary<string, ConfigurationHM>();
            configurations.Add(user, ConfigurationHM.Default());
            CreateDefaultConfig(configurations);
            memoryConfiguration = configurations;
            return ConfigurationHM.Default();
        }

        public static void UpdateConfigurationHM()
        {
            // Writes the whole cached map. With no cache loaded yet, the file receives the JSON
            // literal null.
            var serialized = JsonConvert.SerializeObject(memoryConfiguration, Formatting.Indented);
            File.WriteAllText(OfflineConfigurationFile, serialized);
        }

        public static void UpdateConfiguration(string user, GenericConfiguration config)
        {
            // With no cache, the file is not read first, so the saved file then holds only this
            // user's entry.
            if(memoryGenericConfig == null)
            {
                memoryGenericConfig = new Dictionary<string, GenericConfiguration>();
                memoryGenericConfig.Add(user, config);
            }
            memoryGenericConfig[user] = config;

            var serialized = JsonConvert.SerializeObject(memoryGenericConfig, Formatting.Indented);
            File.WriteAllText(OfflineConfigurationFile, serialized);
        }

        public static void UpdateConfigurationHM(string user,ConfigurationHM configuration)
        {
            // Requires the cache created by ConfigurationGetter; before it exists, this throws
            // NullReferenceException. Write errors reach the caller.
            memoryConfiguration[user] = configuration;
            var serialized = JsonConvert.SerializeObject(memoryConfiguration, Formatting.Indented);
            File.WriteAllText(OfflineConfigurationFile, serialized);
        }

        private static void CreateDefaultConfig(Dictionary<string, ConfigurationHM> configurations)
        {
            try
            {
                var serialized = JsonConvert.SerializeObject(configurations, Formatting.Indented);
                File.WriteAllText(OfflineConfigurationFile, serialized);
            }
            catch (Exception e)
            { }
        }

        private static Config LoadParametersFile()
        {
            try
            {
                return ConfigurationParser.Parse<Config>(ConfigurationFile);
            }
            catch (Exception)
            {
                return new Config();
            }
        }
    }
}
