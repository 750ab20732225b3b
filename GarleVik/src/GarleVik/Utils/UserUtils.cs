using System;
using System.IO;
using System.Security.Principal;
using GarleVik.Log;

namespace GarleVik.Utils
{
    /// <summary>
    /// Account names and profile folders of this machine's users.
    /// </summary>
    public class UserUtils
    {
        private static ILogger _logger;

        public UserUtils(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// DOMAIN\user gives user; a name without a domain is returned as it is.
        /// </summary>
        public static string GetLogin(string loginWithDomain)
        {
            var index = loginWithDomain.LastIndexOf('\\');
            return index < 0 ? loginWithDomain : loginWithDomain.Substring(index + 1);
        }

        /// <summary>
        /// The account's SID as a string, or empty when the account can't be translated.
        /// </summary>
        public static string GetUserSIDDomain(string loginWithDomain)
        {
            try
            {
                return new NTAccount(loginWithDomain).Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (Exception e)
            {
                _logger?.Error($"Unable to get SID of {loginWithDomain}: {e.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// The profile's AppData folder without a trailing separator, or null when the user has no
        /// profile folder.
        /// </summary>
        public static string GetAppDataDirPath(string login)
        {
            var profile = Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), GetLogin(login));
            return Directory.Exists(profile) ? profile + @"\AppData" : null;
        }

        public static string GetRoamingDirPath(string login)
        {
            var appData = GetAppDataDirPath(login);
            return appData == null ? null : appData + @"\Roaming";
        }
    }
}
