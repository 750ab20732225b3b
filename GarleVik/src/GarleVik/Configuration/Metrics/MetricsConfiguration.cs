using System.Collections.Generic;
using GarleVik.Configuration.RuntimeConfiguration;
using Newtonsoft.Json;

namespace GarleVik.Configuration.Metrics
{
    /// <summary>
    /// The "metrics" section of admin_config.json.
    /// </summary>
    public class MetricsConfiguration
    {
        [JsonProperty("threshold")]
        public Threshold Threshold { get; set; } = new Threshold();

        [JsonProperty("prometheus")]
        public PrometheusConfiguration Prometheus { get; set; } = new PrometheusConfiguration();

        [JsonProperty("ignore")]
        public List<string> Ignore { get; set; } = new List<string>();

        [JsonProperty("pelvatorProcesses")]
        public PelvatorSpecific PelvatorProcesses { get; set; } = new PelvatorSpecific();
    }

    public class Threshold
    {
        [JsonProperty("cpu")]
        public int CPU { get; set; }

        [JsonProperty("memory")]
        public int Memory { get; set; }

        [JsonProperty("io")]
        public int IO { get; set; }
    }
}
