using Newtonsoft.Json;

namespace NorbeVo.Configuration;
/// <summary>
/// Key/value pair serialized as "key" and "value" with Newtonsoft.Json.
/// </summary>
public class Parameter
{
    [JsonProperty("key")]
    public string Key { get; set; }

    [JsonProperty("value")]
    public string Value { get; set; }
}
