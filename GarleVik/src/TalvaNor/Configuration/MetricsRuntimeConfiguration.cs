/*
 * Wraps the admin Config and Network settings into the values the metrics code reads. The
 * Prometheus endpoint is built once in the constructor; for example, BaseUrl "B" gives
 * "B/rest-proxy/api/agent/hm". The other getters read through to the wrapped objects on every
 * access.
 */
using System.Collections.Generic;
using GarleVik.Configuration;
using GarleVik.Configuration.RuntimeConfiguration;

namespace TalvaNor.Configuration
{
    public class MetricsRuntimeConfiguration
    {
        private readonly Config _config;
        private readonly string _prometheusEndpoint;
        private readonly GarleVik.Configuration.RuntimeConfiguration.Network _network;

        public MetricsRuntimeConfiguration(Config config, GarleVik.Configuration.RuntimeConfiguration.Network network)
        {
            _config = config;
            _network = network;
            // network must not be null, because its BaseUrl is read here.
            _prometheusEndpoint = network.BaseUrl + "/rest-proxy/api/agent/hm";
        }

        public string AdminUrl => _network.AdminUrl;
        public string ServerUrl => _network.ServerUrl;
        public string BaseUrl => _network.BaseUrl;

        public GarleVik.Configuration.Metrics.Threshold GetThreshold()
        {
            return _config.MetricsConfiguration.Threshold;
        }

        public string PrometheusEndpoint => _prometheusEndpoint;

        public string PrometheusJob => _config.MetricsConfiguration.Prometheus.Job;

        public List<string> Ignore
        {
            get
            {
                // Adds "Idle" to the list taken from the configuration before returning it.
                var ignored = _config.MetricsConfiguration.Ignore;
                ignored.Add("Idle");
                return ignored;
            }
        }

        public List<string> Executables => _config.MetricsConfiguration.PelvatorProcesses.Executables;

        public List<string> Java => _config.MetricsConfiguration.PelvatorProcesses.Java;
    }
}
