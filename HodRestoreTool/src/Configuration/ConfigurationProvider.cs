/*
 * Loads the update settings once from a JSON file one directory above the process working
 * directory, and keeps them in a static field that later calls to Get reuse.
 */
using System;
using GarleVik.Configuration;
using GarleVik.Configuration.RuntimeConfiguration;
using Config = GarleVik.Configuration.RuntimeConfiguration.Config;

namespace HodRestoreTool.Configuration
{
    public static class ConfigurationProvider
    {
        private const string ConfigurationFile = "../admin_config.json";
        private static UpdateConfiguration _configuration;

        public static UpdateConfiguration Get()
        {
            if (_configuration == null)
            {
                _configuration = LoadParametersFile().UpdateConfiguration;
            }
            return _configuration;
        }

        private static Config LoadParametersFile()
        {
            try
            {
                return ConfigurationParser.Parse<Config>(ConfigurationFile);
            }
            catch (Exception)
            {
                // Any exception from parsing, such as a missing or malformed file, falls back to a
                // default Config instead of failing.
                return new Config();
            }
        }
    }
}
