/*
 * Publishes memory usage for the monitor's TopMemory slots, a machine total and a remainder. The
 * total is the summed averaged memory of every process in AllProcess. Each top entry whose
 * averaged value exceeds the memory threshold is saved and added to allTopUsage. Total and Other
 * records follow, with Other being the total minus the saved entries. Nothing is published when
 * the option is off. Unlike the CPU publishers, no value is capped, and the arithmetic stays in
 * decimal until saving.
 */
using GarleVik.Log;
using TalvaNor.Database.Models;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Remote;

namespace TalvaNor.Metrics;

public class ProcessMetricsMemoryTop : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;

    public ProcessMetricsMemoryTop(Monitor.Monitor monitor, string activeUser, ILogger logger, int threshold) :
        base(logger, threshold)
    {
        _monitor = (ProcessMonitor)monitor;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmMemoryUsageTop)
            return;
        
        decimal memoryUsageAll = 0;
        decimal allTopUsage = 0;
        
        foreach (var process in _monitor.AllProcess)
        {
            var memory = process.MemoryUsage / process._processAvgUtil.CounterMemory;
            
            memoryUsageAll += memory;
        }

        // Reads indexes 0 to 4 of TopMemory; null slots are skipped.
        for (var i = 0; i < ProcessMonitor.TopProcessCount; i++)
        {
            var topProcess = _monitor.TopMemory[i];
            if (topProcess == null)
                continue;
            
            var memoryUsage = topProcess.MemoryUsage / topProcess._processAvgUtil.CounterMemory;
            
            // Entries at or below the threshold are not subtracted, so their memory remains in
            // Other.
            if (memoryUsage <= _threshold)
                continue;
            
            allTopUsage += memoryUsage;

            PusherSingleton.Save(new PelvatorMetricDB()
            {
                MetricName = MetricName.agent_top_5_process,
                MetricType = MetricType.mem,
                ApplicationName = topProcess.name,
                Value = (double)memoryUsage,
                ResourceMetric = ResourceMetric.top,
                Timestamp = timestamp
            });
        }

        // Example: total 1000 with saved entries 400 and 250 gives Other 350. Other is floored at
        // 0 if the saved entries exceed the total.
        decimal other = memoryUsageAll - allTopUsage;
        if (other < 0) other = 0;

        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_top_5_process,
            MetricType = MetricType.mem,
            ApplicationName = ResourceTotalName,
            Value = (double)memoryUsageAll,
            ResourceMetric = ResourceMetric.Total,
            Timestamp = timestamp
        });
        
        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_top_5_process,
            MetricType = MetricType.mem,
            ApplicationName = OtherTotalName,
            Value = (double)other,
            ResourceMetric = ResourceMetric.Other,
            Timestamp = timestamp
        });
    }

    public override void Refresh()
    {
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
    }
}
