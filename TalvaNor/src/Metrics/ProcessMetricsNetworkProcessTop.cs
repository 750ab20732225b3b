/*
 * Publishes network usage for the monitor's TopNetwork slots along with a total and a remainder.
 * It uses the same scaling as NetworkMetrics: the I/O counter divided by its sample counter and by
 * 1024. The total adds only positive values from every process with network activity. Each top
 * entry whose raw counter exceeds the threshold is saved and subtracted from the total to give
 * Other. Nothing is published when the option is off.
 */
using GarleVik.Log;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Database.Models;
using TalvaNor.Remote;

namespace TalvaNor.Metrics;

public class ProcessMetricsNetworkProcessTop : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;
    private readonly ILogger _logger;

    public ProcessMetricsNetworkProcessTop(Monitor.Monitor monitor, string activeUser, ILogger logger, int threshold) : base(logger, threshold)
    {
        _monitor = (ProcessMonitor)monitor;
        _logger = logger;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmNetworkUsageTopProcesses)
            return;
        
        decimal networkUsageAll = 0;
        
        foreach (var p in _monitor.GetAllProcessWithNetwork())
        {
            var cIo = p.IOUsage / p._processAvgUtil.CounterIo / 1024;
            
            // Zero and negative values are left out, so the total never drops below 0.
            if (cIo > 0)
            {
                networkUsageAll += cIo;
            }
        }
        
        var netUsage = 0.0;

        // A null slot means fewer processes than TopProcessCount were ranked.
        for (var i = 0; i < ProcessMonitor.TopProcessCount; i++)
        {
            var topProcess = _monitor.TopNetwork[i];

            if (topProcess == null)
                continue;

            decimal networkUsage = topProcess.IOUsage / topProcess._processAvgUtil.CounterIo / 1024;
            
            // Compares raw I/O with the threshold, unlike the averaged value that is saved; entries
            // at or below it are neither saved nor subtracted and so remain in the remainder.
            if (topProcess.IOUsage <= _threshold)
                continue;
            
            netUsage += (double)networkUsage;
            
            PusherSingleton.Save(new PelvatorMetricDB()
            {
                MetricName = MetricName.agent_top_5_process,
                MetricType = MetricType.network,
                ApplicationName = topProcess.name,
                ResourceMetric = ResourceMetric.top,
                Value = (double)networkUsage,
                Timestamp = timestamp
            });
        }
        
        // Example: total 12 with saved entries 5 and 3 gives Other 4. Other is floored at 0 when
        // the saved entries exceed the total.
        var other = (double)networkUsageAll - netUsage;
        if (other < 0) other = 0;

        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_top_5_process,
            MetricType = MetricType.network,
            ApplicationName = ResourceTotalName,
            ResourceMetric = ResourceMetric.Total,
            Value = (double)networkUsageAll,
            Timestamp = timestamp
        });
        
        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_top_5_process,
            MetricType = MetricType.network,
            ApplicationName = OtherTotalName,
            ResourceMetric = ResourceMetric.Other,
            Value = other,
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
