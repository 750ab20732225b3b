/*
 * Publishes network usage for each process in the monitor's PelvatorNetwork list, one record per
 * process under ResourceMetric.top, with no total. A process is skipped when its slot is null or
 * its raw I/O counter is at or below the threshold, which ProcessMetrics passes as 0. The saved
 * value is the counter divided by its sample counter and by 1024. Nothing is published when the
 * option is off.
 */
using GarleVik.Log;
using TalvaNor.Database.Models;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;
using TalvaNor.Pusher;
using TalvaNor.Remote;

namespace TalvaNor.Metrics;

public class ProcessMetricsNetworkProcess : VictoriaBaseMetrics
{
    private readonly ProcessMonitor _monitor;
    private readonly ILogger _logger;

    public ProcessMetricsNetworkProcess(Monitor.Monitor monitor, string activeUser, ILogger logger, int threshold) : base(logger, threshold)
    {
        _monitor = (ProcessMonitor)monitor;
        _logger = logger;
    }

    public override void Update()
    {
    }

    public override void Publish(double timestamp)
    {
        if (!AgentMonitor.HmOptions.EnableHmNetworkUsagePelvatorProcess)
            return;
        
        for (var i = 0; i < _monitor.PelvatorNetwork.Count; i++)
        {
            var topProcess = _monitor.PelvatorNetwork[i];

            if (topProcess == null) continue;

            var ioUsage = topProcess.IOUsage;

            // The raw counter, not the scaled value, is compared here, so with threshold 0 only
            // processes with positive I/O are reported.
            if (ioUsage <= _threshold)
                continue;

            // Example: IOUsage 10240 over CounterIo 5 gives 2048, and dividing by 1024 gives 2.
            decimal networkUsage = ioUsage / topProcess._processAvgUtil.CounterIo / 1024;

            PusherSingleton.Save(new PelvatorMetricDB()
            {
                MetricName = MetricName.agent_pelvator_process,
                MetricType = MetricType.network,
                ApplicationName = topProcess.name,
                Value = (double)networkUsage,
                ResourceMetric = ResourceMetric.top,
                Timestamp = timestamp
            });
        }
    }

    public override void Refresh()
    {
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
    }
}
