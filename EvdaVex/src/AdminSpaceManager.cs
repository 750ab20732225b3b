/*
 * Deletes cached and admin-space folders by handing a path to FileUtils.DeleteFilesInDirectory,
 * which logs failures instead of throwing, so both public methods return true even when nothing
 * could be removed.
 */
namespace EvdaVex;

using GarleVik.Log;
using GarleVik.Utils;
using System.IO;

public class AdminSpaceManager
{
    private readonly ILogger _logger;
    private FileUtils _fileUtils;
    public AdminSpaceManager(ILogger logger)
    {
        _logger = logger;
        _fileUtils = new FileUtils(_logger);
    }

    public bool RemoveCache()
    {
        var path = Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), "Public", "PelvatorCache");
        _logger.Info($"Try to remove {path}");
        _fileUtils.DeleteFilesInDirectory(path);
        return true;
    }

    public bool RemoveAdminSpace(string path)
    {

        _logger.Info($"Remove Admin space with path {path}");
        _fileUtils.DeleteFilesInDirectory(path);

        return true;
    }
}
