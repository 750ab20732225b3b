/*
 * JSON-mapped run settings. The static constructor builds one shared default instance: CPU
 * threshold 10, a period of 3600 seconds, and both search options on. DefaultParameters has no
 * setter, but its properties do, so changing them changes the defaults for every reader.
 */
namespace ElneNor.Configuration
{
	using Newtonsoft.Json;

	public class Configuration
	{
		static Configuration()
		{
			Configuration.DefaultParameters = new Configuration()
			{
				CpuThreshold = 10,
				CalculationPeriodSec = 3600,
				LowCpuFileSearchEnabled = true,
				SimplifiedFileSearchEnabled = true,
			};
		}

		public static Configuration DefaultParameters
		{
			get;
		}

		[JsonProperty("cpuThreshold")]
		public int CpuThreshold
		{
			get; set;
		}

		[JsonProperty("calculationPeriodSec")]
		public int CalculationPeriodSec
		{
			get; set;
		}

		[JsonProperty("lowCpuFileSearchEnabled")]
		public bool LowCpuFileSearchEnabled
		{
			get; set;
		}

		[JsonProperty("simplifiedFileSearchEnabled")]
		public bool SimplifiedFileSearchEnabled
		{
			get; set;
		}

		public override string ToString()
		{
			return string.Format("[CpuThreshold={0},CalculationPeriodSec={1}], LowCpuFileSearchEnabled={2}, SimplifiedFileSearchEnabled={3}", this.CpuThreshold, this.CalculationPeriodSec, this.LowCpuFileSearchEnabled, this.SimplifiedFileSearchEnabled);
		}
	}
}
