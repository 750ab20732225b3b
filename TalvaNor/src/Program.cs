using GarleVik.Log;
using GarleVik.Utils;
using TalvaNor.Collector;
using TalvaNor.Configuration;
using TalvaNor.Metrics;
using TalvaNor.Monitor;
using TalvaNor.Monitor.Proxy;
using TalvaNor.Process;
using TalvaNor.Pusher;
using TalvaNor.Remote;

namespace TalvaNor;

/// <summary>
/// The monitor's start, run from &lt;root&gt;\periodicals\TalvaNor (it reads ../../admin_config.json and
/// keeps config.json there). It samples every sampling interval and publishes, ships and starts a
/// new window every shipping interval, asking the admin server for the parameters each time;
/// AgentMonitor ends it with exit code 1 to take new settings, and whoever starts it starts it again.
/// </summary>
public static class Program
{
    public static void Main()
    {
        PelvatorMainLogger.ConfigureLogger(Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), @"Public\PelvatorCache\logs\TalvaNor.log"));
        var logger = new PelvatorMainLogger();
        logger.Info("TalvaNor starting");
        new ProxyFileMonitor().Start();
        var configuration = ConfigurationProvider.Get();
        var interval = new HMInterval(new MonitorConfiguration { MetricsRuntimeConfiguration = configuration, Logger = logger });
        var user = interval.activeUser;
        var intervals = interval.GetIntervals();
        IntervalUtil.IntervalShippingMs = intervals.shippingInterval;
        IntervalUtil.IntervalSamplingMs = intervals.samplingInterval;
        logger.Info($"Monitoring {user}: shipping every {intervals.shippingInterval} ms, sampling every {intervals.samplingInterval} ms");

        var agent = new AgentMonitor(configuration.AdminUrl, logger);
        var enabled = agent.IsMonitorEnabled(user, out _, out _, out _, out var optimizations);
        agent.IsNetworkPerProcessMonitorEnabled(user);
        ProcStatistics.StartProcessesCollection(logger);
        var sampled = new[] { CollectorType.HwDrive, CollectorType.UserProcess }
            .Select(type => MetricsFactory.BuildCollector(type, user, configuration.GetThreshold(), logger)).ToList();
        var latency = MetricsFactory.BuildCollector(CollectorType.HwNetworkLatency, user, configuration.GetThreshold(), logger);
        var collectors = sampled.Append(latency).ToList();
        // The latency probes wait 2.5 s per address, so they run apart, every network interval (the
        // server's, read anew each second).
        new Thread(() =>
        {
            var probed = DateTime.MinValue;
            while (true)
            {
                try
                {
                    if ((DateTime.Now - probed).TotalMilliseconds >= AgentMonitor.NetworkInterval)
                    {
                        probed = DateTime.Now;
                        latency.Update();
                    }
                }
                catch (Exception e)
                {
                    logger.Error($"Network latency probes failed: {e.Message}");
                }
                Thread.Sleep(1000);
            }
        }) { IsBackground = true }.Start();

        collectors.ForEach(collector => collector.UpdateNetworkOptimizations(optimizations));
        var shipping = DateTime.Now.AddMilliseconds(IntervalUtil.IntervalShippingMs);
        while (true)
        {
            try
            {
                Thread.Sleep(IntervalUtil.IntervalSamplingMs);
                sampled.ForEach(collector => collector.Update());
                if (DateTime.Now < shipping)
                    continue;

                shipping = DateTime.Now.AddMilliseconds(IntervalUtil.IntervalShippingMs);
                if (enabled == true)
                {
                    var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    collectors.ForEach(collector => collector.Publish(timestamp));
                    PusherSingleton.Ship(configuration, logger);
                }
                collectors.ForEach(collector => collector.Refresh());
                enabled = agent.IsMonitorEnabled(user, out _, out _, out _, out optimizations);
                collectors.ForEach(collector => collector.UpdateNetworkOptimizations(optimizations));
                agent.IsNetworkPerProcessMonitorEnabled(user);
            }
            catch (Exception e)
            {
                logger.Error($"Monitoring cycle failed: {e}");
            }
        }
    }
}
