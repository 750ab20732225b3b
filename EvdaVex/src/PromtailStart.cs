using GarleVik.Log;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Linq;

namespace EvdaVex
{
    public class PromtailStart : PelvatorAction
    {
        public PromtailStart(ILogger logger) : base(logger)
        {
        }

        public override bool Execute(string workdir = null)
        {
            try
            {
                using (
                    var ts = new TaskService()
                ) {
                    // Matching is a case-sensitive substring test, so any task whose name contains
                    // "PelvatorPromtail" anywhere, in any folder, is included.
                    var tasks = ts.AllTasks.Where(task => task.Name.Contains("PelvatorPromtail"));

                    // The matches are copied with ToList before the loop, so they are all read
                    // while the TaskService is still open.
                    foreach (var task in tasks.ToList())
                    {
                        UpdateScheduledTask($"/change /tn \"{task.Path}\" /Enable");
                        // The task is enabled before it is run, since a disabled task cannot be
                        // started.
                        UpdateScheduledTask($"/run /tn \"{task.Path}\"");
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Start promtail error: {e.Message}");
                return false;
            }
        }
    }
}
