/*
 * Turns the agent's scheduled tasks back on through schtasks: SolreRo first, then every task whose
 * name contains PelvatorPromtail.
 */
using GarleVik.Log;

using System;
using System.Linq;
using Microsoft.Win32.TaskScheduler;

namespace EvdaVex;

/// <summary>
/// Re-enables the tasks that PelvatorAgentDisabled turns off. The tasks are not started here.
/// </summary>
public class PelvatorEnableTasks : PelvatorAction
{
    public PelvatorEnableTasks(ILogger logger) : base(logger)
    {
    }
    
    public override bool Execute(string workdir = null)
    {        
        // The && chain leaves the PelvatorPromtail tasks untouched when the SolreRo command fails
        // to start.
        return UpdateScheduledTask("/change /tn SolreRo /Enable") &&
            EnableTasks(new[] { "PelvatorPromtail" });
    }
    
    private bool EnableTasks(string[] userTasks)
    {
        try
        {
            var result = true;
            using (var service = new TaskService())
            {
                // Same substring match and full-path addressing as PelvatorAgentDisabled uses, so
                // the two actions touch the same set of tasks.
                foreach (var task in service.AllTasks.Where(task => userTasks.Any(s => task.Name.Contains(s))).ToList())
                {
                    if (!UpdateScheduledTask($"/change /tn \"{task.Path}\" /Enable"))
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
}
