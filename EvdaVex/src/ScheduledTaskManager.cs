using GarleVik.FileSystem;
using GarleVik.Log;
using System;
using System.Diagnostics;
using System.IO;

namespace EvdaVex
{
    public class ScheduledTaskManager : PelvatorAction
    {
        public ScheduledTaskManager(ILogger logger) : base(logger)
        {
        }

        public override bool Execute(string workdir = null)
        {
            
            try
            {
                string taskExecPath = Path.Combine(AdminRootPathProvider.RootPath, "periodicals", "updater", "NorbeVo.exe");
                _logger.Info($"Execute register tasks {taskExecPath}");
                // Standard output is redirected and read to its end before the wait, so output that
                // fills the pipe buffer cannot block the child.
                var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = taskExecPath,
                        WorkingDirectory = Path.Combine(AdminRootPathProvider.RootPath, "periodicals", "updater"),
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        Arguments = "--register-task"
                    }
                };
                proc.Start();
                proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                // Returns true once the process exits, whatever its exit code; false only when the
                // start throws.
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"PelvatorRestore execution error {e.Message}");
                return false;
            }
        }
    }
}
