using GarleVik.Log;
using GarleVik.Utils;
using GarleVik.zmq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Pipes;

namespace ZenveRa.Models
{
    /// <summary>
    /// JSON shape of one browser entry: the browser name and its list of xpath strings.
    /// </summary>
    public class BrowserData
    {
        [JsonProperty("browser")]
        public String browser;
        [JsonProperty("xpath")]
        public List<String> xpath;
    }
}
