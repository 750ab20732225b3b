/*
 * Builds the monitor for a collector type; the logger and current user reach only the process
 * monitor, and any other type throws ArgumentOutOfRangeException.
 */
using GarleVik.Log;
using TalvaNor.Collector;
using TalvaNor.Monitor.Hardware;
using TalvaNor.Monitor.User;

namespace TalvaNor.Monitor;

public static class MonitorFactory
{
    public static Monitor BuildMonitor(CollectorType type, string currentUser, ILogger logger = null)
    {
        return type switch
        {
            CollectorType.HwDrive => new DriveMonitor(),
            CollectorType.UserProcess => new ProcessMonitor(logger, currentUser),
            CollectorType.HwNetworkLatency => new NetworkLatencyMonitor(),

            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }
}
