using System;
using System.Collections.Generic;
using System.Management;
using GarleVik.Log;

namespace GarleVik.Users
{
    /// <summary>
    /// Same explorer-owner lookup as ExplorerSessionsUserMonitor, done through one WMI query.
    /// </summary>
    public class WmiSessionsUserMonitor
    {
        private const string Query = "Select * from Win32_Process Where Name = \"explorer.exe\"";
        private const string GetOwner = "GetOwner";
        private readonly ILogger _logger;
        
        public WmiSessionsUserMonitor(ILogger logger)
        {
            _logger = logger;
        }

        public List<string> GetActiveUsers()
        {
            var users = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(Query))
                using (var processes = searcher.Get())
                foreach (ManagementObject process in processes)
                {
                    // GetOwner writes its out parameters into this array in place: the user name
                    // at index 0 and the domain at index 1.
                    var argList = new string[] { string.Empty, string.Empty };
                    // A zero return value means success.
                    var returnVal = Convert.ToInt32(process.InvokeMethod(GetOwner, argList));
                    // A non-zero GetOwner result skips only that process.
                    if (returnVal != 0)
                    {
                        _logger.Error($"Unable to get process owner from WMI:[ {returnVal}]");
                        continue;
                    }
                    
                    var fullUserName = argList[1] + "\\" + argList[0];
                    users.Add(fullUserName);
                }

                return users;

            }
            catch (Exception)
            {
                _logger.Error("Unable to fetch users from WMI");
                // Returns the users added before the exception, which may be an empty list.
                return users;
            }
        }
    }
}
