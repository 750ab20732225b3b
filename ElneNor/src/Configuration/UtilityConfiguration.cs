/*
 * Adapts the parsed command-line options to the GarleVik listener and publisher configuration
 * interfaces. Each getter reads the matching option from the stored arguments on every call, so
 * later changes to that object are seen and nothing is cached or validated here.
 */
namespace ElneNor.Configuration
{
    using GarleVik.Configuration;
    using GarleVik.Log;

    public class UtilityConfiguration : AssemblyLogConfiguration, IListenerPublisherConfiguration, IListenerConfiguration
    {
        private readonly AppUtilityCmdArgs _args;

        /// <summary>
        /// args must not be null, because every getter dereferences it.
        /// </summary>
        public UtilityConfiguration(AppUtilityCmdArgs args)
        {
            this._args = args;
        }

        public string GetChromeDebugPort()
        {
            return this._args.DevToolsPort;
        }

        public int GetExecutionPeriod()
        {
            return this._args.ExecutionPeriod;
        }

        public uint GetPublishingPort()
        {
            return this._args.PubPort;
        }

        public uint GetSubscriptionPort()
        {
            return this._args.SubPort;
        }

        public string GetQueueHost()
        {
            return this._args.QueueHost;
        }

        /// <summary>
        /// Only reports the restore flag; it performs no restore.
        /// </summary>
        public bool Restore()
        {
            return this._args.Restore;
        }

        public string GetLowCpuMode()
        {
            return this._args.LowCpuMode;
        }

        public string GetSimplifiedSearch()
        {
            return this._args.SimplifiedSearch;
        }
    }
}
