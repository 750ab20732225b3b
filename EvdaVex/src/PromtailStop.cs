using GarleVik.Log;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Linq;

namespace EvdaVex
{
    public class PromtailStop : PelvatorAction
    {
        public PromtailStop(ILogger logger) : base(logger)
        {
        }

        public override bool Execute(string workdir = null)
        {
            try
            {
                using (
                    var ts = new TaskService()
                )
                {
                    var tasks = ts.AllTasks.Where(task => task.Name.Contains("PelvatorPromtail"));

                    foreach (var task in tasks.ToList())
                    {
                        // The running instance is ended first and the task is then disabled, so
                        // the trigger cannot start it again.
                        UpdateScheduledTask($"/end /tn \"{task.Path}\"");
                        UpdateScheduledTask($"/change /tn \"{task.Path}\" /Disable");
                    }
                }

                // The result depends only on killing the promtail processes; failures from the
                // schtasks calls do not change it.
                return KillProcesses("promtail");
            }
            catch (Exception e)
            {
                _logger.Error($"Stop promtail error: {e.Message}");
                return false;
            }
        }
    }
}
