/*
 * Holds the command-line options, which UtilityConfiguration exposes through getters; LowCpuMode,
 * SimplifiedSearch and DevToolsPort stay as unparsed strings.
 */
namespace ElneNor.Configuration
{
	public class AppUtilityCmdArgs
	{
		public bool AdminMode
		{
			get; set;
		}

		public int ExecutionPeriod
		{
			get; set;
		}

		public bool Restore
		{
			get;
			set;
		}

		public uint PubPort
		{
			get;
			set;
		}

		public string QueueHost
		{
			get;
			set;
		}

		public uint SubPort
		{
			get;
			set;
		}

		public string DevToolsPort
		{
			get;
			set;
		}

		public string LowCpuMode
		{
			get;
			set;
		}

		public string SimplifiedSearch
		{
			get;
			set;
		}
	}
}
