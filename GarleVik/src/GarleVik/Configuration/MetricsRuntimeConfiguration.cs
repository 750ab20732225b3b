/*
 * Supplies the metrics settings the agent reads at run time. PrometheusConfiguration carries
 * JSON-bound defaults for the push endpoint and job. MetricsRuntimeConfiguration wraps a parsed
 * Config and the admin network settings and reads through to them on each access. The one
 * exception is the metrics endpoint, which is fixed at construction.
 */
using GarleVik.Configuration.RuntimeConfiguration;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GarleVik.Configuration
{
    public class PrometheusConfiguration
    {
        public PrometheusConfiguration() {
            Endpoint = "pushgateway/metrics";
            Job = "pelvator-agent";
        }
        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        [JsonProperty("job")]
        public string Job { get; set; }
    }

    public class MetricsRuntimeConfiguration
    {
        private readonly Config _config;
        private readonly string _victoriaMetricEndpoint;
        private readonly GarleVik.Configuration.RuntimeConfiguration.Network _network;

        public MetricsRuntimeConfiguration(Config config, GarleVik.Configuration.RuntimeConfiguration.Network network)
        {
            _config = config;
            _network = network;
            // BaseUrl is read once here, so a BaseUrl of B gives B/rest-proxy/api/agent/hm even if
            // the network object later changes.
            _victoriaMetricEndpoint = network.BaseUrl + "/rest-proxy/api/agent/hm";
        }

        public string AdminUrl => _network.AdminUrl;

        public string ServerUrl => _network.ServerUrl;

        public string BaseUrl => _network.BaseUrl;

        public Metrics.Threshold GetThreshold() => _config.MetricsConfiguration.Threshold;

        public string VictoriaMetricEndpoint => _victoriaMetricEndpoint;

        public string PrometheusJob => _config.MetricsConfiguration.Prometheus.Job;

        public List<string> Ignore
        {
            get
            {
                // Returns the configuration's own list, so adding Idle here changes it for every
                // later reader. The Contains check keeps repeated reads from adding it twice.
                var ignore = _config.MetricsConfiguration.Ignore;
                if (!ignore.Contains("Idle"))
                    ignore.Add("Idle");
                return ignore;
            }
        }
        public List<string> Executables => _config.MetricsConfiguration.PelvatorProcesses.Executables;

        public List<string> Java => _config.MetricsConfiguration.PelvatorProcesses.Java;
    }
}
