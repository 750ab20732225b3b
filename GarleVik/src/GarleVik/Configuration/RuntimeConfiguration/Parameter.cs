using Newtonsoft.Json;

namespace GarleVik.Configuration.RuntimeConfiguration;

/// <summary>
/// Key/value pair; SharedConfiguration replaces Value when it equals a marker key.
/// </summary>
public class Parameter
{
    [JsonProperty("key")]
    public string Key { get; set; }
    [JsonProperty("value")]

    public string Value { get; set; }
}
