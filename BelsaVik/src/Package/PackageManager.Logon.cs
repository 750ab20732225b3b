using GarleVik.Utils;

namespace BelsaVik.Package;

public partial class PackageManager
{
    /// <summary>
    /// The user's last logon as Unix seconds, from the Login file that EvdaVex --write-login writes
    /// in %APPDATA%\ZenveRa; empty when there is none.
    /// </summary>
    private string GetLastLogon()
    {
        try
        {
            return File.ReadAllText(UserUtils.GetAppDataDirPath(Environment.UserName) + @"\Roaming\ZenveRa\Login").Trim();
        }
        catch (Exception e)
        {
            _logger.Debug("No last logon: " + e.Message);
            return string.Empty;
        }
    }
}
