using System.Diagnostics;

namespace GarleVik.Process
{
    public static class ProcessBuilder
    {
        /// <summary>
        /// A process for the program, not started yet: no shell, no window.
        /// </summary>
        public static System.Diagnostics.Process BuildProcess(string fileName, string arguments, string workingDirectory)
        {
            return new System.Diagnostics.Process
            {
                StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
        }
    }
}
