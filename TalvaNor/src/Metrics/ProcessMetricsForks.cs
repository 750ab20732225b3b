/*
 * Saves the fork count of each filled TopForks slot, labelled by application name, under the
 * top-process metric name with the forks type. Unlike the other publishers it checks no option
 * flag, applies no threshold or sample counter, and leaves ResourceMetric unset. After the loop it
 * sets ProcStatistics.listForFork to null. The other overrides do nothing.
 */
using GarleVik.Log;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Database.Models;
using TalvaNor.Process;

namespace TalvaNor.Metrics;

/// <summary>
/// Publishes fork counts for the five processes at the head of TopForks; empty slots are skipped.
/// </summary>
public class ProcessMetricsForks : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;

    public ProcessMetricsForks(Monitor.Monitor monitor, string activeUser, ILogger logger, int threshold) :
        base(logger, threshold)
    {
        _monitor = (ProcessMonitor)monitor;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        for (var i = 0; i < ProcessMonitor.TopProcessCount; i++)
        {
            var topProcess = _monitor.TopForks[i];
            if (topProcess == null)
                continue;
            
            PusherSingleton.Save(new PelvatorMetricDB()
            {
                MetricName = MetricName.agent_top_5_process,
                MetricType = MetricType.forks,
                ApplicationName = topProcess.applicationName,
                Value = topProcess.numberOfForks,
                Timestamp = timestamp
            });
        }

        ProcStatistics.listForFork = null;
    }

    public override void Refresh()
    {
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
    }
}
