/*
 * Reports what share of physical memory the processes' private memory takes. The constructor reads
 * physical memory once through WMI and stores it in totalRam. Each Publish, unless its option is
 * off, sums every process's averaged private memory from the monitor, turns the sum into a
 * percentage of that stored figure and saves one record through PusherSingleton.
 */
using GarleVik.Log;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Database.Models;
using TalvaNor.Remote;
using System.Management;

namespace TalvaNor.Metrics;

/// <summary>
/// Publishes private memory across all processes as a percentage of physical memory, rounded to two
/// places and capped at 100.
/// </summary>
public class ProcessMetricsPercentsMemoryAll : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;
    /// <summary>
    /// Set once in the constructor and never refreshed, since Refresh is empty, so later changes in
    /// physical memory are not reflected.
    /// </summary>
    private double totalRam;
    private const int MB = 1024;

    public ProcessMetricsPercentsMemoryAll(Monitor.Monitor monitor, string activeUser, ILogger logger) :
        base(logger)
    {
        _monitor = (ProcessMonitor)monitor;
        totalRam = getRAMsize() / MB;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmMemoryUsagePercent)
            return;
        
        decimal privateBytesUsageAll = 0;

        foreach (var p in _monitor.AllProcess)
        {
            // Divides private memory by CounterMemory rather than CounterMemoryPrivate, unlike
            // ProcessMetricsMemoryAll.
            var memory = p.MemoryUsagePrivate / p._processAvgUtil.CounterMemory;

            privateBytesUsageAll += memory;
        }

        // totalRam is bytes over 1024 squared; for example 4096 against 16384 gives 25.00. A zero
        // totalRam would throw on division.
        var round = Math.Round(privateBytesUsageAll / (decimal)totalRam * 100, 2);
        // For example, 20000 against 16384 gives 122.07, which is saved as 100.
        if (round > 100) round = 100;

        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_all,
            MetricType = MetricType.processes_percents,
            ApplicationName = "Total memory percents usage",
            ResourceMetric = ResourceMetric.Total,
            Value = (double)round,
            Timestamp = timestamp
        });
    }

    public override void Refresh()
    {
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
    }

    /// <summary>
    /// Returns total physical bytes over 1024, rounded to a whole number. With several instances
    /// the last one wins, and with none it returns 0.
    /// </summary>
    private static double getRAMsize()
    {
        using ManagementClass computerSystem = new ManagementClass("Win32_ComputerSystem");
        using ManagementObjectCollection instances = computerSystem.GetInstances();

        double totalPhysicalMemory = 0;
        foreach (ManagementObject item in instances)
        {
            totalPhysicalMemory =
                Math.Round(Convert.ToDouble(item.Properties["TotalPhysicalMemory"].Value) / MB, 0);
        }

        return totalPhysicalMemory;
    }
}
