/*
 * Publishes CPU usage for the monitor's TopCpu slots and splits the machine total into those
 * entries and a remainder. It first sums the averaged CPU of every process in AllProcess and caps
 * the sum at 100. It then saves each top entry above the CPU threshold. Last it writes a Total
 * record and an Other record holding the total minus the saved entries. Nothing is published when
 * the option is off.
 */
using GarleVik.Log;
using TalvaNor.Database.Models;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Remote;

namespace TalvaNor.Metrics;

public class ProcessMetricsCpuTop : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;
    
    private static int iteration;

    public ProcessMetricsCpuTop(Monitor.Monitor monitor, string activeUser, ILogger logger, int threshold) : base(logger, threshold)
    {
        _monitor = (ProcessMonitor)monitor;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmCpuUsagePercentTop)
            return;
        
        decimal cpuUsageAllProcess = 0;
        double allTopUsage = 0;

        foreach (var process in _monitor.AllProcess)
        {
            // Uncapped per-process quotients are summed here, and only the sum is capped.
            var cpu = process.CPUUsage / process._processAvgUtil.CounterCpu;
            
            cpuUsageAllProcess += cpu;
        }

        if (cpuUsageAllProcess > 100)
        {
            cpuUsageAllProcess = 100;
        }

        // Reads fixed indexes 0 to 14; null slots, with fewer processes, are skipped.
        for (var i = 0; i < ProcessMonitor.TopProcessCountCpu; i++)
        {
            var topProcess = _monitor.TopCpu[i];
            if (topProcess == null)
                continue;
            
            double cpuUsagePercent= (double)topProcess.CPUUsage / (double)topProcess._processAvgUtil.CounterCpu;
            if (cpuUsagePercent > 100) cpuUsagePercent = 100;
            
            // Entries at or below the threshold are neither saved nor added to allTopUsage, so
            // their share stays in Other.
            if (cpuUsagePercent <= _threshold)
                continue;
            
            PusherSingleton.Save(new PelvatorMetricDB
            {
                MetricName = MetricName.agent_top_5_process,
                MetricType = MetricType.cpu,
                ApplicationName = topProcess.name,
                Value = cpuUsagePercent,
                Timestamp = timestamp,
                ResourceMetric = ResourceMetric.top
            });
            allTopUsage += cpuUsagePercent;
        }

        // Example: total 80 with saved top entries 30 and 20 gives Other 30. Each top entry is
        // capped at 100 on its own and the total is capped at 100 too, so the saved entries can
        // add up to more than the total. Other is then floored at 0.
        var other = (double)cpuUsageAllProcess - allTopUsage;
        
        if (other < 0) other = 0;

        PusherSingleton.Save(new PelvatorMetricDB
        {
            MetricName = MetricName.agent_top_5_process,
            MetricType = MetricType.cpu,
            ApplicationName = ResourceTotalName,
            Value = (double)cpuUsageAllProcess,
            Timestamp = timestamp,
            ResourceMetric = ResourceMetric.Total
        });
        
        PusherSingleton.Save(new PelvatorMetricDB
        {
            MetricName = MetricName.agent_top_5_process,
            MetricType = MetricType.cpu,
            ApplicationName = OtherTotalName,
            Value = other,
            Timestamp = timestamp,
            ResourceMetric = ResourceMetric.Other
        });
    }

    public override void Refresh()
    {
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
    }
}
