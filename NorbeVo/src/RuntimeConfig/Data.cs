using Newtonsoft.Json;

namespace NorbeVo.RuntimeConfig;
/// <summary>
/// Serialized with Newtonsoft.Json under the lowercase names "login" and "password".
/// </summary>
public class Data
{
    [JsonProperty("login")]
    public string Login { get; set; }

    [JsonProperty("password")]
    public string Password { get; set; }
}
