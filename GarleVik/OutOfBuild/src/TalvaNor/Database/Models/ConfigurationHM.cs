using System;
using GarleVik.Configuration;
using GarleVik.Remote;
using GarleVik.Utils;
using TalvaNor.Collector;
using Newtonsoft.Json;

namespace TalvaNor.Database.Models
{
    /// <summary>
    /// Per-user health-metric settings stored as offline configuration. Equality is used to decide
    /// whether a server update changes anything.
    /// </summary>
    public class ConfigurationHM
    {
        public bool EnableMetricsCollection { get; set; }
        public bool EnableHmCpuUsagePercent { get; set; }
        public bool EnableHmCpuUsagePercentPelvatorProcess { get; set; }
        public bool EnableHmCpuUsagePercentTop { get; set; }
        public bool EnableHmMemoryUsagePercent { get; set; }
        public bool EnableHmMemoryUsageGb { get; set; }
        public bool EnableHmMemoryUsagePercentPelvatorProcess { get; set; }
        public bool EnableHmMemoryUsageTop { get; set; }
        public bool EnableHmDiskUsageTopPelvatorProcess { get; set; }
        public int NetworkLatencyTestToolsIntervalMin { get; set; }
        public string NetworkLatencyTestToolsAddresses { get; set; }
        public bool NetworkProcessesMonitorEnabled { get; set; }
        public bool EnableHmDiskUsagePercent { get; set; }
        public bool EnableHmDiskUsageTop { get; set; }
        public bool EnableHmNetworkUsage { get; set; }
        public bool EnableHmNetworkUsageRound { get; set; }
        public bool EnableHmNetworkUsagePelvatorProcess { get; set; }
        public bool EnableHmNetworkUsageTopProcesses { get; set; }
        public int IntervalShipping { get; set; }
        public int HmMetricsAgentDataSamplingIntervalSeconds { get; set; }
        public MetricProvider MetricProvider = MetricProvider.VICTORIA;
        public string LogLevel= "";

        public string[] GetNetworkLatencyAddressesAsList()
        {
            // Throws when the addresses are null. An empty string gives one empty entry.
            return NetworkLatencyTestToolsAddresses.Split(';');
        }
        
        public MetricProvider GetProvider()
        {
            return MetricProvider;
        }
        
        
        /// <summary>
        /// Maps the server status to a stored configuration. The shipping interval is resolved from
        /// the CPU and HM values.
        /// </summary>
        public static ConfigurationHM TransformFromAgentStatus(AgentStatus status)
        {
            return new ConfigurationHM
            {
                LogLevel = status.LogLevel,
                MetricProvider = MetricProvider.VICTORIA,
                EnableMetricsCollection = status.EnableMetricsCollection,
                EnableHmCpuUsagePercent = status.EnableHmCpuUsagePercent,
                EnableHmCpuUsagePercentPelvatorProcess = status.EnableHmCpuUsagePercentPelvatorProcess,
                EnableHmCpuUsagePercentTop = status.EnableHmCpuUsagePercentTop,
                EnableHmMemoryUsagePercent = status.EnableHmMemoryUsagePercent,
                EnableHmMemoryUsageGb = status.EnableHmMemoryUsageGb,
                EnableHmMemoryUsagePercentPelvatorProcess = status.EnableHmMemoryUsagePercentPelvatorProcess,
                EnableHmMemoryUsageTop = status.EnableHmMemoryUsageTop,
                EnableHmDiskUsageTopPelvatorProcess = status.EnableHmDiskUsageTopPelvatorProcess,
                NetworkLatencyTestToolsIntervalMin = status.NetworkLatencyTestToolsIntervalMin*60*1000,
                NetworkLatencyTestToolsAddresses = status.NetworkLatencyTestToolsAddresses,
                NetworkProcessesMonitorEnabled = status.NetworkProcessesMonitorEnabled,
                EnableHmDiskUsagePercent = status.EnableHmDiskUsagePercent,
                EnableHmDiskUsageTop = status.EnableHmDiskUsageTop,
                EnableHmNetworkUsage = status.EnableHmNetworkUsage,
                EnableHmNetworkUsageRound = status.EnableHmNetworkUsageRound,
                EnableHmNetworkUsagePelvatorProcess = status.EnableHmNetworkUsagePelvatorProcess,
                EnableHmNetworkUsageTopProcesses = status.EnableHmNetworkUsageTopProcesses,
                HmMetricsAgentDataSamplingIntervalSeconds = status.HmMetricsAgentDataSamplingIntervalSeconds,
                IntervalShipping = IntervalUtil.ResolveShippingInterval(status.CpuMetricsAgentDataShippingIntervalSeconds,status.HmMetricsAgentDataShippingIntervalSeconds)
            };
        }

        /// <summary>
        /// Fallback values. Metrics collection is off, and flags not set here stay false.
        /// </summary>
        public static ConfigurationHM Default()
        {
            return new ConfigurationHM
            {
                LogLevel = "INFO",
                EnableMetricsCollection = false,
                MetricProvider = MetricProvider.VICTORIA,
                EnableHmCpuUsagePercent = true,
                EnableHmCpuUsagePercentPelvatorProcess = true,
                EnableHmCpuUsagePercentTop = true,
                EnableHmMemoryUsagePercent = true,
                EnableHmMemoryUsageGb = true,
                EnableHmMemoryUsagePercentPelvatorProcess = true,
                EnableHmMemoryUsageTop = true,
                EnableHmDiskUsageTopPelvatorProcess = true,
                NetworkLatencyTestToolsIntervalMin = 10,
                NetworkLatencyTestToolsAddresses = String.Empty,
                EnableHmNetworkUsagePelvatorProcess = true,
                IntervalShipping = 15,
                HmMetricsAgentDataSamplingIntervalSeconds = 15
            };
        }
        
        /// <summary>
        /// Equal only to an object of exactly the same runtime type with the same field values.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ConfigurationHM) obj);
        }

        /// <summary>
        /// Uses the same fields as Equals; EnableHmNetworkUsage is left out of both, so a change to
        /// it alone does not count as a change.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            hashCode.Add(LogLevel);
            hashCode.Add((int) MetricProvider);
            hashCode.Add(EnableMetricsCollection);
            hashCode.Add(EnableHmCpuUsagePercent);
            hashCode.Add(EnableHmCpuUsagePercentPelvatorProcess);
            hashCode.Add(EnableHmCpuUsagePercentTop);
            hashCode.Add(EnableHmMemoryUsagePercent);
            hashCode.Add(EnableHmMemoryUsageGb);
            hashCode.Add(EnableHmMemoryUsagePercentPelvatorProcess);
            hashCode.Add(EnableHmMemoryUsageTop);
            hashCode.Add(EnableHmDiskUsageTopPelvatorProcess);
            hashCode.Add(NetworkLatencyTestToolsIntervalMin);
            hashCode.Add(NetworkLatencyTestToolsAddresses);
            hashCode.Add(NetworkProcessesMonitorEnabled);
            hashCode.Add(EnableHmDiskUsagePercent);
            hashCode.Add(EnableHmDiskUsageTop);
            hashCode.Add(EnableHmNetworkUsageRound);
            hashCode.Add(EnableHmNetworkUsagePelvatorProcess);
            hashCode.Add(EnableHmNetworkUsageTopProcesses);
            hashCode.Add(IntervalShipping);
            hashCode.Add(HmMetricsAgentDataSamplingIntervalSeconds);
            return hashCode.ToHashCode();
        }

        protected bool Equals(ConfigurationHM other)
        {
            return LogLevel == other.LogLevel && MetricProvider == other.MetricProvider &&
                   EnableMetricsCollection == other.EnableMetricsCollection &&
                   EnableHmCpuUsagePercent == other.EnableHmCpuUsagePercent &&
                   EnableHmCpuUsagePercentPelvatorProcess == other.EnableHmCpuUsagePercentPelvatorProcess &&
                   EnableHmCpuUsagePercentTop == other.EnableHmCpuUsagePercentTop &&
                   EnableHmMemoryUsagePercent == other.EnableHmMemoryUsagePercent &&
                   EnableHmMemoryUsageGb == other.EnableHmMemoryUsageGb &&
                   EnableHmMemoryUsagePercentPelvatorProcess == other.EnableHmMemoryUsagePercentPelvatorProcess &&
                   EnableHmMemoryUsageTop == other.EnableHmMemoryUsageTop &&
                   EnableHmDiskUsageTopPelvatorProcess == other.EnableHmDiskUsageTopPelvatorProcess &&
                   NetworkLatencyTestToolsIntervalMin == other.NetworkLatencyTestToolsIntervalMin &&
                   NetworkLatencyTestToolsAddresses == other.NetworkLatencyTestToolsAddresses &&
                   NetworkProcessesMonitorEnabled == other.NetworkProcessesMonitorEnabled &&
                   EnableHmDiskUsagePercent == other.EnableHmDiskUsagePercent &&
                   EnableHmDiskUsageTop == other.EnableHmDiskUsageTop &&
                   EnableHmNetworkUsageRound == other.EnableHmNetworkUsageRound &&
                   EnableHmNetworkUsagePelvatorProcess == other.EnableHmNetworkUsagePelvatorProcess &&
                   EnableHmNetworkUsageTopProcesses == other.EnableHmNetworkUsageTopProcesses &&
                   IntervalShipping == other.IntervalShipping && HmMetricsAgentDataSamplingIntervalSeconds == other.HmMetricsAgentDataSamplingIntervalSeconds;
        }

        /// <summary>
        /// Used for logging. Note that the last two fields are printed without a comma between
        /// them.
        /// </summary>
        public string ToStringOnlyMainFields()
        {
            return $"EnableMetricsCollection: {EnableMetricsCollection}," +
                   $"EnableHmCpuUsagePercent: {EnableHmCpuUsagePercent}," +
                   $"EnableHmCpuUsagePercentPelvatorProcess: {EnableHmCpuUsagePercentPelvatorProcess}," +
                   $"EnableHmCpuUsagePercentTop: {EnableHmCpuUsagePercentTop}," +
                   $"EnableHmMemoryUsagePercent: {EnableHmMemoryUsagePercent}," +
                   $"EnableHmMemoryUsageGb: {EnableHmMemoryUsageGb}," +
                   $"EnableHmMemoryUsagePercentPelvatorProcess: {EnableHmMemoryUsagePercentPelvatorProcess}," +
                   $"EnableHmMemoryUsageTop: {EnableHmMemoryUsageTop}," +
                   $"EnableHmDiskUsageTopPelvatorProcess: {EnableHmDiskUsageTopPelvatorProcess}," +
                   $"NetworkLatencyTestToolsIntervalMin: {NetworkLatencyTestToolsIntervalMin}," +
                   "NetworkLatencyTestToolsAddresses: " + NetworkLatencyTestToolsAddresses + "," +
                   $"NetworkProcessesMonitorEnabled: {NetworkProcessesMonitorEnabled}," +
                   $"EnableHmDiskUsagePercent: {EnableHmDiskUsagePercent}," +
                   $"EnableHmDiskUsageTop: {EnableHmDiskUsageTop}," +
                   $"EnableHmNetworkUsageRound: {EnableHmNetworkUsageRound}," +
                   $"EnableHmNetworkUsagePelvatorProcess: {EnableHmNetworkUsagePelvatorProcess}" +
                   $"EnableHmNetworkUsageTopProcesses: {EnableHmNetworkUsageTopProcesses}";
        }
    }
}
