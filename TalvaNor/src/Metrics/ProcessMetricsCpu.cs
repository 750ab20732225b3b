/*
 * Publishes CPU usage for the processes the monitor lists in PelvatorSpecific: one record per
 * process under ResourceMetric.top, then one Total record. Each value is the process's CPU counter
 * divided by its sample counter, capped at 100. Nothing is saved when the matching option is off.
 * The threshold passed in is never compared, and the other overrides do nothing.
 */
using GarleVik.Log;
using TalvaNor.Database.Models;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Remote;

namespace TalvaNor.Metrics;

public class ProcessMetricsCpu : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;

    public ProcessMetricsCpu(Monitor.Monitor monitor, string activeUser, ILogger logger, int threshold) : base(logger, threshold)
    {
        _monitor = (ProcessMonitor)monitor;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmCpuUsagePercentPelvatorProcess)
            return;
        
        decimal cpuUsage = 0;

        foreach (var p in _monitor.PelvatorSpecific)
        {
            // Example: CPUUsage 150 with CounterCpu 3 gives 50. CPUUsage 360 over 3 gives 120,
            // which is saved as 100.
            double cpuUsagePercent = (double)p.CPUUsage / (double)p._processAvgUtil.CounterCpu;
            if (cpuUsagePercent > 100) cpuUsagePercent = 100;
            
            // The total adds the uncapped quotient, so a process above 100 adds its full value
            // before the total itself is capped below.
            cpuUsage += p.CPUUsage / p._processAvgUtil.CounterCpu;
            
            PusherSingleton.Save(new PelvatorMetricDB
            {
                MetricName = MetricName.agent_pelvator_process,
                MetricType = MetricType.cpu,
                ApplicationName = p.name,
                Value = cpuUsagePercent,
                Timestamp = timestamp,
                ResourceMetric = ResourceMetric.top
            });
        }

        // With no processes the total stays 0, and a Total record is still saved.
        if (cpuUsage > 100)
        {
            cpuUsage = 100;
        }

        PusherSingleton.Save(new PelvatorMetricDB
        {
            MetricName = MetricName.agent_pelvator_process,
            MetricType = MetricType.cpu,
            ApplicationName = ResourceTotalName,
            Value = (double)cpuUsage,
            Timestamp = timestamp,
            ResourceMetric = ResourceMetric.Total
        });
    }

    public override void Refresh()
    {
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
    }
}
