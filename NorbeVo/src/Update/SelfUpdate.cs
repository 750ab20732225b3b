using System.IO;
using GarleVik.Log;
using Newtonsoft.Json;
using NorbeVo.Configuration.Installer;
using NorbeVo.Installer;

namespace NorbeVo.Update
{
  /// <summary>
  /// Updates the admin space, the updater included, through the installer's PowerShell script:
  /// Prepare backs the installation up, Update starts the update from the unpacked installer with
  /// the installer_config.json stored in parentDir just before.
  /// </summary>
  public class SelfUpdate : UpdateBase
  {
    private const string InstallerConfigFile = "installer_config.json";

    private readonly PowerShellUpdater _powerShellUpdater;

    public SelfUpdate(ILogger logger, string installerName, string parentDir, string cacheDir) : base(logger)
    {
      var configuration = JsonConvert.DeserializeObject<SilentInstallConfiguration>(
        File.ReadAllText(Path.Combine(parentDir, InstallerConfigFile)));
      _powerShellUpdater = new PowerShellUpdater(installerName, configuration, logger);
    }

    public override bool Prepare()
    {
      return _powerShellUpdater.PrepareBackup();
    }

    public override bool Update()
    {
      return _powerShellUpdater.Update();
    }
  }
}
