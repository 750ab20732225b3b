using System.Collections.Generic;
using Newtonsoft.Json;
using GarleVik.Configuration.Metrics;

namespace GarleVik.Configuration.RuntimeConfiguration;

/// <summary>
/// Older layout that also carried the network section inside the same file.
/// </summary>
public class DeprecatedConfig
{
    [JsonProperty("network")]
    public Network Network { get; set; }
    [JsonProperty("generic")]
    public GenericConfiguration GenericConfiguration { get; set; }
    [JsonProperty("update")]
    public UpdateConfiguration UpdateConfiguration { get; set; }
    [JsonProperty("components")]
    public Dictionary<string, ConfigurationComponent> Components;
    [JsonProperty("metrics")]

    public MetricsConfiguration MetricsConfiguration { get; set; }
    
}
