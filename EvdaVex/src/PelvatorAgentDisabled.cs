/*
 * Turns the agent off by disabling the SolreRo task and every task whose name contains
 * PelvatorPromtail through schtasks, then killing the agent's processes. Each step runs even if an
 * earlier one failed, and Execute returns false if any of them did.
 */
using GarleVik.Log;

using System;
using System.Linq;
using Microsoft.Win32.TaskScheduler;

namespace EvdaVex;

/// <summary>
/// Disables the tasks and ends the processes but does not delete tasks, so PelvatorEnableTasks can
/// undo it.
/// </summary>
public class PelvatorAgentDisabled : PelvatorAction
{
    public PelvatorAgentDisabled(ILogger logger) : base(logger)
    {
    }
    
    public override bool Execute(string workdir = null)
    {
        _logger.Info("Pelvator agent disabled");
        var result = true;
        if (!UpdateScheduledTask("/change /tn SolreRo /Disable"))
        {
            _logger.Error("Cannot stop PerfGuard task");
            result = false;
        }
        
        if (!DisableTasks(new[] { "PelvatorPromtail" }))
        {
            _logger.Error("Cannot stop PelvatorPromtail tasks");
            result = false;
        }
        
        if (!KillPelvatorProcesses())
        {
            _logger.Error("Cannot kill Pelvator processes");
            result = false;
        }
        
        return result;
    }
    

    /// <summary>
    /// Matches by substring, so every scheduled task in any folder whose name contains one of
    /// userTasks is disabled; the list is built before the loop, and each task is addressed by its
    /// full path in quotes so names with spaces work. Returns false if any schtasks call could not
    /// start or the task enumeration threw.
    /// </summary>
    private bool DisableTasks(string[] userTasks)
    {
        try
        {
            var result = true;
            using (var service = new TaskService())
            {
                foreach (var task in service.AllTasks.Where(task => userTasks.Any(s => task.Name.Contains(s))).ToList())
                {
                    if (!UpdateScheduledTask($"/change /tn \"{task.Path}\" /Disable"))
                    {
                        result = false;
                    }
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Disable user tasks exception " + ex.Message);
            return false;
        }
    }
    
    private bool KillPelvatorProcesses()
    {
        // Short-circuits, although KillProcesses currently always returns true.
        return KillProcesses("ElneNor") &&
               KillProcesses("NorbeVo") &&
               KillProcesses("SolreRo") &&
               KillProcesses("TalvaNor") &&
               KillProcesses("promtail");
    }
}
