using GarleVik.Log;
using GarleVik.Users;
using GarleVik.Utils;
using System;
using System.IO;
using System.Linq;

namespace EvdaVex {
    public class WriteLogin : PelvatorAction
    {
        private WmiSessionsUserMonitor _wmiSessionsUserMonitor;

        public WriteLogin(ILogger logger) : base(logger)
        {
            _wmiSessionsUserMonitor = new WmiSessionsUserMonitor(_logger);
        }

        public override bool Execute(string workdir = null)
        {
            try
            {
                // Only the first active user gets a login time; any other sessions are ignored.
                string user = _wmiSessionsUserMonitor.GetActiveUsers().FirstOrDefault();
                _logger.Info($"Active user for  Write Login: {user}");
                if (string.IsNullOrEmpty(user))
                {
                    return false;
                }

                // The instance is discarded; only its constructor runs before the static
                // GetAppDataDirPath call.
                new UserUtils(_logger);
                var appdataDirPath = UserUtils.GetAppDataDirPath(user);
                // A missing or absent AppData folder ends the action without creating anything.
                if (string.IsNullOrEmpty(appdataDirPath) || !Directory.Exists(appdataDirPath))
                {
                    _logger.Error($"AppData not found for {appdataDirPath}! {user} will not write logon time");
                    return false;
                }

                // The Roaming\ZenveRa folder must already exist, because File.Create does
                // not create directories and throws otherwise.
                var filePath = Path.Combine(appdataDirPath, @"Roaming\ZenveRa\Login");
                _logger.Info($"LOGIN FILE {filePath}");

                using (File.Create(filePath))
                {
                }
                // Stores Unix seconds in UTC as plain text, e.g. 1700000000. WriteAllText
                // overwrites the whole file.
                File.WriteAllText(filePath, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Cannot WriteLogin: {e.Message}");
                return false;
            }
        }
    }
}
