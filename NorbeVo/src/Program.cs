/*
 * Runs the updater. Options, or the contents of args.bin when none are given, are parsed into an
 * UpdaterConfiguration, and only after that does it set up logging, quit if another instance is
 * running, and load the admin configuration. It then builds an Updater over the users that
 * UsersMonitor tracks and loops: it cleans old agent versions, refreshes active users, registers
 * scheduled tasks, prepares updates, and sleeps between cycles. The static configuration and
 * logger are set in Main before any step that reads them.
 */
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using GarleVik.Configuration;
using GarleVik.Configuration.Installer;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Log;
using GarleVik.Users;
using GarleVik.Utils;
using GarleVik.Version;
using NorbeVo.Configuration;
using NorbeVo.Registry;
using NorbeVo.Update;
using NorbeVo.Users;

namespace NorbeVo
{
  /// <summary>
  /// Updater program
  /// </summary>
  static class Program
  {
    /// <summary>
    /// Relative, so it resolves against the current working directory.
    /// </summary>
    private const string _configPath = "../../admin_config.json";
    private static PelvatorMainLogger _logger = null!;
    /// <summary>
    /// Set only by the command handler, so a non-null value means parsing succeeded and the handler
    /// ran.
    /// </summary>
    private static UpdaterConfiguration? _updaterConfiguration = null;
    
    private const string ArgsBin = "args.bin";

    /// <summary>
    /// NorbeVo main function
    /// </summary>
    /// <param name="args">Command line arguments</param>
    /// <returns></returns>
    public static async Task<int> Main(string[] args)
    {
      // Accepts a server certificate only when there are no SSL policy errors.
      ServicePointManager.ServerCertificateValidationCallback +=
        (_, _, _, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
      string[] arguments = PreArguments(args);
      UpdaterCmdArgs updaterCmdArgs = new UpdaterCmdArgs();
      RootCommand rootCommand = new RootCommand("PelvatorAgent updater tool");
      
      rootCommand.AddOption(updaterCmdArgs.InstallerNameOption);
      rootCommand.AddOption(updaterCmdArgs.UpdateModeOption);
      rootCommand.AddOption(updaterCmdArgs.ServiceNameOption);
      rootCommand.AddOption(updaterCmdArgs.ConfigurationJsonOption);
      rootCommand.AddOption(updaterCmdArgs.PubPortOption);
      rootCommand.AddOption(updaterCmdArgs.ReportVersionOption);
      rootCommand.AddOption(updaterCmdArgs.QueueHostOption);
      rootCommand.AddOption(updaterCmdArgs.RegisterTaskOption);
      rootCommand.AddOption(updaterCmdArgs.LoginOption);
      rootCommand.AddOption(updaterCmdArgs.PasswordOption);
      rootCommand.AddOption(updaterCmdArgs.RegisterTasksIfNeededOption);

      rootCommand.SetHandler(context =>
      {
        // Values are positional and must follow the order of UpdaterConfiguration's constructor
        // parameters.
        _updaterConfiguration = new UpdaterConfiguration(
          context.ParseResult.GetValueForOption(updaterCmdArgs.InstallerNameOption),
          context.ParseResult.GetValueForOption(updaterCmdArgs.UpdateModeOption),
          context.ParseResult.GetValueForOption(updaterCmdArgs.ConfigurationJsonOption),
          context.ParseResult.GetValueForOption(updaterCmdArgs.PubPortOption),
          context.ParseResult.GetValueForOption(updaterCmdArgs.QueueHostOption),
        context.ParseResult.GetValueForOption(updaterCmdArgs.RegisterTaskOption),
          context.ParseResult.GetValueForOption(updaterCmdArgs.RegisterTasksIfNeededOption));
      });

      // Must run before the main loop, which dereferences _updaterConfiguration; if the handler
      // never runs (help, version or a parse error), the program ends with the parser's exit code.
      var parseExitCode = await rootCommand.InvokeAsync(arguments, null);
      if (_updaterConfiguration == null)
      {
        return parseExitCode;
      }

      AppDomain.CurrentDomain.ProcessExit += ProcessExit!;

      // Configured before the logger is created and before the single-instance check, with a path
      // ending in updater.log.
      PelvatorMainLogger.ConfigureLogger(
        Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), "Public\\PelvatorCache\\logs\\updater.log"));
      _logger = new PelvatorMainLogger();

      if (IsUpdaterActive())
      {
        _logger.Info("Updater already started");
        return 0;
      }

      var runtimeConfig = ParseConfiguration();
      string? version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
      VersionProvider.Construct(version!);

      _logger.Info("Updater start " + VersionProvider.VersionToPrint);
      PluginInstaller.Init(_logger);

      ServicePointManager.ServerCertificateValidationCallback +=
        (_, _, _, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
      var usersMonitor = new UsersMonitor(_logger); 
      var staticNetworkConfig = PathUtil.ParseAdminStaticNetwork();
      // usersMonitor.Users returns the monitor's own list, which GetUserPathsToInstall clears and
      // refills in place each cycle rather than replacing.
      Updater updater = new Updater(runtimeConfig, staticNetworkConfig.AdminUrl, staticNetworkConfig.ServerUrl, 
        staticNetworkConfig.BaseUrl, _logger, usersMonitor.Users, staticNetworkConfig.Storage, usersMonitor);
      
      while (true)
      {
        updater.cleanAgentWithOldVersions();
        usersMonitor.GetUserPathsToInstall();

        // Once registration returns true the program exits with 0, unless --create-tasks was
        // given; in that case registration is tried on every cycle and the loop goes on.
        if (ScheduledTasks.RegisterAdminTasks(_logger, _updaterConfiguration!.GetRegisterTask(), _updaterConfiguration.GetRegisterTaskIfNeeded(), runtimeConfig) &&
            !_updaterConfiguration.GetRegisterTaskIfNeeded())
        {
          return 0;
        }

        bool successUpdate = updater.PrepareUpdate();

        _logger.Info("Updater finished");
        _logger.Info("--------------------------------------------------------------------------------------");
        // Blocks for 2 minutes (120000 ms) after a successful PrepareUpdate and for 15 minutes
        // (900000 ms) otherwise.
        Thread.Sleep(successUpdate ? 2 * 60 * 1000 : 15 * 60 * 1000);
      }
    }


    private static void ProcessExit(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// The current process is itself counted among processes named after the entry assembly file,
    /// so a count above one means another copy is running; two updaters give 2 and true.
    /// </summary>
    private static bool IsUpdaterActive()
    {
      string? currentProcName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location);
      return Process.GetProcessesByName(currentProcName!).Length > 1;
    }


    private static string[] PreArguments(string[] args)
    {
      string[] arguments = args;
      // args.bin is read only when no arguments were given; escaped quotes become plain quotes,
      // and the text is split at every whitespace character.
      if (args.Length == 0 && File.Exists(ArgsBin))
      {
        arguments = File.ReadAllText(ArgsBin).Replace("\\\"", "\"").Split();
      }
      return arguments;
    }

    private static Config ParseConfiguration()
    {
      return ConfigurationParser.Parse<Config>(_configPath);
    }
  }
}
