using System;
using GarleVik.Log;
using GarleVik.Process;

namespace NorbeVo.Update
{
  public class Restart
  {
    private const string ExtensionHost = "ObveLix";

    private readonly ILogger _logger;

    public Restart(ILogger logger)
    {
      _logger = logger;
    }

    /// <summary>
    /// Ends the browser extension host, so the browsers start the new one.
    /// </summary>
    public void KillExtensionHost()
    {
      try
      {
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(ExtensionHost))
        {
          process.Kill();
        }
      }
      catch (Exception e)
      {
        _logger.Error($"Unable to end {ExtensionHost}: {e.Message}");
      }
    }

    /// <summary>
    /// Restarts the machine, forcing applications to close, in a minute: the update script just
    /// started gets that long to finish.
    /// </summary>
    public void ForceSystemRestart()
    {
      try
      {
        _logger.Info("Force system restart");
        ProcessBuilder.BuildProcess("shutdown", "/r /f /t 60", Environment.CurrentDirectory).Start();
      }
      catch (Exception e)
      {
        _logger.Error($"Unable to restart the system: {e.Message}");
      }
    }
  }
}
