using System;
using GarleVik.Log;
using GarleVik.Process;

namespace GarleVik.Powershell
{
    /// <summary>
    /// Runs one command through powershell and waits for it to end.
    /// </summary>
    public class Powershell
    {
        private readonly ILogger _logger;

        public Powershell(ILogger logger)
        {
            _logger = logger;
        }

        public void RunCommand(string command)
        {
            try
            {
                using (var process = ProcessBuilder.BuildProcess("powershell", $"-NoProfile -NonInteractive -Command \"{command}\"", Environment.CurrentDirectory))
                {
                    process.Start();
                    process.WaitForExit();
                    _logger?.Debug($"Powershell command: {command}, exit code: {process.ExitCode}");
                }
            }
            catch (Exception e)
            {
                _logger?.Error($"Powershell command failed: {command}: {e.Message}");
            }
        }
    }
}
