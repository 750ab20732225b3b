/*
 * Lists the accounts that own running explorer processes by asking WMI for each process's owner.
 * GetActiveExplorerUsers enumerates the processes and passes each id to GetProcessOwner.
 * GetProcessOwner queries Win32_Process and calls its GetOwner method. One entry comes back per
 * process, so removing duplicates and domain prefixes is left to the caller.
 */
using GarleVik.Log;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace GarleVik.Users
{
    public class ExplorerSessionsUserMonitor
    {
        private readonly ILogger _logger;

        public ExplorerSessionsUserMonitor(ILogger logger)
        {
            _logger = logger;
        }

        public List<string> GetActiveExplorerUsers()
        {
            List<string> users = new();
            // Any exception drops the partial list and yields an empty one. A process whose owner
            // resolves to null is skipped.
            try
            {
                foreach (var process in Process.GetProcessesByName("explorer"))
                {
                    string owner = GetProcessOwner(process.Id);
                    if (owner != null)
                    {
                        users.Add(owner);
                    }
                }
                return users;
            }
            catch (Exception e)
            {
                _logger.Error($"Get user list from active explorer instances error: {e.Message}");
                return new List<string>();
            }

        }

        public static string GetProcessOwner(int processId)
        {
            string query = "Select * From Win32_Process Where ProcessID = " + processId.ToString();
            ManagementObjectCollection processList;
            using (var searcher = new ManagementObjectSearcher(query))
            {
                processList = searcher.Get();
            }
            // Process the query results
            using (processList)
            foreach (ManagementObject process in processList.OfType<ManagementObject>())
            {
                var argList = new object[] { string.Empty, string.Empty };
                if (Convert.ToInt32(process.InvokeMethod("GetOwner", argList)) == 0)
                {
                    return argList[1]?.ToString() + "\\" + argList[0]?.ToString();
                }
            }
            return null;
        }
    }

}
