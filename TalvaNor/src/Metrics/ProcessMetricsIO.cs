/*
 * Publishes disk I/O for the processes in PelvatorSpecific. Each process's I/O counter divided by
 * its sample counter is saved under ResourceMetric.top, followed by one Total record with their
 * sum. Nothing is saved when the option is off. No threshold, cap or 1024 scaling is applied here,
 * unlike the network publishers, which divide the same quotient by 1024.
 */
using GarleVik.Log;
using TalvaNor.Database.Models;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Remote;

namespace TalvaNor.Metrics;

public class ProcessMetricsIO : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;

    public ProcessMetricsIO(Monitor.Monitor monitor, string activeUser, ILogger logger, int threshold) : base(logger, threshold)
    {
        _monitor = (ProcessMonitor)monitor;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmDiskUsageTopPelvatorProcess)
            return;
        
        decimal ioUsageAll = 0;

        foreach (var p in _monitor.PelvatorSpecific)
        {
            // Example: IOUsage 500 over CounterIo 5 saves 100 and adds 100 to the total.
            var cIo = p.IOUsage / p._processAvgUtil.CounterIo;
            ioUsageAll += cIo;

            PusherSingleton.Save(new PelvatorMetricDB()
            {
                MetricName = MetricName.agent_pelvator_process,
                MetricType = MetricType.IO,
                Value = (double)cIo,
                ApplicationName = p.name,
                Timestamp = timestamp,
                ResourceMetric = ResourceMetric.top
            });
        }
        
        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_pelvator_process,
            MetricType = MetricType.IO,
            Value = (double)ioUsageAll,
            ApplicationName = ResourceTotalName,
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
