using System;
using System.Collections.Generic;
using System.IO;
using GarleVik.Log;

namespace GarleVik.Apps.HodSupport
{
    /// <summary>
    /// Writes a HOD session's saved settings back in place of the recorder's.
    /// </summary>
    public class HodConfigurationUpdater
    {
        private readonly ILogger _logger;
        private readonly string _hodId;

        public HodConfigurationUpdater(ILogger logger, string hodId)
        {
            _logger = logger;
            _hodId = hodId;
        }

        /// <summary>
        /// The errors met, empty when the settings were written back.
        /// </summary>
        public List<string> Restore(HodConfiguration configuration)
        {
            var errors = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(configuration?.File))
                {
                    errors.Add($"No settings file for HOD {_hodId}");
                    return errors;
                }

                File.WriteAllText(configuration.File, configuration.Content ?? string.Empty);
                HodDatabase.DebugLogger?.Debug($"HOD {_hodId} restored: {configuration.File}");
            }
            catch (Exception e)
            {
                errors.Add(e.Message);
                _logger?.Error($"HOD {_hodId} not restored: {e.Message}");
            }

            return errors;
        }
    }
}
