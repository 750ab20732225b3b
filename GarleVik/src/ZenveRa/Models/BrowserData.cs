using Newtonsoft.Json;
using System.Collections.Generic;

namespace ZenveRa.Models
{
    /// <summary>
    /// One browser entry: the browser name and its list of XPath strings, bound to the "browser"
    /// and "xpath" JSON keys.
    /// </summary>
    public class BrowserData
    {
        [JsonProperty("browser")] public string browser;

        [JsonProperty("xpath")] public List<string> xpath;
    }
}
