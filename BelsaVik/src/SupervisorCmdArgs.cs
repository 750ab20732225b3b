/*
 * Holds the --config and --overwrite values parsed at startup.
 */
namespace BelsaVik;

public class SupervisorCmdArgs
{
    public string OverwriteConfigItems { get; set; }
    public string ConfigPath { get; set; }
}
