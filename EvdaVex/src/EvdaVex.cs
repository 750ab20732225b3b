/*
 * Serves as a one-shot command-line shell for managing the PelvatorAgent. Main configures a file
 * logger, logs the assembly version split into version and attempt, parses flags with
 * System.CommandLine into the static shellArgs, and then dispatches on those flags. Apart from the
 * UAC check and the proxy setting, each flag leads to a branch that runs its action, sets exit
 * code -1 on failure, sleeps five seconds and returns, so the order of the branches decides which
 * action wins. Before most actions WaitForPreviousToFinish blocks while another copy of this
 * process runs. The private registry helpers add or remove machine-wide browser extension entries
 * for the RegisterTasks and Uninstall branches.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Diagnostics;
using System.Reflection;
using GarleVik;
using GarleVik.Log;
using GarleVik.Models;
using GarleVik.Users;
using GarleVik.Utils;
using GarleVik.Version;
using Microsoft.Win32;

namespace EvdaVex
{
    /// <summary>
    /// PELVATOR Agent Shell
    /// </summary>
    internal class EvdaVex
    {
        /// <summary>
        /// Extension ids are used as registry subkey names. The Add helpers read these fields
        /// directly, while the Remove helpers receive them as arguments from the Uninstall branch.
        /// </summary>
        private static string ChromeExtensionId = "mfjhecbpfpgaamljbngeepkpalfddabc";
        private static string EdgeExtensionId = "manadnkdekhhfjhdkgmhnpeknbanccgn";
        private static string FirefoxExtensionId = "pelvator@pelvator.ai";
        
        #region Fields

        /// <summary>
        /// Filled in only by the root command handler in Main. It stays null when the handler never
        /// runs, and Main treats that as a parse failure.
        /// </summary>
        private static ShellArgs shellArgs;

        /// <summary>
        /// Bound for WaitForPreviousToFinish. The counter is compared before it is incremented, so
        /// up to 31 waits of SingleWaitTimeMs (about 31 seconds) happen before it gives up.
        /// </summary>
        private const int MaxWaitCycles = 30;
        private const int SingleWaitTimeMs = 1000;

        #endregion

        #region Main

        /// <summary>
        /// entry point
        /// </summary>
        /// <param name="args">cmd line args</param>
        [STAThread]
        public static async Task<int> Main(string[] args)
        {
            // The log file is Public\PelvatorCache\logs\shell.log under the root returned by
            // PathUtil.GetVolumenDriveForUsersCatalog. It is configured before the logger instance
            // is created and before anything is logged.
            PelvatorMainLogger.ConfigureLogger(Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(),
                @"Public\PelvatorCache\logs\shell.log"));
            var logger = new PelvatorMainLogger();
            
            // The assembly version string is registered with VersionProvider and read back right
            // below.
            VersionProvider.Construct(Assembly.GetExecutingAssembly().GetName().Version.ToString());


            var versionRaw = VersionProvider.Version;
            var attempt = "0";
            if (!string.IsNullOrEmpty(versionRaw))
            {
                attempt = versionRaw.Substring(Math.Max(0, versionRaw.Length - 2));
                versionRaw = versionRaw.Remove(versionRaw.Length - 2);
            }

            logger.Info("EvdaVex - start");
            logger.Info($"EvdaVex version {versionRaw} attempt {attempt}");

            // Bool options are presence flags that read as false when absent. String options carry
            // a value and read as null when absent, which matters where later branches call
            // Replace or int.Parse on them.
            var pelvatorStopOption = new Option<bool>("--pelvator-stop", "Stop PelvatorAgent");
            var pelvatorStartOption = new Option<bool>("--pelvator-start", "Start PelvatorAgent");
            var pelvatorEnableTasksOption =
                new Option<bool>("--pelvator-enable-tasks", "Enable PelvatorAgent scheduled tasks");
            var pelvatorAgentDisabledOption =
                new Option<bool>("--pelvator-agent-disabled", "PelvatorAgent was disabled by user");
            var pelvatorForceStartOption =
                new Option<bool>("--pelvator-force-start", "PelvatorAgent is set to start enabled in the next pelvator-start");
            var promtailStopOption = new Option<bool>("--promtail-stop", "Stop Promtail");
            var promtailStartOption = new Option<bool>("--promtail-start", "Start Promtail");
            var uninstallOption = new Option<bool>("--uninstall", "Uninstall PelvatorAgent");
            var updateUserSpaceOption = new Option<bool>("--update-userspace", "Update User space configuration");
            var pelvatorStartNoPerfGuardOption = new Option<bool>("--pelvator-start-no-perf-guard", "Start Agent no PerfGuard");
            var bootstrapperStopOption = new Option<bool>("--bootstrapper-stop", "Stop agent -- bootstrapper");
            var pelvatorUserStopNoPerfGuardOption =
                new Option<bool>("--pelvator-user-stop-no-perf-guard", "Stop User Agent no PerfGuard");
            var updaterStopUserOption = new Option<bool>("--updater-stop-user", "Updater Stop user");
            var updaterStopOption = new Option<bool>("--updater-stop", "pelvator stop-admin space");


            var pelvatorUserStartNoPerfGuardOption =
                new Option<bool>("--pelvator-user-start-no-perf-guard", "Start User Agent no PerfGuard");
            var pelvatorStopNoPerfGuardOption = new Option<bool>("--pelvator-stop-no-perf-guard", "Stop Agent no PerfGuard");
            var forceResetOption = new Option<bool>("--force-reset", "Force reset");
            var proxyOption = new Option<bool>("--proxy", "Proxy set");
            var registerTaskOption = new Option<bool>("--register-task", "Register tasks");
            var adminUrlOption = new Option<string>("--admin-url", "Admin URL");
            var serverUrlOption = new Option<string>("--server-url", "Server URL");
            var baseUrlOption = new Option<string>("--base-url", "Base URL");
            var onlineModeOption = new Option<string>("--online-mode", "Online mode");
            var chromeExtOption = new Option<string>("--chrome-ext", "Chrome extension installation");
            var edgeExtOption = new Option<string>("--edge-ext", "Edge extension installation");
            var firefoxExtOption = new Option<string>("--firefox-ext", "Firefox extension installation");
            
            var workDirOption = new Option<string>("--work-dir", "Working directory");
            var writeLoginOption = new Option<bool>("--write-login", "Write login timestamp");
            var storageOption = new Option<string>("--storage", "Set where DeepTrace should store data");
            var uacCheckerOption = new Option<bool>("--uac-checker", "Check elevated UAC");
            // All options hang on the root command with no subcommands, so every action is
            // selected by flags on a single invocation.
            var rootCommand = new RootCommand("Command-line tool for PelvatorAgent management")
            {
                pelvatorStopOption,
                pelvatorStartOption,
                pelvatorEnableTasksOption,
                pelvatorAgentDisabledOption,
                pelvatorForceStartOption,
                promtailStopOption,
                promtailStartOption,
                uninstallOption,
                updateUserSpaceOption,
                pelvatorStartNoPerfGuardOption,
                bootstrapperStopOption,
                pelvatorUserStopNoPerfGuardOption,
                updaterStopUserOption,
                updaterStopOption,
                pelvatorUserStartNoPerfGuardOption,
                pelvatorStopNoPerfGuardOption,
                forceResetOption,
                proxyOption,
                registerTaskOption,
                adminUrlOption,
                serverUrlOption,
                baseUrlOption,
                onlineModeOption,
                chromeExtOption,
                edgeExtOption,
                firefoxExtOption,
                workDirOption,
                writeLoginOption,
                storageOption,
                uacCheckerOption
            };

            // The handler only copies parsed values into shellArgs. The actual work runs after
            // InvokeAsync returns, so the branches below can use plain returns and sleeps outside
            // the parser.
            rootCommand.SetHandler(async context =>
            {
                shellArgs = new ShellArgs
                {
                    PelvatorStop = context.ParseResult.GetValueForOption(pelvatorStopOption),
                    PelvatorStart = context.ParseResult.GetValueForOption(pelvatorStartOption),
                    PelvatorEnableTasks = context.ParseResult.GetValueForOption(pelvatorEnableTasksOption),
                    PelvatorAgentDisabled = context.ParseResult.GetValueForOption(pelvatorAgentDisabledOption),
                    PelvatorForceStart = context.ParseResult.GetValueForOption(pelvatorForceStartOption),
                    PromtailStop = context.ParseResult.GetValueForOption(promtailStopOption),
                    PromtailStart = context.ParseResult.GetValueForOption(promtailStartOption),
                    Uninstall = context.ParseResult.GetValueForOption(uninstallOption),
                    UpdateUserSpace = context.ParseResult.GetValueForOption(updateUserSpaceOption),
                    PelvatorStartNoPerfGuard = context.ParseResult.GetValueForOption(pelvatorStartNoPerfGuardOption),
                    BootstrapperStop = context.ParseResult.GetValueForOption(bootstrapperStopOption),
                    PelvatorUserStopNoPerfGuard = context.ParseResult.GetValueForOption(pelvatorUserStopNoPerfGuardOption),
                    UpdaterStopUser = context.ParseResult.GetValueForOption(updaterStopUserOption),
                    UpdaterStop = context.ParseResult.GetValueForOption(updaterStopOption),
                    PelvatorUserStartNoPerfGuard = context.ParseResult.GetValueForOption(pelvatorUserStartNoPerfGuardOption),
                    PelvatorStopNoPerfGuard = context.ParseResult.GetValueForOption(pelvatorStopNoPerfGuardOption),
                    ForceReset = context.ParseResult.GetValueForOption(forceResetOption),
                    SetProxy = context.ParseResult.GetValueForOption(proxyOption),
                    RegisterTasks = context.ParseResult.GetValueForOption(registerTaskOption),
                    AdminUrl = context.ParseResult.GetValueForOption(adminUrlOption),
                    ServerUrl = context.ParseResult.GetValueForOption(serverUrlOption),
                    BaseUrl = context.ParseResult.GetValueForOption(baseUrlOption),
                    OnlineMode = context.ParseResult.GetValueForOption(onlineModeOption),
                    ChromePluginInstall = context.ParseResult.GetValueForOption(chromeExtOption),
                    EdgePluginInstall = context.ParseResult.GetValueForOption(edgeExtOption),
                    FirefoxPluginInstall = context.ParseResult.GetValueForOption(firefoxExtOption),
                    WorkDir = context.ParseResult.GetValueForOption(workDirOption),
                    WriteLogin = context.ParseResult.GetValueForOption(writeLoginOption),
                    Storage = context.ParseResult.GetValueForOption(storageOption),
                    UacChecker = context.ParseResult.GetValueForOption(uacCheckerOption),
                };
            });

            // The result of InvokeAsync is discarded. When parsing fails or help output is
            // requested, System.CommandLine does not run the handler, and shellArgs stays null.
            await rootCommand.InvokeAsync(args);
            if (shellArgs == null)
            {
                logger.Error($"Cannot parse cmd line args: {string.Join(" ", args)}");
                // A parse failure is logged, but Main reports 0 to the caller.
                return 0;
            }

            logger.Info($"Started with {string.Join(" ", args)}");

            // The UAC check runs before every other action and can be combined with them. When the
            // process is elevated, execution simply continues to the flags below.
            if (shellArgs.UacChecker)
            {
                logger.Info($"check Uac privilege");
                if (UACHelper.UACHelper.IsElevated)
                {
                    logger.Info($"EvdaVex is elevated");
                }
                else
                {
                    logger.Info($"EvdaVex is not elevated close EvdaVex");
                    // The value returned from Main becomes the process exit code, so callers see
                    // 9069 here rather than the -1 set just above.
                    Environment.ExitCode = -1;
                    return 9069;
                }
            }

            // WriteLogin is handled before WaitForPreviousToFinish, so it never waits for other
            // running instances.
            if (shellArgs.WriteLogin)
            {
                var agentWriteLogin = new WriteLogin(logger);
                if (!agentWriteLogin.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                // Every action branch sleeps five seconds before it returns.
                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            //  if Bootstrapper-stop in progress, we must wait otherwise we will fail
            // this cause that evdaVex will wait until finish
            if (!WaitForPreviousToFinish(logger))
            {
                // On timeout or on an exception during the wait, no action runs and the process
                // exits with -1.
                Environment.ExitCode = -1;
                return Environment.ExitCode;
            }


            // From here on, each branch returns after its action. When several flags are given,
            // only the first one in this order runs, so reordering these blocks changes which
            // action wins.
            if (shellArgs.PelvatorStart)
            {
                logger.Info($"Execute {nameof(shellArgs.PelvatorStart)} command");

                var agentStart = new PelvatorStart(logger, false);
                if (!agentStart.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }
            
            // This branch logs the PelvatorStart name, but it constructs PelvatorStart with the
            // second argument set to true.
            if (shellArgs.PelvatorForceStart)
            {
                logger.Info($"Execute {nameof(shellArgs.PelvatorStart)} command");

                var agentStart = new PelvatorStart(logger, true);
                if (!agentStart.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            if (shellArgs.PelvatorEnableTasks)
            {
                logger.Info($"Execute {nameof(shellArgs.PelvatorEnableTasks)} command");

                var agentEnableTasks = new PelvatorEnableTasks(logger);
                if (!agentEnableTasks.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }
            
            if (shellArgs.PelvatorAgentDisabled)
            {
                logger.Info($"Execute {nameof(shellArgs.PelvatorAgentDisabled)} command");

                var pelvatorAgentDisabled = new PelvatorAgentDisabled(logger);
                if (!pelvatorAgentDisabled.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            if (shellArgs.PelvatorStop)
            {
                logger.Info($"Execute {nameof(shellArgs.PelvatorStop)} command");

                // PelvatorStop's four bool arguments select the variant. This plain stop passes
                // all false, the same set Uninstall uses. The no-PerfGuard, user no-PerfGuard,
                // updater-user and bootstrapper branches below pass other combinations.
                var agentStop = new PelvatorStop(logger, false, false, false, false);
                if (!agentStop.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            if (shellArgs.PromtailStop)
            {
                // Promtail start and stop use their own command classes, with the same exit-code
                // and sleep pattern.
                logger.Info($"Execute Promtail stop command");

                var promtailStop = new PromtailStop(logger);
                if (!promtailStop.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            if (shellArgs.PromtailStart)
            {
                logger.Info($"Execute Promtail start command");

                var promtailStart = new PromtailStart(logger);
                if (!promtailStart.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            if (shellArgs.PelvatorStopNoPerfGuard)
            {
                logger.Info($"Execute {nameof(shellArgs.PelvatorStopNoPerfGuard)} command");

                // Differs from the plain stop only in the last argument being true.
                var agentStop = new PelvatorStop(logger, false, false, false, true);
                if (!agentStop.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            if (shellArgs.PelvatorUserStopNoPerfGuard)
            {
                logger.Info($"Execute {nameof(shellArgs.PelvatorUserStopNoPerfGuard)} command");

                // Sets the third argument to true on top of the no-PerfGuard stop.
                var agentStop = new PelvatorStop(logger, false, false, true, true);
                if (!agentStop.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            // Either no-PerfGuard start flag runs the same PelvatorStartNoPerfGuard command.
            if (shellArgs.PelvatorStartNoPerfGuard || shellArgs.PelvatorUserStartNoPerfGuard)
            {
                logger.Info($"Execute {nameof(shellArgs.PelvatorStartNoPerfGuard)}\\{nameof(shellArgs.PelvatorUserStartNoPerfGuard)} command");

                var agentStart = new PelvatorStartNoPerfGuard(logger);
                if (!agentStart.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            if (shellArgs.UpdaterStopUser)
            {
                logger.Info($"Execute {nameof(shellArgs.UpdaterStopUser)} command");

                // Uses the same PelvatorStop class with the second and third arguments true. This
                // is not the UpdaterStop class that --updater-stop uses below.
                var updaterStopUser = new PelvatorStop(logger, false, true, true, false);
                if (!updaterStopUser.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }
            
            if (shellArgs.UpdaterStop)
            {
                logger.Info($"Execute {nameof(shellArgs.UpdaterStop)} command");

                // --updater-stop runs a separate UpdaterStop command rather than a PelvatorStop
                // variant.
                var updaterStop = new UpdaterStop(logger);
                if (!updaterStop.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }
            
            if (shellArgs.BootstrapperStop) 
            { 
                logger.Info($"Execute {nameof(shellArgs.BootstrapperStop)} command"); 
 
                // The bootstrapper stop sets only the first PelvatorStop argument.
                var bootstrapperStop = new PelvatorStop(logger, true, false, false, false); 
                if (!bootstrapperStop.Execute(null)) 
                { 
                    Environment.ExitCode = -1; 
                } 
 
                Thread.Sleep(5 * 1000); 
                return Environment.ExitCode; 
            } 
 
            // Uninstall runs every step even after a failure. Each failed checked step sets -1,
            // but the later steps still run.
            if (shellArgs.Uninstall)
            {
                var workDir = string.Empty;
                // --work-dir is optional here. Quotes are stripped, so "\"C:\Agent\"" becomes
                // C:\Agent. Without it, workDir stays empty and admin space removal is skipped
                // further down.
                if (shellArgs.WorkDir != null)
                {
                    workDir = shellArgs.WorkDir.Replace("\"", string.Empty);
                }

                // Machine-wide registry entries are removed first. Each helper catches and logs
                // its own errors, so a missing key does not stop the uninstall.
                RemoveChromePluginFromRegistry(ChromeExtensionId, logger);
                RemoveEdgePluginFromRegistry(EdgeExtensionId, logger);
                RemoveFirefoxPluginFromRegistry(FirefoxExtensionId, logger);
                
                // Uninstall and remove plugins
                var sessionUserMonitor = new TerminalSessionUserMonitor(logger);
                var loggedUsers = sessionUserMonitor.GetActiveSessionUsers();
                
                // Only Chrome and Edge are uninstalled for each active session user. Firefox is
                // handled only through the registry call above.
                foreach (var loggedUser in loggedUsers)
                {
                    PluginUninstaller.UninstallUserPlugin(BrowserEnum.Chrome, loggedUser);
                    PluginUninstaller.UninstallUserPlugin(BrowserEnum.Edge, loggedUser);
                }

                logger.Info($"Execute {nameof(shellArgs.Uninstall)} command");

                // Stop PELVATOR
                var agentStop = new PelvatorStop(logger, false, false, false, false);
                // A failed stop sets -1 but does not prevent the cleanup below.
                if (!agentStop.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                // Admin tasks are removed through the same PelvatorStop instance, after the stop
                // attempt.
                agentStop.RemoveAdminTasks();

                var userSpaceManager = new UserSpaceManager(logger);
                var adminSpaceManager = new AdminSpaceManager(logger);

                // PelvatorRestore, KillExtensionHost and CleanChromeRegistryForUsers do not affect
                // the exit code. Only RemoveClient, RemoveCache and RemoveAdminSpace can set -1.
                userSpaceManager.PelvatorRestore();

                if (!userSpaceManager.RemoveClient())
                {
                    Environment.ExitCode = -1;
                }

                if (!adminSpaceManager.RemoveCache())
                {
                    Environment.ExitCode = -1;
                }

                // The && short-circuits, so RemoveAdminSpace is called only when a work dir was
                // given.
                if (workDir != string.Empty && !adminSpaceManager.RemoveAdminSpace(workDir))
                {
                    Environment.ExitCode = -1;
                }

                userSpaceManager.KillExtensionHost();

                userSpaceManager.CleanChromeRegistryForUsers();

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            if (shellArgs.UpdateUserSpace)
            {
                // --work-dir must be given here. If it is absent, WorkDir is null and Replace
                // throws outside any try, ending Main with an unhandled exception.
                var workDir = shellArgs.WorkDir.Replace("\"", string.Empty);

                logger.Info($"Execute update command:[workdir={workDir}]");

                var userSpaceManager = new UserSpaceManager(logger);

                if (!userSpaceManager.UpdateUrl(workDir))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            // SetProxy has no return. After writing or deleting the proxy file, execution falls
            // through to the ForceReset and RegisterTasks checks, and ends with 0 if neither is
            // set.
            if (shellArgs.SetProxy)
            {
                try
                {
                    logger.Info("Check proxy setting");
                    // When a proxy is in use, its address and port are written through
                    // JsonUtils.SimpleWrite. Otherwise, and on any exception during detection or
                    // writing, JsonUtils.DeleteIfExist is called so no earlier proxy file remains.
                    if (ProxyHelper.connectingThroughProxy())
                    {
                        PelvatorWebProxy proxy = ProxyHelper.GetProxy();
                        logger.Info($"Print proxy configuration : {proxy.Ip}, {proxy.Port}");
                        var model = new PelvatorProxy(proxy.Ip, proxy.Port);
                        JsonUtils.SimpleWrite(model);
                    }
                    else
                    {
                        JsonUtils.DeleteIfExist();
                    }
                }
                catch (Exception)
                {
                    JsonUtils.DeleteIfExist();
                }
            }

            if (shellArgs.ForceReset)
            {
                // Same null precondition for --work-dir as the user-space update. ForceReset is
                // the only command whose Execute receives the work dir; the others are passed
                // null.
                string workDir = shellArgs.WorkDir.Replace("\"", string.Empty);

                logger.Info($"Execute forceRestart command:[workdir={workDir}]");

                var forceReset = new ForceReset(logger);
                if (!forceReset.Execute(workDir))
                {
                    Environment.ExitCode = -1;
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            // A task registration failure sets -1, but the browser extension steps still run.
            // Those steps never change the exit code, because each catches and logs its own
            // errors.
            if (shellArgs.RegisterTasks)
            {
                logger.Info($"Execute register tasks");

                var registerTask = new ScheduledTaskManager(logger);
                if (!registerTask.Execute(null))
                {
                    Environment.ExitCode = -1;
                }

                // PLUGINS
                try
                {
                    logger.Info($"Information about chrome plugin argument {shellArgs.ChromePluginInstall}");

                    // int.Parse throws on a missing (null) or non-numeric value, and the catch
                    // logs it and skips Chrome. Only a value that parses to 1 registers, e.g.
                    // "--chrome-ext 1" or "01"; "0" or "2" do nothing. Each browser has its own
                    // try, so a Chrome failure does not skip Edge or Firefox.
                    if (int.Parse(shellArgs.ChromePluginInstall) == 1)
                    {
                        // WorkDir is read only after the value parses to 1. A missing work dir
                        // then throws inside the try and is logged.
                        var workDir = shellArgs.WorkDir.Replace("\"", string.Empty);

                        logger.Info($"Wordir path : {workDir}");

                        AddChromePluginToRegistry(workDir, logger);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(
                        $"Exception with  Register task CA and plugin register {ex.Message}, {ex.StackTrace}");
                }

                // EDGE PLUGINS
                try
                {
                    logger.Info($"Information about edge plugin argument {shellArgs.EdgePluginInstall}");

                    // Same parsing rules as the Chrome step, applied to --edge-ext.
                    if (int.Parse(shellArgs.EdgePluginInstall) == 1)
                    {
                        var workDir = shellArgs.WorkDir.Replace("\"", string.Empty);

                        logger.Info($"Wordir path : {workDir}");

                        AddEdgePluginToRegistry(workDir, logger);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(
                        $"Exception with  Register task CA and plugin register {ex.Message}, {ex.StackTrace}");
                }
                
                // FIREFOX PLUGINS
                try
                {
                    logger.Info($"Information about firefox plugin argument {shellArgs.FirefoxPluginInstall}");

                    // Same parsing rules as the Chrome step, applied to --firefox-ext.
                    if (int.Parse(shellArgs.FirefoxPluginInstall) == 1)
                    {
                        var workDir = shellArgs.WorkDir.Replace("\"", string.Empty);

                        logger.Info($"Wordir path : {workDir}");

                        AddFirefoxPluginToRegistry(workDir, logger);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(
                        $"Exception with  Register task CA and plugin register {ex.Message}, {ex.StackTrace}");
                }

                Thread.Sleep(5 * 1000);
                return Environment.ExitCode;
            }

            return 0;
        }

        #endregion

        /// <summary>
        /// CreateSubKey opens or creates
        /// HKLM\SOFTWARE\Wow6432Node\Google\Chrome\Extensions\&lt;id&gt; and sets the string values
        /// path and version. For workdir C:\Agent, the path becomes
        /// C:\Agent\Plugins\PELVATOR-ai.crx. Writing under HKLM needs elevation, and any exception,
        /// including access denied, is logged and swallowed.
        /// </summary>
        private static void AddChromePluginToRegistry(string workdir, ILogger logger)
        {
            try
            {
                var pathToFetchFrom = workdir + "\\Plugins\\PELVATOR-ai.crx";
                // The version value is a fixed literal and is not derived from the assembly
                // version read in Main.
                var version = "2025.3.101";
                var subkey =
                    $"SOFTWARE\\Wow6432Node\\Google\\Chrome\\Extensions\\{ChromeExtensionId}";
                using (var newKey = Registry.LocalMachine.CreateSubKey(subkey))
                {
                    // The null-conditional calls skip the writes when CreateSubKey returns null
                    // instead of a key.
                    newKey?.SetValue("path", pathToFetchFrom, RegistryValueKind.String);
                    newKey?.SetValue("version", version, RegistryValueKind.String);
                }

                logger.Info($"Success plugin register.");
            }
            catch (Exception ex)
            {
                logger.Error($"Issue for registry plugin  " + ex.Message + " , and stack " + ex.StackTrace);
            }
        }
        
        /// <summary>
        /// This is the Edge counterpart of AddChromePluginToRegistry. It uses the Edge extension id and
        /// its own .crx file.
        /// </summary>
        private static void AddEdgePluginToRegistry(string workdir, ILogger logger)
        {
            try
            {
                // Uses the same key layout as the Chrome method, under Microsoft\Edge\Extensions,
                // and points at PELVATOR-ai-edge.crx in the work dir's Plugins folder.
                var pathToFetchFrom = workdir + "\\Plugins\\PELVATOR-ai-edge.crx";
                var version = "2025.3.101";
                var subkey =
                    $"SOFTWARE\\Wow6432Node\\Microsoft\\Edge\\Extensions\\{EdgeExtensionId}";
                using (var newKey = Registry.LocalMachine.CreateSubKey(subkey))
                {
                    newKey?.SetValue("path", pathToFetchFrom, RegistryValueKind.String);
                    newKey?.SetValue("version", version, RegistryValueKind.String);
                }

                logger.Info($"Success plugin register.");
            }
            catch (Exception ex)
            {
                logger.Error($"Issue for registry plugin  " + ex.Message + " , and stack " + ex.StackTrace);
            }
        }
        
        /// <summary>
        /// Firefox counterpart of the Chrome and Edge helpers. It writes path and version under
        /// Mozilla\Firefox\Extensions\&lt;id&gt;, points at an .xpi file and uses its own version
        /// literal.
        /// </summary>
        private static void AddFirefoxPluginToRegistry(string workdir, ILogger logger)
        {
            try
            {
                var pathToFetchFrom = workdir + "\\Plugins\\PELVATOR-ai-firefox.xpi";
                var version = "2024.6.2";
                var subkey =
                    $"SOFTWARE\\Wow6432Node\\Mozilla\\Firefox\\Extensions\\{FirefoxExtensionId}";
                using (var newKey = Registry.LocalMachine.CreateSubKey(subkey))
                {
                    newKey?.SetValue("path", pathToFetchFrom, RegistryValueKind.String);
                    newKey?.SetValue("version", version, RegistryValueKind.String);
                }

                logger.Info($"Success plugin register.");
            }
            catch (Exception ex)
            {
                logger.Error($"Issue for registry plugin  " + ex.Message + " , and stack " + ex.StackTrace);
            }
        }
        
        /// <summary>
        /// DeleteSubKey(string) throws when the key does not exist or still has subkeys. Both cases
        /// are caught and logged as errors, so on a machine without the entry the log shows an
        /// error while the uninstall continues.
        /// </summary>
        private static void RemoveChromePluginFromRegistry(string extensionId, ILogger logger)
        {
            try
            {
                var subkey = $@"SOFTWARE\Wow6432Node\Google\Chrome\Extensions\{extensionId}";
                Registry.LocalMachine.DeleteSubKey(subkey);

                logger.Info("Success plugin removed from registry.");
            }
            catch (Exception ex)
            {
                logger.Error($"Issue removing plugin from registry: {ex.Message}, StackTrace: {ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// Deletes the Edge extension key under Microsoft\Edge\Extensions, with the same
        /// catch-and-log handling as the Chrome removal.
        /// </summary>
        private static void RemoveEdgePluginFromRegistry(string extensionId, ILogger logger)
        {
            try
            {
                var subkey = $@"SOFTWARE\Wow6432Node\Microsoft\Edge\Extensions\{extensionId}";
                Registry.LocalMachine.DeleteSubKey(subkey);

                logger.Info("Success plugin removed from registry.");
            }
            catch (Exception ex)
            {
                logger.Error($"Issue removing plugin from registry: {ex.Message}, StackTrace: {ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// Deletes a key named by the id under Mozilla\NativeMessagingHosts, with the same
        /// catch-and-log handling as the other removals.
        /// </summary>
        private static void RemoveFirefoxPluginFromRegistry(string extensionId, ILogger logger)
        {
            try
            {
                var subkey = $@"SOFTWARE\Wow6432Node\Mozilla\NativeMessagingHosts\{extensionId}";
                Registry.LocalMachine.DeleteSubKey(subkey);

                logger.Info("Success plugin removed from registry.");
            }
            catch (Exception ex)
            {
                logger.Error($"Issue removing plugin from registry: {ex.Message}, StackTrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Counts processes whose name equals the entry assembly's file name without extension; a
        /// count above 1 means another copy besides this one is running. Returns true as soon as
        /// this is the only copy, and false on timeout or on any exception. With another copy
        /// stuck, the counter goes from 1 to 31 with a sleep after each step, and the check after
        /// the 31st sleep returns false.
        /// </summary>
        private static bool WaitForPreviousToFinish(ILogger logger)
        {
            var waitingCounter = 0;
            try
            {
                // Process names carry no extension, which is why the assembly file name is
                // stripped of its extension before the lookup.
                while (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location))
                           .Length > 1)
                {
                    if (waitingCounter > MaxWaitCycles)
                    {
                        logger.Error($"Max wait time exceeded abandon command");
                        return false;
                    }

                    waitingCounter++;
                    logger.Info($"Previous evdavex execution is in progress wait [counter = {waitingCounter}]");
                    Thread.Sleep(SingleWaitTimeMs);
                }
            }
            catch (Exception e)
            {
                logger.Error($"Exception during wait for previous to finish {e.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds an option from a name and description, the same as the direct Option&lt;T&gt;
        /// constructions in Main.
        /// </summary>
        private static Option<T> CreateOption<T>(string name, string description)
        {
            return new Option<T>(name, description);
        }
    }
}
