/*
 * Publishes memory usage for the processes in PelvatorSpecific. Each process's memory counter
 * divided by its sample counter is saved under ResourceMetric.top, and their sum is saved as a
 * Total record. Nothing is saved when the option is off. The threshold passed in is not compared,
 * and no cap is applied.
 */
using GarleVik.Log;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Database.Models;
using TalvaNor.Remote;

namespace TalvaNor.Metrics;

public class ProcessMetricsMemory : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;

    public ProcessMetricsMemory(Monitor.Monitor monitor, string activeUser, ILogger logger, int threshold) : base(logger, threshold)
    {
        _monitor = (ProcessMonitor)monitor;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmMemoryUsagePercentPelvatorProcess)
            return;
        
        decimal memoryUsageAll = 0;

        foreach (var p in _monitor.PelvatorSpecific)
        {
            // Example: MemoryUsage 3000 over CounterMemory 10 gives 300, which is saved and added
            // to the total.
            var memory = p.MemoryUsage / p._processAvgUtil.CounterMemory;

            memoryUsageAll += memory;
            
            PusherSingleton.Save(new PelvatorMetricDB()
            {
                MetricName = MetricName.agent_pelvator_process,
                MetricType = MetricType.mem,
                ApplicationName = p.name,
                Value = (double)memory,
                ResourceMetric = ResourceMetric.top,
                Timestamp = timestamp
            });
        }
        
        // With no processes a Total of 0 is still saved.
        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_pelvator_process,
            MetricType = MetricType.mem,
            ApplicationName = ResourceTotalName,
            Value = (double)memoryUsageAll,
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
}
