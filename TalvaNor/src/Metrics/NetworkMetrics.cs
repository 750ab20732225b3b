/*
 * Reports one network total per publish. It takes every process the ProcessMonitor returns as
 * having network activity, divides each I/O counter by its sample counter and by 1024, sums the
 * results and saves the sum under the Total label. Publishing does nothing when the network-usage
 * option is off. Update refreshes the shared monitor, and Refresh and UpdateNetworkOptimizations
 * do nothing.
 */
using GarleVik.Log;
using TalvaNor.Database.Models;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Remote;

namespace TalvaNor.Metrics;

public class NetworkMetrics : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;

    public NetworkMetrics(Monitor.Monitor monitor, string activeUser, ILogger logger) :base(logger)
    {
        // The cast throws InvalidCastException if any other Monitor subtype is passed, and
        // activeUser is not kept.
        _monitor = (ProcessMonitor)monitor;
    }

    public override void Update()
    {
        // ProcessMetrics does not forward Update to its children, so inside ProcessMetrics the
        // monitor is updated only by ProcessMetrics.Update.
        _monitor.Update();
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmNetworkUsage)
            return;
        
        decimal networkUsage = 0;
        
        foreach (var p in _monitor.GetAllProcessWithNetwork())
        {
            // Example: IOUsage 204800 over CounterIo 100 gives 2048, and dividing by 1024 gives 2.
            var cIo = p.IOUsage / p._processAvgUtil.CounterIo / 1024;
            
            networkUsage += cIo;
        }

        PusherSingleton.Save(new PelvatorMetricDB
        {
            MetricName = MetricName.agent,
            MetricType = MetricType.network,
            ApplicationName = ResourceTotalName,
            ResourceMetric = ResourceMetric.Total,
            Value = (double)networkUsage,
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
