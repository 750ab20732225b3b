using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TalvaNor.Database.Models;

/// <summary>
/// One metric record a Publish saves: what it measures, for which application, its value and the
/// cycle's timestamp (Unix milliseconds).
/// </summary>
public class PelvatorMetricDB
{
    public MetricName MetricName { get; set; }
    public MetricType MetricType { get; set; }
    public string ApplicationName { get; set; }
    public ResourceMetric ResourceMetric { get; set; }
    public double Value { get; set; }
    public double Timestamp { get; set; }
}

[JsonConverter(typeof(StringEnumConverter))]
public enum MetricName
{
    agent,
    agent_pelvator_process,
    agent_top_5_process,
    agent_all
}

[JsonConverter(typeof(StringEnumConverter))]
public enum MetricType
{
    drive,
    network,
    network_latency,
    cpu,
    mem,
    IO,
    forks,
    processes,
    processes_percents
}

/// <summary>
/// A record that names none (the forks) is a top entry.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ResourceMetric
{
    top,
    Total,
    Other
}
