using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using GarleVik.Log;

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
            var users = new List<string>();

            try
            {
                foreach (var process in System.Diagnostics.Process.GetProcessesByName("explorer"))
                {
                    var user = GetProcessOwner(process.Id);
                    if (user != null) users.Add(user);
                }

                return users;
            }
            catch (Exception e)
            {
                // Any failure discards the names already gathered and returns an empty list.
                _logger.Error($"Get user list from active explorer instances error: {e.Message}");
                return new List<string>();
            }
        }

        public static string GetProcessOwner(int processId)
        {
            ManagementObjectCollection processList;
            using (var searcher =
                new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId)
            ) processList = searcher.Get();

            using (processList)
            foreach (ManagementObject process in processList.OfType<ManagementObject>())
            {
                // WMI GetOwner fills index 0 with the user and index 1 with the domain, and
                // returns 0 on success.
                var argList = new string[] { string.Empty, string.Empty };
                var returnVal = Convert.ToInt32(process.InvokeMethod("GetOwner", argList));
                if (returnVal == 0) return argList[1] + "\\" + argList[0];
            }

            // Null when no process matched the id or GetOwner reported a nonzero status; the
            // caller skips null.
            return null;
        }
    }
}
