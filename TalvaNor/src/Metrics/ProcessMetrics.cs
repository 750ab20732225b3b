/*
 * Bundles the per-process metric publishers over one shared ProcessMonitor and fans calls out to
 * them. The constructor builds every child with the same monitor, user and logger. It passes the
 * CPU, memory or IO threshold to children that compare against one, and 0 to the network and fork
 * publishers. Publish calls each child in list order with one timestamp. Update, Refresh and
 * UpdateNetworkOptimizations go once to the shared monitor instead of to the children, so the
 * children read whatever the monitor held after its last Update.
 */
using GarleVik.Configuration.Metrics;
using GarleVik.Log;
using TalvaNor.Monitor;
using TalvaNor.Monitor.User;

namespace TalvaNor.Metrics;

public class ProcessMetrics : VictoriaBase
{
    private readonly ProcessMonitor _monitor;
    private readonly List<VictoriaBase> _metrics;

    public ProcessMetrics(Monitor.Monitor monitor, string activeUser, ILogger logger, Threshold threshold)
    {
        _monitor = (ProcessMonitor)monitor;

        // List order is publish order, and every child holds the same monitor instance, so one
        // Publish call reads one shared monitor state.
        _metrics = [
            new ProcessMetricsCpu(monitor, activeUser, logger, threshold.CPU),
            new ProcessMetricsMemory(monitor, activeUser, logger, threshold.Memory),
            
            new ProcessMetricsCpuTop(monitor, activeUser, logger, threshold.CPU),
            new ProcessMetricsMemoryTop(monitor, activeUser, logger, threshold.Memory),
            
            new ProcessMetricsNetworkProcess(monitor, activeUser, logger, 0),
            new ProcessMetricsNetworkProcessTop(monitor, activeUser, logger, 0),
            
            new ProcessMetricsForks(monitor, activeUser, logger, 0),

            new ProcessMetricsIO(monitor, activeUser, logger, threshold.IO),
            new ProcessMetricsIOOperationsTop(monitor, activeUser, logger, threshold.IO),
            
            new ProcessMetricsMemoryAll(monitor, activeUser, logger),
            new ProcessMetricsPercentsMemoryAll(monitor, activeUser, logger),
            
            new NetworkMetrics(monitor, activeUser, logger)
        ];
    }

    public override void Update()
    {
        _monitor.Update();
    }

    public override void Publish(double timestamp)
    {
        // An exception from one child propagates out of this loop, and the children after it
        // publish nothing for this timestamp.
        for (var i = 0; i < _metrics.Count; i++)
        {
            _metrics[i].Publish(timestamp);
        }
    }

    public override void Refresh()
    {
        _monitor.Refresh();
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
        _monitor.UpdateNetworkOptimizations(enableFunctionSendingOptimizations);
    }
}
