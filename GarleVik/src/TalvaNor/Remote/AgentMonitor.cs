using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using GarleVik.Configuration;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Remote;
using GarleVik.Utils;
using TalvaNor.Collector;
using TalvaNor.Configuration;
using TalvaNor.Database.Models;

namespace TalvaNor.Remote
{
    /// <summary>
    /// The one who decides if metrics agent is enabled and provide parameters
    /// </summary>
    public class AgentMonitor
    {
        /// <summary>
        /// Network-latency settings shared process-wide and overwritten on every successful fetch.
        /// </summary>
        public static bool NetworkLatency { get; set; } = false;
        public static string[] NetworkAddresses { get; set; }
        public static int NetworkInterval { get; set; }

        private const string Endpoint = "/api/agent/parameters";
        private const string HostName = "host-name";
        private const string UserName = "user-name";
        private const string AgentVersion = "agent-version";

        private readonly string _endpoint;

        private readonly ILogger _logger;


        private static bool _networkProcessesMonitorEnabled { get; set; } = false;
        private static bool _networkProcessesMonitorFlagChecked { get; set; } = false;
        public static HmPelvatorMetricOptions HmOptions { get; set; }

        /// <summary>
        /// Only this constructor sets the logger and the default HmOptions; with the other one the
        /// logger stays null, so _logger calls not guarded by ?. will throw.
        /// </summary>
        public AgentMonitor(string adminUrl, ILogger logger)
        {
            _endpoint = adminUrl + Endpoint;
            _logger = logger;
            // Default latency interval of 15 minutes in milliseconds: 15*60*1000 = 900000.
            NetworkInterval = 15*60*1000;
            HmOptions = new HmPelvatorMetricOptions();
        }
        public AgentMonitor(string adminUrl)
        {
            _endpoint = adminUrl + Endpoint;
            NetworkInterval = 15 * 60 * 1000;
        }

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

                RestCaller.Call(_endpoint + "/" + user, out AgentStatus result, headers);
                // After the first successful check, any change in this flag ends the process with
                // exit code 1, so it can be started again with the new value.
                if (_networkProcessesMonitorFlagChecked && _networkProcessesMonitorEnabled != result.NetworkProcessesMonitorEnabled)
                {
                    _logger?.Info($"NetworkPorcessesMonitorEnabled changed to :  {result.NetworkProcessesMonitorEnabled}. Application EXIT!");
                    Environment.Exit(1);
                }
                _networkProcessesMonitorEnabled = result.NetworkProcessesMonitorEnabled;
                _networkProcessesMonitorFlagChecked = true;
                return result.NetworkProcessesMonitorEnabled;
            }
            catch (Exception e)
            {
                // Any failure, including a failed REST call, reports the per-process network
                // monitor as disabled.
                return false;
            }
        }

        /// <summary>
        /// Stores a new offline config only when the fetched one differs, and then also applies the
        /// new intervals.
        /// </summary>
        private void CheckConfig(string user, AgentStatus status)
        {
            ConfigurationHM currentHm = ConfigurationProvider.ConfigurationGetter(user);
            ConfigurationHM responseHm = ConfigurationHM.TransformFromAgentStatus(status);

            if (!responseHm.Equals(currentHm))
            {
                _logger.Info("Changes for Config preparing new offline config : "+ responseHm.ToStringOnlyMainFields());

                ConfigurationProvider.UpdateConfigurationHM(user, responseHm);
                
                // The offline config keeps sampling in seconds; the running loop takes it in ms. The
                // shipping interval is left to the restart check in IsMonitorEnabled.
                IntervalUtil.IntervalSamplingMs = responseHm.HmMetricsAgentDataSamplingIntervalSeconds * 1000;
            }
        }

        /// <summary>
        /// Returns the metrics-enabled flag from the server, or from the offline config when the
        /// fetch fails, and fills the out values either way.
        /// </summary>
        public bool? IsMonitorEnabled(string user, out bool isOnline, out HttpStatusCode statusCode, out String grpcValue, out bool enableFunctionSendingOptimizations)
        {
            enableFunctionSendingOptimizations = false;
            try
            {
                var headers = new Dictionary<string, string>
                {
                    { HostName, Environment.MachineName },
                    {UserName, user},
                    {AgentVersion, GetAgentVersion()}
                };

                statusCode = RestCaller.Call(_endpoint + "/" + user, out AgentStatus result, headers);

                NetworkLatency = result.EnableNetworkLatencyTest;
                // A null address string from the server throws here, which sends the whole call
                // into the offline fallback.
                NetworkAddresses = result.NetworkLatencyTestToolsAddresses.Split(';');
                //timer interval is in miliseconds so I need to multiply NetworkLatencyTestToolsIntervalMin by 60 and 1000 
                NetworkInterval = result.NetworkLatencyTestToolsIntervalMin * 60 * 1000;

                // CheckConfig leaves IntervalUtil.IntervalShippingMs, the running interval, for the
                // restart check below.
                CheckConfig(user, result);

                grpcValue = CheckGrpcParameter(result);

                SaveToMemory(result);

                // An unreadable log level leaves DebugState as it was instead of failing the
                // fetch.
                try
                {
                    LoggerOptions.SetDebugState(result.LogLevel);
                }
                catch
                {
                }

                try
                {
                    var dynamicSettings = result.dynamicSettings;
                    if (dynamicSettings != null)
                    {
                        foreach (var item in dynamicSettings)
                        {
                            // Matching is by substring, so any key that contains this name is
                            // taken, and the last such key wins. A value that cannot be parsed
                            // gives false.
                            if (item.Key.Contains("enableFunctionSendingOptimizations"))
                            {
                                Boolean.TryParse(item.Value, out enableFunctionSendingOptimizations);
                            }
                        }
                    }
                }
                catch
                {
                    enableFunctionSendingOptimizations = false;
                }

                MetadataService.SetDefaultMetadata(user, result.MemberUuid, Environment.MachineName);

                _logger.Info($"Network Latency - set {result.EnableNetworkLatencyTest}");
                if (result.EnableNetworkLatencyTest)
                {
                    _logger.Info($"Network Latency is enable - addresses: {result.NetworkLatencyTestToolsAddresses}, network interval: {result.NetworkLatencyTestToolsIntervalMin}");
                }
                if (result.EnableNetworkLatencyTest)
                {
                    _logger.Info($"Network Latency is enable - addresses: {result.NetworkLatencyTestToolsAddresses}, network interval: {result.NetworkLatencyTestToolsIntervalMin}");
                }

                // Stored in ms, e.g. a resolved 30 s gives 30000.
                AgentStatusInterval.shippingIntervalStatic = IntervalUtil.ResolveShippingInterval(result.CpuMetricsAgentDataShippingIntervalSeconds, result.HmMetricsAgentDataShippingIntervalSeconds) * 1000;
                AgentStatusInterval.samplingIntervalStatic = result.HmMetricsAgentDataSamplingIntervalSeconds * 1000;

                // A shipping interval that differs from the resolved one exits with code 1 so the
                // process can restart with the new interval.
                if (IntervalUtil.IntervalShippingMs != IntervalUtil.ResolveShippingInterval(result.CpuMetricsAgentDataShippingIntervalSeconds, result.HmMetricsAgentDataShippingIntervalSeconds) * 1000)
                {
                    _logger.Info("Changes interval restart HM");
                    Environment.Exit(1);
                }
                isOnline = true;
                return result.EnableMetricsCollection;
            }
            catch (Exception e)
            {
                _logger.Error($"Cannot fetch agent parameters [endpoint={_endpoint},user={user},error={e.Message}]");
                _logger.Info("trying to get default value from Offline Config");
                isOnline = false;
                statusCode = HttpStatusCode.NotAcceptable;
                grpcValue = "rest";
                // Offline path: the health-metric options and the return value both come from the
                // stored config for this user, and the transport is forced to "rest".
                SaveToMemory(ConfigurationProvider.ConfigurationGetter(user));

                return ConfigurationProvider.ConfigurationGetter(user).EnableMetricsCollection;
            }
        }

        private void SaveToMemory(AgentStatus status)
        {
            HmOptions = new HmPelvatorMetricOptions
            {
                EnableHmCpuUsagePercent = status.EnableHmCpuUsagePercent,
                EnableHmCpuUsagePercentPelvatorProcess = status.EnableHmCpuUsagePercentPelvatorProcess,
                EnableHmCpuUsagePercentTop = status.EnableHmCpuUsagePercentTop,
                EnableHmMemoryUsagePercent = status.EnableHmMemoryUsagePercent,
                EnableHmMemoryUsagePercentPelvatorProcess = status.EnableHmMemoryUsagePercentPelvatorProcess,
                EnableHmMemoryUsageTop = status.EnableHmMemoryUsageTop,
                EnableHmNetworkUsagePelvatorProcess = status.EnableHmNetworkUsagePelvatorProcess,
                EnableHmNetworkUsageRound = status.EnableHmNetworkUsageRound,
                EnableHmDiskUsagePercent = status.EnableHmDiskUsagePercent,
                EnableHmDiskUsageTop = status.EnableHmDiskUsageTop,
                EnableHmDiskUsageTopPelvatorProcess = status.EnableHmDiskUsageTopPelvatorProcess,
                EnableHmMemoryUsageGb = status.EnableHmMemoryUsageGb,
                EnableHmNetworkUsage = status.EnableHmNetworkUsage,
                NetworkProcessesMonitorEnabled = status.NetworkProcessesMonitorEnabled,
                EnableHmNetworkUsageTopProcesses = status.EnableHmNetworkUsageTopProcesses
            };
        }

        /// <summary>
        /// Returns the value of the first dynamic setting whose key contains "functionSender", and
        /// "rest" when there is no such setting.
        /// </summary>
        private String CheckGrpcParameter(AgentStatus agentStatus)
        {
            if (agentStatus.dynamicSettings == null)
            {
                return "rest";
            }
            foreach (var item in agentStatus.dynamicSettings)
            {
                if (item.Key.Contains("functionSender"))
                {
                    return item.Value;
                }
            }
            return "rest";
        }

        private void SaveToMemory(ConfigurationHM status)
        {
            HmOptions = new HmPelvatorMetricOptions
            {
                EnableHmCpuUsagePercent = status.EnableHmCpuUsagePercent,
                EnableHmCpuUsagePercentPelvatorProcess = status.EnableHmCpuUsagePercentPelvatorProcess,
                EnableHmCpuUsagePercentTop = status.EnableHmCpuUsagePercentTop,
                EnableHmMemoryUsagePercent = status.EnableHmMemoryUsagePercent,
                EnableHmMemoryUsagePercentPelvatorProcess = status.EnableHmMemoryUsagePercentPelvatorProcess,
                EnableHmMemoryUsageTop = status.EnableHmMemoryUsageTop,
                EnableHmNetworkUsagePelvatorProcess = status.EnableHmNetworkUsagePelvatorProcess,
                EnableHmNetworkUsageRound = status.EnableHmNetworkUsageRound,
                EnableHmDiskUsagePercent = status.EnableHmDiskUsagePercent,
                EnableHmDiskUsageTop = status.EnableHmDiskUsageTop,
                EnableHmDiskUsageTopPelvatorProcess = status.EnableHmDiskUsageTopPelvatorProcess,
                EnableHmMemoryUsageGb = status.EnableHmMemoryUsageGb,
                EnableHmNetworkUsage = status.EnableHmNetworkUsage,
                NetworkProcessesMonitorEnabled = status.NetworkProcessesMonitorEnabled,
                EnableHmNetworkUsageTopProcesses = status.EnableHmNetworkUsageTopProcesses
            };
        }

        private string GetAgentVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                return version.Remove(version.LastIndexOf('.'));
            }
            catch (Exception e)
            {
                _logger.Error("Unable to GetAgentVersion " + e.Message);
                // An empty version is still sent in the request headers.
                return string.Empty;
            }
        }
    }
}
