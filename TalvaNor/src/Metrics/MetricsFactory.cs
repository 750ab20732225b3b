/*
 * Builds a metrics collector for a CollectorType. It first asks MonitorFactory for a monitor of
 * the same type, then wraps that monitor in the matching metrics class. Each of those constructors
 * casts the monitor to the concrete type it expects.
 */
using System;
using GarleVik.Configuration.Metrics;
using GarleVik.Log;
using TalvaNor.Collector;
using TalvaNor.Monitor;
using TalvaNor.Monitor.Hardware;

namespace TalvaNor.Metrics;

public static class MetricsFactory
{
    public static VictoriaBase BuildCollector(CollectorType type, string activeUser, Threshold threshold,
        ILogger? logger = null)
    {
        var monitor = MonitorFactory.BuildMonitor(type, activeUser, logger);
        switch (type)
        {
            case CollectorType.HwDrive:
                return new DriveMetrics(monitor, activeUser, logger);
            case CollectorType.UserProcess:
                return new ProcessMetrics(monitor, activeUser, logger, threshold);
            case CollectorType.HwNetworkLatency:
                return new NetworkLatencyMetrics(monitor, activeUser, logger);
            default:
                // Any other type throws here, after MonitorFactory has already been called with
                // it.
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }
}
