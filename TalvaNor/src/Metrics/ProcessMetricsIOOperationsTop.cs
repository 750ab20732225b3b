/*
 * Publishes disk I/O for the monitor's TopIO slots together with a machine total and a remainder.
 * The total sums the averaged I/O of every process in AllProcess. Each top entry whose averaged
 * value exceeds the IO threshold is saved and added to allTopUsage. Then a Total record is
 * written, plus an Other record equal to the total minus the saved entries. Nothing is published
 * when the option is off, and no value is capped.
 */
using GarleVik.Log;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Database.Models;
using TalvaNor.Remote;

namespace TalvaNor.Metrics;

public class ProcessMetricsIOOperationsTop : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;

    public ProcessMetricsIOOperationsTop(Monitor.Monitor monitor, string activeUser, ILogger logger, int threshold) :
        base(logger, threshold)
    {
        _monitor = (ProcessMonitor)monitor;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmDiskUsageTop)
            return;
        
        decimal ioUsageAll = 0;
        double allTopUsage = 0;

        foreach (var p in _monitor.AllProcess)
        {
            var cIo = p.IOUsage / p._processAvgUtil.CounterIo;
            
            ioUsageAll += cIo;
        }

        // Reads indexes 0 to 4; null slots are skipped.
        for (var i = 0; i < ProcessMonitor.TopProcessCount; i++)
        {
            var topProcess = _monitor.TopIO[i];
            if (topProcess == null)
                continue;

            var cIo = topProcess.IOUsage / topProcess._processAvgUtil.CounterIo;
            // The threshold is compared with the averaged value, whereas the network top publisher
            // compares the raw counter.
            if (cIo <= _threshold)
                continue;

            allTopUsage += (double)cIo;
            
            PusherSingleton.Save(new PelvatorMetricDB()
            {
                MetricName = MetricName.agent_top_5_process,
                MetricType = MetricType.IO,
                ApplicationName = topProcess.name,
                Value = (double)cIo,
                ResourceMetric = ResourceMetric.top,
                Timestamp = timestamp
            });
        }
        
        // Example: total 40 with saved entries 25 and 10 gives Other 5. Entries skipped by the
        // threshold stay in Other, and Other is floored at 0 when the saved entries exceed the
        // total.
        var other = (double)ioUsageAll - allTopUsage;
        
        if (other < 0) other = 0;

        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_top_5_process,
            MetricType = MetricType.IO,
            ApplicationName = ResourceTotalName,
            Value = (double)ioUsageAll,
            ResourceMetric = ResourceMetric.Total,
            Timestamp = timestamp
        });
        
        PusherSingleton.Save(new PelvatorMetricDB()
        {
            MetricName = MetricName.agent_top_5_process,
            MetricType = MetricType.IO,
            ApplicationName = OtherTotalName,
            Value = other,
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
