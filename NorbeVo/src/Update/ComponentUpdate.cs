/*
 * Carries a user folder from an older release into a new install. When a directory named after the
 * installer exists under the parent directory, the install path's processor folder is emptied,
 * then the first old-release subfolder whose path contains "user_" is copied into the install path
 * and true is returned. Any other outcome or exception gives false.
 */
using GarleVik.FileSystem;
using GarleVik.Log;
using System.IO;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Configuration.Installer;
using GarleVik.Utils;

namespace NorbeVo.Update
{
  public class ComponentUpdate : UpdateBase
  {
    private String _path = string.Empty;
    private String _installerName =string.Empty;
    private String _parentDir = string.Empty; 

    public ComponentUpdate(ILogger logger, String path, String installerName, String parentDir) : base(logger)
    {
      _path = path;
      _installerName = installerName;
      _parentDir = parentDir;
    }

    public override Boolean Update()
    {
      try
      {
        //prepare old version agent folder
        string name = Path.GetFileNameWithoutExtension(_installerName);
        // Example: installer "agent-2.1.exe" under "D:\apps" gives "D:\apps\agent-2.1".
        string oldReleaseDir = Path.Combine(_parentDir, name);

        if (!string.IsNullOrEmpty(oldReleaseDir)&&Directory.Exists(oldReleaseDir))
        {
          DeleteProcessor();
          string[] contentOldRelease = Directory.GetDirectories(oldReleaseDir);
          foreach (string folder in contentOldRelease)
          {
            // Case-insensitive and tested on the full path from GetDirectories, not only on the
            // folder's own name.
            if (folder.ToLower().Contains("user_"))
            {
              DirectoryInfo diSource = new DirectoryInfo(folder);
              DirectoryInfo diTarget = new DirectoryInfo(_path);
              Files.CopyAll(diSource, diTarget, _logger);
              return true;
            }
          }
        }
      }
      catch (Exception e)
      {
        _logger.Error(e.Message);
        return false;
      }
      return false; 
    }
    
    private void DeleteProcessor()
    {
      try
      {
        _logger.Debug("Search for processor folder in " + _path);
        // Acts only when exactly one processor folder sits directly under the install path; the
        // folder stays and only its contents go, and errors are logged without stopping the copy.
        string[] processorFolders = Directory.GetDirectories(_path, "processor", SearchOption.TopDirectoryOnly);
        if (processorFolders.Length == 1)
        {
          // Удаляем файлы в папке processor
          string[] files = Directory.GetFiles(processorFolders[0]);
          foreach (string file in files)
          {
            File.Delete(file);
          }

          // Удаляем подпапки в папке processor
          string[] subFolders = Directory.GetDirectories(processorFolders[0]);
          foreach (string subFolder in subFolders)
          {
            Directory.Delete(subFolder, true);
          }

          _logger.Info($"Contents of folder '{processorFolders[0]}' deleted successfully.");
        }
        else
        {
          _logger.Debug("Other than one processor folder before update");
        }
      }
      catch (Exception e)
      {
        _logger.Error(e.Message);
      }
    }
  }
}
