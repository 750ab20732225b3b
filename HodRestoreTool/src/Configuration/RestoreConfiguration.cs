/*
 * Declares a configuration type that adds nothing to its base.
 */
using GarleVik.Configuration;

namespace HodRestoreTool.Configuration
{
	public class RestoreConfiguration : AssemblyLogConfiguration
	{
	}
}
