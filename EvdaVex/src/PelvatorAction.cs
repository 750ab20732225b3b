/*
 * Base for agent actions: subclasses implement Execute and share helpers that run schtasks
 * commands and kill processes by name, all reporting through the logger given at construction.
 */
using GarleVik.Log;

using System;
using System.Diagnostics;
using System.Linq;

namespace EvdaVex;

public abstract class PelvatorAction
{
    protected readonly ILogger _logger;

    protected PelvatorAction(ILogger logger)
    {
        _logger = logger;
    }
    
    public abstract bool Execute(string workdir = null);

    /// <summary>
    /// Runs schtasks with cmd as its argument string and waits for it to exit. Only a failure to
    /// start the process gives false; the exit code is not read, so true means only that schtasks
    /// ran.
    /// </summary>
    protected bool UpdateScheduledTask(string cmd)
    {
        try
        {
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "schtasks",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    Arguments = cmd
                }
            };
            process.Start();
            process.WaitForExit();
        }
        catch (Exception ex)
        {
            _logger.Error($"Admin task state update error: {ex.Message}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Kills every running process whose name contains pattern, using the ordinal, case-sensitive
    /// match of string.Contains, so promtail matches promtail-windows but not Promtail.
    /// </summary>
    protected bool KillProcesses(string pattern)
    {
        
        foreach(var process in Process.GetProcesses())
        {
            try
            {
                // The name and MainModule can throw for a process that has just ended or that
                // this user cannot inspect. That lands in the catch, and the scan goes on.
                if (!process.ProcessName.Contains(pattern))
                {
                    continue;
                }

                _logger.Info($"Try to kill pelvator process instance {process.MainModule.FileName}  {process.Id}");
                process.Kill();
                process.WaitForExit();
                process.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error($"Kill failed: {ex.Message}");
            }
        }

        return true;
    }
}
