/*
 * Publishes three machine-wide memory figures per call: the summed averaged memory of every
 * process in AllProcess, the summed averaged private bytes, and the physical RAM size. RAM is read
 * once through WMI in the constructor and reused on every publish. Nothing is published when the
 * option is off, and this type takes no threshold.
 */
using GarleVik.Log;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Database.Models;
using TalvaNor.Remote;
using System.Management;

namespace TalvaNor.Metrics;

public class ProcessMetricsMemoryAll : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;
    private double totalRam;
    /// <summary>
    /// Serves as the divisor in both size steps, so the two divisions together turn bytes into
    /// units of 1024 × 1024 bytes.
    /// </summary>
    private const int MB = 1024;

    public ProcessMetricsMemoryAll(Monitor.Monitor monitor, string activeUser, ILogger logger) :
        base(logger)
    {
        _monitor = (ProcessMonitor)monitor;
        // getRAMsize has already divided by 1024 once, so this second division gives bytes /
        // 1048576. Example: 17179869184 bytes → 16777216 → 16384. Only the first step is rounded.
        totalRam = getRAMsize() / MB;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmMemoryUsageGb)
            return;
        
        decimal memoryUsageAll = 0;
        decimal privateBytesUsageAll = 0;

        foreach (var p in _monitor.AllProcess)
        {
            var memory = p.MemoryUsage / p._processAvgUtil.CounterMemory;
            // Private bytes use their own sample counter, separate from CounterMemory.
            var privateBytes = p.MemoryUsagePrivate / p._processAvgUtil.CounterMemoryPrivate;

            memoryUsageAll += memory;
            privateBytesUsageAll += privateBytes;
            
        }
        
        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_all,
            MetricType = MetricType.processes,
            ApplicationName = ResourceTotalName,
            Value = (double)memoryUsageAll,
            ResourceMetric = ResourceMetric.Total,
            Timestamp = timestamp
        });
        
        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_all,
            MetricType = MetricType.processes,
            ApplicationName = "Total Private Bytes",
            Value = (double)privateBytesUsageAll,
            ResourceMetric = ResourceMetric.Total,
            Timestamp = timestamp
        });
        
        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_all,
            MetricType = MetricType.processes,
            ApplicationName = "Total computer RAM",
            Value = totalRam,
            ResourceMetric = ResourceMetric.Total,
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
    /// Queries the Win32_ComputerSystem WMI class. With several instances the last one's value is
    /// kept, and with none the result is 0.
    /// </summary>
    private static double getRAMsize()
    {
        using ManagementClass computerSystem = new ManagementClass("Win32_ComputerSystem");
        using ManagementObjectCollection instances = computerSystem.GetInstances();

        double totalPhysicalMemory = 0;
        foreach (ManagementObject item in instances)
        {
            // TotalPhysicalMemory is reported in bytes, so this divides it by 1024 and rounds to a
            // whole number.
            totalPhysicalMemory =
                Math.Round(Convert.ToDouble(item.Properties["TotalPhysicalMemory"].Value) / MB, 0);
        }

        return totalPhysicalMemory;
    }
}
