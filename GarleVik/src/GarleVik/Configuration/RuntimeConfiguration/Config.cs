using System.Collections.Generic;
using Newtonsoft.Json;
using GarleVik.Configuration.Metrics;

namespace GarleVik.Configuration.RuntimeConfiguration;

public class Config
{
    /// <summary>
    /// Sections start non-null so a fresh Config can be serialized as a usable default file.
    /// </summary>
    public Config()
    {
        GenericConfiguration = new GenericConfiguration();
        UpdateConfiguration = new UpdateConfiguration();
        MetricsConfiguration = new MetricsConfiguration();
    }

    [JsonProperty("generic")]
    public GenericConfiguration GenericConfiguration { get; set; }
    [JsonProperty("update")]
    public UpdateConfiguration UpdateConfiguration { get; set; }
    /// <summary>
    /// Components is a field with no initializer, so it stays null unless the JSON supplies it.
    /// </summary>
    [JsonProperty("components")]

    public Dictionary<string, ConfigurationComponent> Components;
    [JsonProperty("metrics")]
    public MetricsConfiguration MetricsConfiguration { get; set; }
}
