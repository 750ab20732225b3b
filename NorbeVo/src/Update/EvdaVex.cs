using System;
using System.IO;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Process;

namespace NorbeVo.Update
{
  /// <summary>
  /// Runs the agent shell, EvdaVex.exe in the install root, and waits for it.
  /// </summary>
  public class EvdaVex
  {
    private const string Executable = "EvdaVex.exe";

    private readonly ILogger _logger;

    public EvdaVex(ILogger logger)
    {
      _logger = logger;
    }

    public void Execute(string arguments)
    {
      try
      {
        var root = Directory.GetParent(Paths.GetRootPath()).ToString();
        using (var process = ProcessBuilder.BuildProcess(Path.Combine(root, Executable), arguments, root))
        {
          _logger.Info($"Execute {Executable} {arguments}");
          process.Start();
          process.WaitForExit();
          _logger.Debug($"{Executable} exit code {process.ExitCode}");
        }
      }
      catch (Exception e)
      {
        _logger.Error($"{Executable} {arguments} failed: {e.Message}");
      }
    }
  }
}
