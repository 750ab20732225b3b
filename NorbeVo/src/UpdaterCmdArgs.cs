/*
 * Declares the updater's command-line options with their defaults, which Program registers on the
 * root command and reads back in its handler; UpdaterTaskOptions holds the same values as plain
 * settable properties.
 */
using System.CommandLine;
using GarleVik.Configuration.Installer;
using NorbeVo.Mode;
using Newtonsoft.Json;

namespace NorbeVo
{
  public class UpdaterCmdArgs
  {
    /// <summary>
    /// No default, so the value is null when --installer is absent.
    /// </summary>
    public Option<string> InstallerNameOption { get; } =
      new("--installer", "ZenveRaAi installer path");

    public Option<UpdateMode> UpdateModeOption { get; } =
      new("--mode", () => UpdateMode.ComponentUpdate, "Update mode");

    public Option<string> ServiceNameOption { get; } =
      new("--serviceName", () => "BelsaVik", "Pelvator supervisor service name");

    /// <summary>
    /// The custom parser deserializes the option's first token as JSON; false keeps it from running
    /// when the option is absent, so the value is then null.
    /// </summary>
    public Option<InstallerConfiguration?> ConfigurationJsonOption { get; } =
      new("--config", result => JsonConvert.DeserializeObject<InstallerConfiguration>(result.Tokens[0].Value), false, "Installer configuration");

    /// <summary>
    /// Defaults to 5007, and being uint, negative values fail at parse time.
    /// </summary>
    public Option<uint> PubPortOption { get; } =
      new("--pub-port", () => 5007, "Message publishing port");

    public Option<bool> ReportVersionOption { get; } =
      new("--report-version", "Connect to supervisor and report version");

    public Option<string> QueueHostOption { get; } =
      new("--queue-host", () => "127.0.0.1", "Event queue bind address");

    public Option<bool> RegisterTaskOption { get; } =
      new("--register-task", () => false, "Only register task");

    public Option<string> LoginOption { get; } =
      new("--login", () => "", "Service user login");

    public Option<string> PasswordOption { get; } =
      new("--password", () => "", "Service user password");
    /// <summary>
    /// Bound to the --create-tasks flag; Program uses it to decide whether the loop continues after
    /// task registration.
    /// </summary>
    public Option<bool> RegisterTasksIfNeededOption { get; } =
      new("--create-tasks", () => false, "Register tasks if needed");
    
  }

  public class UpdaterTaskOptions
  {
    public string InstallerName { get; set; }
    public UpdateMode UpdateMode { get; set; }
    public InstallerConfiguration? ConfigurationJson { get; set; }
    public uint PubPort { get; set; }
    public string QueueHost { get; set; }
    public bool RegisterTask { get; set; }
    public bool RegisterTasksIfNeeded { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public bool CreateTasks { get; set; }

  }
}
