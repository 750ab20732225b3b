using System;
using GarleVik.Log;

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
                var startInfo = new System.Diagnostics.ProcessStartInfo("powershell", $"-NoProfile -NonInteractive -Command \"{command}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    process?.WaitForExit();
                    _logger?.Debug($"Powershell command: {command}, exit code: {process?.ExitCode}");
                }
            }
            catch (Exception e)
            {
                _logger?.Error($"Powershell command failed: {command}: {e.Message}");
            }
        }
    }
}
