using System;
using System.Management;

namespace GarleVik.Process
{
    public static class ProcessUtils
    {
        /// <summary>
        /// The process's command line as WMI's Win32_Process reports it; null when it can't be read.
        /// </summary>
        public static string GetCommandLine(System.Diagnostics.Process process)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = " + process.Id))
                using (var processes = searcher.Get())
                {
                    foreach (ManagementBaseObject found in processes)
                        return found["CommandLine"]?.ToString();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
