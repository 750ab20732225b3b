/*
 * Publishes network round-trip times. Update runs the wrapped NetworkLatencyMonitor only while
 * AgentMonitor.NetworkLatency is set. Publish reads the monitor's static result map and emits one
 * metric per measured address. Because those results are static, Publish still sends the last
 * stored values in cycles where Update skipped measuring.
 */
using GarleVik.Log;
using TalvaNor.Monitor;
using TalvaNor.Monitor.Hardware;
using TalvaNor.Remote;
using TalvaNor.Database.Models;
using TalvaNor.Pusher;

namespace TalvaNor.Metrics;

public class NetworkLatencyMetrics : VictoriaBaseMetrics
{
    private readonly NetworkLatencyMonitor _monitor; 
    public NetworkLatencyMetrics(Monitor.Monitor monitor , string activeUser, ILogger logger): base(logger)
    {

        _monitor = (NetworkLatencyMonitor) monitor;
        
    }

    public override void Update()
    {
        if (AgentMonitor.NetworkLatency)
        {
            _monitor.Update();
        }
    }

    public override void Publish(double timestamp)
    {

        if (!AgentMonitor.HmOptions.EnableHmNetworkUsageRound) { return; }
        
        // This is a static call, so it reads results shared by every NetworkLatencyMonitor
        // instance rather than only those of _monitor.
        var networkInfo = NetworkLatencyMonitor.getResult();

        if (networkInfo.Count > 0)
        {
            foreach (var urlResult in networkInfo)
            {
                // Value carries the round-trip time in milliseconds, labelled by the configured
                // address string.
                var newMetricDB = new PelvatorMetricDB
                {
                    MetricName = MetricName.agent,
                    MetricType = MetricType.network_latency,
                    ApplicationName = urlResult.name,
                    ResourceMetric = ResourceMetric.Total,
                    Value = urlResult.resultRoundTrip,
                    Timestamp = timestamp
                };

                PusherSingleton.Save(newMetricDB);
            }   
        }
    }

    public override void Refresh()
    {
        
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
        // Necessary for Network Optimization, not applicable in the network latency metrics
    }
}
