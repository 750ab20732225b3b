using System;
using GarleVik.Utils;
using TalvaNor.Collector;
using Newtonsoft.Json;

namespace TalvaNor.Database.Models
{
    /// <summary>
    /// Offline copy of the per-user health-metric settings, compared field by field to decide when
    /// to store and apply a new one.
    /// </summary>
    public class ConfigurationHM
    {
        public bool EnableMetricsCollection
        {
            get;
            set;
        }

        public bool EnableHmCpuUsagePercent
        {
            get;
            set;
        }

        public bool EnableHmCpuUsagePercentPelvatorProcess
        {
            get;
            set;
        }

        public bool EnableHmCpuUsagePercentTop
        {
            get;
            set;
        }

        public bool EnableHmMemoryUsagePercent
        {
            get;
            set;
        }

        public bool EnableHmMemoryUsageGb
        {
            get;
            set;
        }

        public bool EnableHmMemoryUsagePercentPelvatorProcess
        {
            get;
            set;
        }

        public bool EnableHmMemoryUsageTop
        {
            get;
            set;
        }

        public bool EnableHmDiskUsageTopPelvatorProcess
        {
            get;
            set;
        }

        public int NetworkLatencyTestToolsIntervalMin
        {
            get;
            set;
        }

        public String NetworkLatencyTestToolsAddresses
        {
            get;
            set;
        }

        public bool NetworkProcessesMonitorEnabled
        {
            get;
            set;
        }

        public bool EnableHmDiskUsagePercent
        {
            get;
            set;
        }

        public bool EnableHmDiskUsageTop
        {
            get;
            set;
        }

        public bool EnableHmNetworkUsage
        {
            get;
            set;
        }

        public bool EnableHmNetworkUsageRound
        {
            get;
            set;
        }

        public bool EnableHmNetworkUsagePelvatorProcess
        {
            get;
            set;
        }
        
        public bool EnableHmNetworkUsageTopProcesses
        {
            get;
            set;
        }

        public int IntervalShipping
        {
            get;
            set;
        }

        public int HmMetricsAgentDataSamplingIntervalSeconds
        {
            get;
            set;
        }

        /// <summary>
        /// Splitting "" gives one empty entry, not an empty array.
        /// </summary>
        public string[] GetNetworkLatencyAddressesAsList()
        {
            return NetworkLatencyTestToolsAddresses.Split(';');
        }

        public MetricProvider GetProvider()
        {
            return MetricProvider;
        }

        public static ConfigurationHM TransformFromAgentStatus(GarleVik.Remote.AgentStatus status)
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
                //Interval in SECONDS
                HmMetricsAgentDataSamplingIntervalSeconds = status.HmMetricsAgentDataSamplingIntervalSeconds,
                IntervalShipping = IntervalUtil.ResolveShippingInterval(status.CpuMetricsAgentDataShippingIntervalSeconds, status.HmMetricsAgentDataShippingIntervalSeconds)
            };
        }

        /// <summary>
        /// Fallback config: collection off, most metrics on, and 15 s for both sampling and
        /// shipping.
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
                NetworkLatencyTestToolsAddresses = "",
                EnableHmNetworkUsagePelvatorProcess = true,
                IntervalShipping = 15,
                HmMetricsAgentDataSamplingIntervalSeconds = 15
            };
        }

        public MetricProvider MetricProvider = MetricProvider.VICTORIA;

        public string LogLevel;
        public override bool Equals(Object? obj)
        {
            //Check for null and compare run-time types.
            if ((obj == null) || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                // Calls the protected typed overload, which does the field-by-field comparison.
                return (this.Equals((ConfigurationHM)obj));
            }
        }
        /// <summary>
        /// Uses the same field list as Equals, so equal configs hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(LogLevel);
            hash.Add(MetricProvider);
            hash.Add(EnableMetricsCollection);
            hash.Add(EnableHmCpuUsagePercent);
            hash.Add(EnableHmCpuUsagePercentPelvatorProcess);
            hash.Add(EnableHmCpuUsagePercentTop);
            hash.Add(EnableHmMemoryUsagePercent);
            hash.Add(EnableHmMemoryUsageGb);
            hash.Add(EnableHmMemoryUsagePercentPelvatorProcess);
            hash.Add(EnableHmMemoryUsageTop);
            hash.Add(EnableHmDiskUsageTopPelvatorProcess);
            hash.Add(NetworkLatencyTestToolsIntervalMin);
            hash.Add(NetworkLatencyTestToolsAddresses);
            hash.Add(NetworkProcessesMonitorEnabled);
            hash.Add(EnableHmDiskUsagePercent);
            hash.Add(EnableHmDiskUsageTop);
            hash.Add(EnableHmNetworkUsage);
            hash.Add(EnableHmNetworkUsageRound);
            hash.Add(EnableHmNetworkUsagePelvatorProcess);
            hash.Add(EnableHmNetworkUsageTopProcesses);
            hash.Add(IntervalShipping);
            hash.Add(HmMetricsAgentDataSamplingIntervalSeconds);
            return hash.ToHashCode();
        }

        /// <summary>
        /// Any change to this field list must also be made in GetHashCode, or equal configs can get
        /// different hashes.
        /// </summary>
        protected bool Equals(ConfigurationHM other)
        {
            return LogLevel == other.LogLevel
                && MetricProvider == other.MetricProvider
                && EnableMetricsCollection == other.EnableMetricsCollection
                && EnableHmCpuUsagePercent == other.EnableHmCpuUsagePercent
                && EnableHmCpuUsagePercentPelvatorProcess == other.EnableHmCpuUsagePercentPelvatorProcess
                && EnableHmCpuUsagePercentTop == other.EnableHmCpuUsagePercentTop
                && EnableHmMemoryUsagePercent == other.EnableHmMemoryUsagePercent
                && EnableHmMemoryUsageGb == other.EnableHmMemoryUsageGb
                && EnableHmMemoryUsagePercentPelvatorProcess == other.EnableHmMemoryUsagePercentPelvatorProcess
                && EnableHmMemoryUsageTop == other.EnableHmMemoryUsageTop
                && EnableHmDiskUsageTopPelvatorProcess == other.EnableHmDiskUsageTopPelvatorProcess
                && NetworkLatencyTestToolsIntervalMin == other.NetworkLatencyTestToolsIntervalMin
                && NetworkLatencyTestToolsAddresses == other.NetworkLatencyTestToolsAddresses
                && NetworkProcessesMonitorEnabled == other.NetworkProcessesMonitorEnabled
                && EnableHmDiskUsagePercent == other.EnableHmDiskUsagePercent
                && EnableHmDiskUsageTop == other.EnableHmDiskUsageTop
                && EnableHmNetworkUsage == other.EnableHmNetworkUsage
                && EnableHmNetworkUsageRound == other.EnableHmNetworkUsageRound
                && EnableHmNetworkUsagePelvatorProcess == other.EnableHmNetworkUsagePelvatorProcess
                && EnableHmNetworkUsageTopProcesses == other.EnableHmNetworkUsageTopProcesses
                && IntervalShipping == other.IntervalShipping
                && HmMetricsAgentDataSamplingIntervalSeconds == other.HmMetricsAgentDataSamplingIntervalSeconds;
        }

        /// <summary>
        /// Return string with only the main parameters : EnableMetricsCollection ... 
        /// </summary>
        /// <returns></returns>
        public string ToStringOnlyMainFields()
        {
            // Log-only summary that leaves out LogLevel, MetricProvider and the intervals.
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
                $"NetworkLatencyTestToolsAddresses: {NetworkLatencyTestToolsAddresses}," +
                $"NetworkProcessesMonitorEnabled: {NetworkProcessesMonitorEnabled}," +
                $"EnableHmDiskUsagePercent: {EnableHmDiskUsagePercent}," +
                $"EnableHmDiskUsageTop: {EnableHmDiskUsageTop}," +
                $"EnableHmNetworkUsageRound: {EnableHmNetworkUsageRound}," +
                $"EnableHmNetworkUsagePelvatorProcess: {EnableHmNetworkUsagePelvatorProcess}," +
                $"EnableHmNetworkUsageTopProcesses: {EnableHmNetworkUsageTopProcesses}";
        }
    }


    public class UserConfiguration
    {
        private string user;
        private ConfigurationHM configuration;
    }
}
