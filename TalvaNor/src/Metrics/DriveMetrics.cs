/*
 * Publishes disk usage per drive. It wraps a DriveMonitor and refreshes its readings on Update. On
 * Publish it turns each drive label's current percentage into a metric record and hands it to
 * PusherSingleton. Publish does nothing while the disk-usage option is off.
 */
using GarleVik.Log;
using TalvaNor.Monitor;
using TalvaNor.Monitor.Hardware;
using TalvaNor.Monitor.User;
using TalvaNor.Remote;
using TalvaNor.Database.Models;
using TalvaNor.Pusher;

namespace TalvaNor.Metrics;

public class DriveMetrics : VictoriaBaseMetrics
{
    private readonly DriveMonitor _monitor; 
    public DriveMetrics(Monitor.Monitor monitor , string activeUser, ILogger logger): base(logger)
    {

        // The cast throws InvalidCastException unless the factory passed in a DriveMonitor.
        _monitor = (DriveMonitor) monitor;
        
    }

    
    public override void Update()
    {
        _monitor.Update();
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmDiskUsagePercent)
        {
            return;
        }

        // Emits one record per drive label, with the label as ApplicationName and the same
        // timestamp on every record.
        foreach (var label in _monitor.Labels())
        {
            var value = _monitor.Value(label);

            var newMetricDB = new PelvatorMetricDB
            {
                MetricName = MetricName.agent,
                MetricType = MetricType.drive,
                ApplicationName = label,
                ResourceMetric = ResourceMetric.Total,
                Value = value,
                Timestamp = timestamp
            };

            PusherSingleton.Save(newMetricDB);
        }
    }

    public override void Refresh()
    {
        
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
        // Necessary for Network Optimization, not applicable in the drive metrics
    }
}
