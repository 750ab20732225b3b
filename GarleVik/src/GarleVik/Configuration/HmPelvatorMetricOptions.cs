namespace GarleVik.Configuration;

/// <summary>
/// Per-metric switches; every flag defaults to false, so a metric stays off unless the JSON enables
/// it.
/// </summary>
public class HmPelvatorMetricOptions
{
    public bool EnableHmCpuUsagePercent { get; set; }
    public bool EnableHmCpuUsagePercentPelvatorProcess { get; set; }
    public bool EnableHmCpuUsagePercentTop { get; set; }
    public bool EnableHmMemoryUsagePercent { get; set; }
    public bool EnableHmMemoryUsagePercentPelvatorProcess { get; set; }
    public bool EnableHmMemoryUsageTop { get; set; }
    public bool EnableHmNetworkUsagePelvatorProcess { get; set; }
    public bool EnableHmNetworkUsageRound { get; set; }
    public bool EnableHmDiskUsagePercent { get; set; }
    public bool EnableHmDiskUsageTop { get; set; }
    public bool EnableHmDiskUsageTopPelvatorProcess { get; set; }
    public bool EnableHmMemoryUsageGb { get; set; }
    public bool EnableHmNetworkUsage { get; set; }
    public bool NetworkProcessesMonitorEnabled { get; set; }
    public bool EnableHmNetworkUsageTopProcesses { get; set; }
}
