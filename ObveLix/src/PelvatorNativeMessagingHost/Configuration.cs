namespace PelvatorNativeMessagingHost;

using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The configuration the agent pushes for the extension; every field is passed on as it came.
/// </summary>
public class Configuration
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();

    public JObject GetJObject() => JObject.FromObject(this);
}
