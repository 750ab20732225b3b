using Newtonsoft.Json;

namespace TalvaNor.Configuration
{
    /// <summary>
    ///     Helps parse prometheus connection element from input argument.
    /// </summary>
    public class PrometheusConfiguration
    {
        /// <summary>
        /// Defaults used when the input JSON leaves endpoint or job out; present keys override
        /// them.
        /// </summary>
        public PrometheusConfiguration()
        {
            Endpoint = "pushgateway/metrics";
            Job = "pelvator-agent";
        }

        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        [JsonProperty("job")]
        public string Job { get; set; }
    }
}
