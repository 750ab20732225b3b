using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarleVik.Remote
{
    /// <summary>
    /// The reply of GET {adminUrl}/api/agent/parameters/{user}: the health-metric switches and
    /// intervals set for the user.
    /// </summary>
    public class AgentStatus
    {
        public bool EnableMetricsCollection { get; set; }
        public bool EnableHmCpuUsagePercent { get; set; }
        public bool EnableHmCpuUsagePercentPelvatorProcess { get; set; }
        public bool EnableHmCpuUsagePercentTop { get; set; }
        public bool EnableHmMemoryUsagePercent { get; set; }
        public bool EnableHmMemoryUsageGb { get; set; }
        public bool EnableHmMemoryUsagePercentPelvatorProcess { get; set; }
        public bool EnableHmMemoryUsageTop { get; set; }
        public bool EnableHmDiskUsagePercent { get; set; }
        public bool EnableHmDiskUsageTop { get; set; }
        public bool EnableHmDiskUsageTopPelvatorProcess { get; set; }
        public bool EnableHmNetworkUsage { get; set; }
        public bool EnableHmNetworkUsageRound { get; set; }
        public bool EnableHmNetworkUsagePelvatorProcess { get; set; }
        public bool EnableHmNetworkUsageTopProcesses { get; set; }
        public bool NetworkProcessesMonitorEnabled { get; set; }
        public bool EnableNetworkLatencyTest { get; set; }

        [JsonProperty("networkLatencyTestToolsAddresses")]
        public string NetworkLatencyTestToolsAddresses { get; set; }

        public int NetworkLatencyTestToolsIntervalMin { get; set; }
        public int CpuMetricsAgentDataShippingIntervalSeconds { get; set; }
        public int HmMetricsAgentDataShippingIntervalSeconds { get; set; }
        public int HmMetricsAgentDataSamplingIntervalSeconds { get; set; }
        public string LogLevel { get; set; }
        public string MemberUuid { get; set; }
        public List<KeyValuePair<string, string>> dynamicSettings { get; set; }
    }
}
