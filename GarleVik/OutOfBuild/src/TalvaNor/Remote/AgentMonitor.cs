using System;
using System.Collections.Generic;
using System.Net;
using GarleVik.Configuration;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Remote;
using GarleVik.Utils;
using TalvaNor.Collector;
using TalvaNor.Configuration;
using TalvaNor.Database.Dao;
using TalvaNor.Database.Models;

namespace TalvaNor.Remote
{
    /// <summary>
    /// Polls the admin server for a user's parameters, caches the health-metric options, and falls
    /// back to offline configuration when the call fails.
    /// </summary>
    public class AgentMonitor
    {
        private const string Endpoint = "/api/agent/parameters";
        private const string HostName = "host-name";
        private const string UserName = "user-name";
        private const string AgentVersion = "agent-version";
        private readonly string _endpoint;
        private readonly ILogger _logger;

        public HmPelvatorMetricOptions HmOptions = new HmPelvatorMetricOptions();
        /// <summary>
        /// Static, so the last seen flag is shared across instances and used to detect a change
        /// between polls.
        /// </summary>
        private static bool _networkProcessesMonitorEnabled { get; set; }

        private static bool _networkProcessesMonitorFlagChecked { get; set; }

        public AgentMonitor(string adminUrl, ILogger logger)
        {
            _endpoint = adminUrl + Endpoint;
            _logger = logger;
        }

        /// <summary>
        /// The logger stays null with this constructor, so methods that log without '?.' throw and
        /// then take their catch path.
        /// </summary>
        public AgentMonitor(string adminUrl)
        {
            _endpoint = adminUrl + Endpoint;
        }

        /// <summary>
        /// Any failure, including a failed REST call, returns false and leaves the cached flag
        /// unchanged.
        /// </summary>
        public bool IsNetworkPerProcessMonitorEnabled(string user)
        {
            try
            {
                var headers = new Dictionary<string, string>
                {
                    {HostName, Environment.MachineName},
                    {UserName, user},
                    {AgentVersion, GetAgentVersion()}
                };

                RestCaller.Call<AgentStatus>($"{_endpoint}/{user}", out var status, headers);

                // The first successful call only records the flag. A later call with a different
                // value ends the process with exit code 1, so the new setting is picked up after a
                // restart.
                if (_networkProcessesMonitorFlagChecked)
                {
                    if (_networkProcessesMonitorEnabled != status.NetworkProcessesMonitorEnabled)
                    {
                        _logger?.Info($"NetworkPorcessesMonitorEnabled changed to :  {status.NetworkProcessesMonitorEnabled}. Application EXIT!");
                        Environment.Exit(1);
                    }
                }

                _networkProcessesMonitorEnabled = status.NetworkProcessesMonitorEnabled;
                _networkProcessesMonitorFlagChecked = true;

                return status.NetworkProcessesMonitorEnabled;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores a new offline configuration and updates the interval utilities only when the
        /// server values differ from the stored ones.
        /// </summary>
        private void CheckConfig(string user, AgentStatus status)
        {
            var currentConfiguration = ConfigurationProvider.ConfigurationGetter(user);
            var newConfiguration = ConfigurationHM.TransformFromAgentStatus(status);
            if (!newConfiguration.Equals(currentConfiguration))
            {
                _logger.Info("Changes for Config preparing new offline config : " + newConfiguration.ToStringOnlyMainFields());
                ConfigurationProvider.UpdateConfigurationHM(user,newConfiguration);
                // The configuration values are stored unscaled, although the targets are named in
                // milliseconds.
                IntervalUtil.IntervalSamplingMs = newConfiguration.HmMetricsAgentDataSamplingIntervalSeconds;
                IntervalUtil.IntervalShippingMs = newConfiguration.IntervalShipping;
            } 
        }

        /// <summary>
        /// Returns the server's metrics flag when online. On any failure it returns the flag from
        /// the offline configuration, sets isOnline false and statusCode NotAcceptable, and falls
        /// back to "rest".
        /// </summary>
        public bool? IsMonitorEnabled(string user, out bool isOnline, out HttpStatusCode statusCode, out string grpcValue)
        {
            try
            {
                var headers = new Dictionary<string, string>
                {
                    {HostName, Environment.MachineName},
                    {UserName, user},
                    {AgentVersion, GetAgentVersion()}
                };

                statusCode = RestCaller.Call<AgentStatus>($"{_endpoint}/{user}", out var status, headers);
                
                // Runs before the interval check below, so the offline configuration is already
                // updated when the process exits on an interval change.
                CheckConfig(user, status);
                
                grpcValue = CheckGrpcParameter(status);
                SaveToMemory(status);
                try
                {
                    // A null or bad log level must not stop the rest of the update, so any error
                    // from it is ignored.
                    LoggerOptions.SetDebugState(status.LogLevel);
                }
                catch
                {
                }

                MetadataService.SetDefaultMetadata(user, status.MemberUuid, Environment.MachineName);

                _logger.Info($"Network Latency - set {status.EnableNetworkLatencyTest}");

                if (status.EnableNetworkLatencyTest) _logger.Info($"Network Latency is enable - addresses: {status.NetworkLatencyTestToolsAddresses}, network interval: {status.NetworkLatencyTestToolsIntervalMin}");

                if (status.EnableNetworkLatencyTest) _logger.Info($"Network Latency is enable - addresses: {status.NetworkLatencyTestToolsAddresses}, network interval: {status.NetworkLatencyTestToolsIntervalMin}");

                // Seconds are turned into milliseconds. For example, a resolved 15 s interval
                // becomes 15000.
                AgentStatusInterval.shippingIntervalStatic = IntervalUtil.ResolveShippingInterval(status.CpuMetricsAgentDataShippingIntervalSeconds, status.HmMetricsAgentDataShippingIntervalSeconds) * 1000;
                AgentStatusInterval.samplingIntervalStatic = status.HmMetricsAgentDataSamplingIntervalSeconds * 1000;
                
                // A shipping interval that differs from the current one ends the process with exit
                // code 1, so the agent restarts with the new interval.
                if (IntervalUtil.IntervalShippingMs != IntervalUtil.ResolveShippingInterval(status.CpuMetricsAgentDataShippingIntervalSeconds, status.HmMetricsAgentDataShippingIntervalSeconds) * 1000)
                {
                    _logger.Info("Changes interval restart HM");
                    Environment.Exit(1);
                }

                isOnline = true;

                return status.EnableMetricsCollection;
            }
            catch (Exception e)
            {
                _logger.Error($"Cannot fetch agent parameters [endpoint={_endpoint},user={user},error={e.Message}]");
                _logger.Info("trying to get default value from Offline Config");
                isOnline = false;
                statusCode = HttpStatusCode.NotAcceptable;
                grpcValue = "rest";

                SaveToMemory(ConfigurationProvider.ConfigurationGetter(user));
                return ConfigurationProvider.ConfigurationGetter(user).EnableMetricsCollection;
            }
        }

        /// <summary>
        /// Builds a new options object and swaps it in with one assignment, so readers never see a
        /// half-filled set.
        /// </summary>
        private void SaveToMemory(AgentStatus status)
        {
            var tempHmOptions = new HmPelvatorMetricOptions();

            tempHmOptions.EnableHmCpuUsagePercent = status.EnableHmCpuUsagePercent;
            tempHmOptions.EnableHmCpuUsagePercentPelvatorProcess = status.EnableHmCpuUsagePercentPelvatorProcess;
            tempHmOptions.EnableHmCpuUsagePercentTop = status.EnableHmCpuUsagePercentTop;
            tempHmOptions.EnableHmMemoryUsagePercent = status.EnableHmMemoryUsagePercent;
            tempHmOptions.EnableHmMemoryUsagePercentPelvatorProcess = status.EnableHmMemoryUsagePercentPelvatorProcess;
            tempHmOptions.EnableHmMemoryUsageTop = status.EnableHmMemoryUsageTop;
            tempHmOptions.EnableHmNetworkUsagePelvatorProcess = status.EnableHmNetworkUsagePelvatorProcess;
            tempHmOptions.EnableHmNetworkUsageRound = status.EnableHmNetworkUsageRound;
            tempHmOptions.EnableHmDiskUsagePercent = status.EnableHmDiskUsagePercent;
            tempHmOptions.EnableHmDiskUsageTop = status.EnableHmDiskUsageTop;
            tempHmOptions.EnableHmDiskUsageTopPelvatorProcess = status.EnableHmDiskUsageTopPelvatorProcess;
            tempHmOptions.EnableHmMemoryUsageGb = status.EnableHmMemoryUsageGb;
            tempHmOptions.EnableHmNetworkUsage = status.EnableHmNetworkUsage;
            tempHmOptions.NetworkProcessesMonitorEnabled = status.NetworkProcessesMonitorEnabled;
            tempHmOptions.EnableHmNetworkUsageTopProcesses = status.EnableHmNetworkUsageTopProcesses;

            HmOptions = tempHmOptions;
        }

        /// <summary>
        /// Returns the value of the first dynamic setting whose key contains "functionSender",
        /// otherwise "rest". A null settings map throws here.
        /// </summary>
        private string CheckGrpcParameter(AgentStatus agentStatus)
        {
            foreach (KeyValuePair<string, string> param in agentStatus.dynamicSettings)
            {
                if (param.Key.Contains("functionSender")) return param.Value;
            }

            return "rest";
        }
        
        
        /// <summary>
        /// Same mapping as the other overload, fed from the stored offline configuration.
        /// </summary>
        private void SaveToMemory(ConfigurationHM status)
        {
            var tempHmOptions = new HmPelvatorMetricOptions();

            tempHmOptions.EnableHmCpuUsagePercent = status.EnableHmCpuUsagePercent;
            tempHmOptions.EnableHmCpuUsagePercentPelvatorProcess = status.EnableHmCpuUsagePercentPelvatorProcess;
            tempHmOptions.EnableHmCpuUsagePercentTop = status.EnableHmCpuUsagePercentTop;
            tempHmOptions.EnableHmMemoryUsagePercent = status.EnableHmMemoryUsagePercent;
            tempHmOptions.EnableHmMemoryUsagePercentPelvatorProcess = status.EnableHmMemoryUsagePercentPelvatorProcess;
            tempHmOptions.EnableHmMemoryUsageTop = status.EnableHmMemoryUsageTop;
            tempHmOptions.EnableHmNetworkUsagePelvatorProcess = status.EnableHmNetworkUsagePelvatorProcess;
            tempHmOptions.EnableHmNetworkUsageRound = status.EnableHmNetworkUsageRound;
            tempHmOptions.EnableHmDiskUsagePercent = status.EnableHmDiskUsagePercent;
            tempHmOptions.EnableHmDiskUsageTop = status.EnableHmDiskUsageTop;
            tempHmOptions.EnableHmDiskUsageTopPelvatorProcess = status.EnableHmDiskUsageTopPelvatorProcess;
            tempHmOptions.EnableHmMemoryUsageGb = status.EnableHmMemoryUsageGb;
            tempHmOptions.EnableHmNetworkUsage = status.EnableHmNetworkUsage;
            tempHmOptions.NetworkProcessesMonitorEnabled = status.NetworkProcessesMonitorEnabled;
            tempHmOptions.EnableHmNetworkUsageTopProcesses = status.EnableHmNetworkUsageTopProcesses;

            HmOptions = tempHmOptions;
        }

        private string GetAgentVersion()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                return version.Remove(version.LastIndexOf('.'));
            }
            catch (Exception e)
            {
                _logger.Error("Unable to GetAgentVersion " + e.Message);
                return string.Empty;
            }
        }
    }
}
