using GarleVik.Log;
using TalvaNor.Configuration;

namespace TalvaNor.Monitor;

/// <summary>
/// What the start hands to the monitors: the runtime configuration and the logger.
/// </summary>
public class MonitorConfiguration
{
    public MetricsRuntimeConfiguration MetricsRuntimeConfiguration { get; set; }
    public ILogger Logger { get; set; }
}
