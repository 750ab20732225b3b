/*
 * Starts the supervisor as a per-session single instance: it parses the command line, builds an
 * Autofac container, then wires the configuration listener, tray, center service, status provider
 * and package manager together through events. Startup runs in OnStartup and then StartServices,
 * whose order matters because later objects take the listener, notification service and status
 * provider built earlier. Agent start and stop requests, remote mode changes, restart requests and
 * a WM_CLOSE message all lead either to StartComponents or StopComponents on the package manager,
 * or to CleanUp, which detaches handlers, disposes services and ends the process with
 * Environment.Exit(0).
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autofac;
using GarleVik;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Log;
using GarleVik.Models;

using GarleVik.Utils;
using GarleVik.Version;
using BelsaVik.Communication;
using BelsaVik.Communication.NamedPipes;
using BelsaVik.Configuration;
using BelsaVik.Configuration.Remote;
using BelsaVik.LogManager.Service;
using BelsaVik.Notifications.Service;
using BelsaVik.Package;
using BelsaVik.Status;
using BelsaVik.Status.Monitors;
using BelsaVik.Ui.PelvatorCenter;
using BelsaVik.Ui.Tray;

using Newtonsoft.Json;

namespace BelsaVik;

public partial class SupervisorApp
{
    private Broker _broker;
    private ServerErrorMonitor _serverErrorMonitor;
    private SupervisorConfiguration _configuration;
    private RemoteConfigurationListener _listener;
    private ILogger _logger;
    private INotificationService _notificationService;
    private IPelvatorCenterService _pelvatorCenterService;
    private ILogManagerService _logManagerService;
    private PackageManager _packageManager;
    private SystemStatusProvider _systemStatusProvider;
    private TrayController _tray;

    /// <summary>
    /// Set in StartServices and read in CleanUp to detach OnExit, so CleanUp expects StartServices
    /// to have run.
    /// </summary>
    private MessageFilter _messageFilter;

    /// <summary>
    /// Held in a field so the System.Threading.Timer stays referenced; an unreferenced timer can be
    /// collected and stop firing.
    /// </summary>
    private Timer _timer;
    /// <summary>
    /// Begins with a backslash and is joined by string concatenation, because Path.Combine would
    /// treat a rooted second part as the whole path and drop the Public folder.
    /// </summary>
    private const string AgentEnabledFilePath = @"\PelvatorCache\AgentEnabled.json";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Quits before any container or service is built when another instance already runs in
        // this session.
        if (IsSupervisorActive())
        {
            Shutdown();
            return;
        }

        var builder = new ContainerBuilder();
        // Registers every type of this assembly as itself and its interfaces, which also gives
        // SupervisorCmdArgs and MessageFilter a default registration.
        builder.RegisterAssemblyTypes(Assembly.GetExecutingAssembly()).AsSelf().AsImplementedInterfaces()
            .InstancePerLifetimeScope();

        var configPathOption = new Option<string>("--config", () => "../config.json", "Configuration file path");
        configPathOption.AddAlias("-c");
        var overwriteConfigOption =
            new Option<string>("--overwrite", "Overwrite configuration options from config.json");
        overwriteConfigOption.AddAlias("-o");

        var rootCommand = new RootCommand("Command-line tool for Supervisor");
        rootCommand.Add(configPathOption);
        rootCommand.Add(overwriteConfigOption);

        // The handler adds the parsed arguments to the builder, so InvokeAsync must finish before
        // builder.Build; the later instance registration takes precedence over the assembly scan.
        rootCommand.SetHandler(context =>
        {
            var cmdArgs = new SupervisorCmdArgs
            {
                ConfigPath = context.ParseResult.GetValueForOption(configPathOption),
                OverwriteConfigItems = context.ParseResult.GetValueForOption(overwriteConfigOption)
            };
            builder.RegisterInstance(cmdArgs);
        });
        _ = await rootCommand.InvokeAsync(e.Args);

        PelvatorMainLogger.ConfigureLogger(@"..\logs\supervisor.log");

        var logger = new PelvatorMainLogger();
        builder.RegisterInstance(logger).As<ILogger>();

        _notificationService = new NotificationService(logger);
        _ = new GuiQueueManager(logger);
        builder.RegisterInstance(_notificationService).As<INotificationService>().SingleInstance();

        _pelvatorCenterService = new PelvatorCenterService(_notificationService);
        builder.RegisterInstance(_pelvatorCenterService).As<IPelvatorCenterService>().SingleInstance();

        _logManagerService = new LogManagerService(logger);
        builder.RegisterInstance(_logManagerService).As<ILogManagerService>().SingleInstance();
        var messageFilter = new MessageFilter();
        builder.RegisterInstance(messageFilter);
        logger.Info("Supervisor - start");
        // The container is disposed as soon as StartServices returns, so later work uses only the
        // objects kept in fields, not the container.
        using (var container = builder.Build())
        using (container.BeginLifetimeScope())
        {
            SetupException(container.Resolve<ILogger>());
            StartServices(container.Resolve<SupervisorConfiguration>(), container.Resolve<ILogger>(),
                container.Resolve<MessageFilter>());
        }
    }

    /// <summary>
    /// Adds the alias only when one is given and a default only when defaultValue is not null; for
    /// a value type default(T) is never null, so CreateOption&lt;int&gt;("--n") gets a default of
    /// 0, while a string option with no default gets none.
    /// </summary>
    private static Option<T> CreateOption<T>(string name, string alias = null, string description = null,
        T defaultValue = default)
    {
        var option = new Option<T>(name, description);
        if (alias != null) option.AddAlias(alias);

        if (defaultValue != null) option.SetDefaultValue(defaultValue);

        return option;
    }

    private void StartServices(SupervisorConfiguration cfg, ILogger logger, MessageFilter messageFilter)
    {
        _logger = logger;
        cfg.SetLogger(logger);

        _notificationService.SetUrls(cfg.Network.AdminUrl, cfg.Network.ServerUrl, cfg.Network.BaseUrl);
        Thread.Sleep(200);

        _messageFilter = messageFilter;
        _messageFilter.WmCloseEvent += OnExit;
        // The added callback accepts a server certificate only when SslPolicyErrors is None.
        ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
            sslPolicyErrors == SslPolicyErrors.None;
        _configuration = cfg;

        _systemStatusProvider = new SystemStatusProvider(logger);

        // The listener is created before the center service and tray because both receive it.
        _listener = new RemoteConfigurationListener(logger, cfg, _systemStatusProvider.OnStatusNotification);
        _listener.ExitCalled += OnConfigExit;

        // OnConfigurationChange reads _configuration.Runtime, so _configuration is assigned before
        // this call.
        _listener.Listen(OnConfigurationChange);

        _pelvatorCenterService.Initialize(logger, _listener, cfg.Network.BaseUrl);

        _tray = new TrayController(logger, cfg.Network.ServerUrl, _listener, _notificationService);

        _systemStatusProvider.SystemStatusChanged += _tray.OnStatusChanged;
        _listener.IndividualDashboardVisibility += _pelvatorCenterService.OnIndividualDashboardVisibilityChange;
        _listener.RecorderVisibility += _pelvatorCenterService.OnRecorderVisibilityChange;
        _systemStatusProvider.SystemStatusChanged += _pelvatorCenterService.OnStatusChanged;

        _listener.IconVisibilityChanged += _tray.OnIconChangeVisibility;
        _tray.RestartCalled += OnReset;
        _pelvatorCenterService.RestartCalled += OnReset;

        _pelvatorCenterService.AgentStartStopCalled += _tray.AgentStartStopCalled;
        _pelvatorCenterService.AgentStartStopCalled += OnAgentOnOff;

        _tray.SetOpenPelvatorCenterAction(_pelvatorCenterService.OpenPelvatorCenter);

        // All event handlers above are wired before this call, so any event it raises reaches
        // them.
        _listener.GetConfiguration();

        _configuration.Runtime?.UpdateConfigurationFile();
        var stop = _listener.GetGenericConfiguration().StopAgent;
        // A StopAgent flag ends the process here through CleanUp, and the rest of startup never
        // runs.
        if (stop) OnConfigExit(this, stop);

        var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        VersionProvider.Construct(versionInfo.ProductVersion);
        PelvatorMainLogger.SetLogLevel(_listener.GetGenericConfiguration().LogLevel);

        var version = VersionProvider.Version;
        var attempt = "0";
        if (!string.IsNullOrEmpty(version))
        {
            attempt = version.Substring(Math.Max(0, version.Length - 2));
            version = version.Remove(version.Length - 2);
        }

        _logger.Info("Supervisor version " + version + " attempt " + attempt);

        _broker = BrokerProvider.ConstructBroker();
        // With no broker the runtime ports are left unchanged.
        if (_broker != null)
            cfg.Runtime.UpdatePorts(_broker.PublisherPort, _broker.SubscriberPort);

        _packageManager = new PackageManager(logger, cfg, _listener, _notificationService);

        _serverErrorMonitor = new ServerErrorMonitor(_systemStatusProvider.OnStatusNotification, cfg.Network.BaseUrl,
            logger);

        // Runs the proxy check at once on a thread-pool thread, then every 60 minutes.
        _timer = new Timer(SaveToFileProxyForCurrentUser, null, TimeSpan.Zero, TimeSpan.FromMinutes(60));

        // Blocks until the package manager has started, before the components monitor is created.
        Initialize();
        Thread.Sleep(200);

        _ = new ComponentsMonitor(_systemStatusProvider.OnStatusNotification, logger, _packageManager, _listener);

        _pelvatorCenterService.AgentStartStopMessageOnStart();

        _configuration.Runtime.SaveBackupConfigurationFile();
    }

    private static void SetupException(ILogger logger)
    {
        // Only logs the exception; it does not keep the process from ending.
        AppDomain.CurrentDomain.UnhandledException +=
            (sender, e) => { logger.Error(((Exception)e.ExceptionObject).ToString()); };
    }

    private void SaveToFileProxyForCurrentUser(object state)
    {
        try
        {
            _logger.Info("Check proxy setting");
            // The proxy file is written only when a proxy is detected, and deleted in every other
            // case, including any exception.
            if (ProxyHelper.connectingThroughProxy())
            {
                var proxy = ProxyHelper.GetProxy();
                _logger.Info($"Print proxy configuration : {proxy.Ip}, {proxy.Port}");
                JsonUtils.SimpleWrite(new PelvatorProxy(proxy.Ip, proxy.Port));
            }
            else
            {
                JsonUtils.DeleteIfExist();
            }
        }
        catch (Exception)
        {
            JsonUtils.DeleteIfExist();
            return;
        }

    }

    /// <summary>
    /// Acts only when stop is true; a false value from ExitCalled is ignored.
    /// </summary>
    private void OnConfigExit(object sender, bool stop)
    {
        if (stop)
        {
            _logger.Info("Exit event received, terminating!");
            CleanUp();
        }
    }

    private async void OnAgentOnOff(object sender, bool enabled)
    {
        // Components are started or stopped only when the requested state differs from the stored
        // one, but the status refresh and file write below always run.
        if (_packageManager.GetAgentEnabled() != enabled)
        {
            _packageManager?.SetAgentEnabled(enabled);

            if (enabled)
                await StartComponents();
            else
                await StopComponents();
        }

        // A blank status string makes the center service and tray refresh their shown status.
        _pelvatorCenterService.OnStatusChanged(new object(), string.Empty);
        _tray.OnStatusChanged(new object(), string.Empty);

        var path = string.Empty;
        try
        {
            // With a drive of "C:\" the file is "C:\Public\PelvatorCache\AgentEnabled.json" and
            // holds a JSON true or false.
            var driveLetter = PathUtil.GetVolumenDriveForUsersCatalog();
            var publicFolder = Path.Combine(driveLetter, "Public");
            path = publicFolder + AgentEnabledFilePath;

            var jsonString = JsonConvert.SerializeObject(enabled, Formatting.Indented);
            using (StreamWriter outputFile = new StreamWriter(path))
            {
                await outputFile.WriteAsync(jsonString);
            }

            File.WriteAllText(path, jsonString);
        }
        catch (Exception e)
        {
            // A missing PelvatorCache folder makes the write throw; the error is logged and not
            // rethrown.
            _logger.Error($"Could not create file [path={path}, exception={e}]");
        }
    }

    private void OnReset(object sender, bool stop)
    {
        if (stop)
        {
            _logger.Info("Reset event received, terminating!");
            CleanUp();
        }
    }

    /// <summary>
    /// Matches processes by the entry assembly's file name, skips this process and counts only
    /// those in the same Windows session, so other sessions can each run their own instance.
    /// </summary>
    private static bool IsSupervisorActive()
    {
        var processes = Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));
        var currentProcessSessionId = Process.GetCurrentProcess().SessionId;
        var myPid = Process.GetCurrentProcess().Id;
        return processes.Any(process => process.Id != myPid && process.SessionId.Equals(currentProcessSessionId));
    }

    private void Initialize()
    {
        StartComponents().Wait();
    }

    /// <summary>
    /// Has no await, so it runs to completion before returning its task; a start failure is logged
    /// by message only and not rethrown.
    /// </summary>
    private async Task StartComponents()
    {
        try
        {
            _packageManager?.Start();
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message);
        }
    }

    private async Task StopComponents()
    {
        // Like StartComponents this runs synchronously, so callers that drop the task still see
        // Terminate finish.
        _packageManager?.Terminate();
    }

    private void OnConfigurationChange(object sender, GenericConfiguration genericConfiguration)
    {
        try
        {
            // The old mode is read before StoreAndReload replaces it, which is what lets the
            // transitions be detected.
            var oldMode = _configuration.Runtime.RuntimeConfiguration.GenericConfiguration.Mode;
            // Leaving Excluded for any other mode starts components; a new mode of Excluded stops
            // them whatever the old mode was, and Dead follows the same two rules.
            if (oldMode.Equals(WorkingMode.Excluded) && !genericConfiguration.Mode.Equals(WorkingMode.Excluded))
                StartComponents().Wait();

            if (genericConfiguration.Mode.Equals(WorkingMode.Excluded)) StopComponents();

            if (oldMode.Equals(WorkingMode.Dead) && !genericConfiguration.Mode.Equals(WorkingMode.Dead))
                StartComponents().Wait();

            if (genericConfiguration.Mode.Equals(WorkingMode.Dead)) StopComponents();

            // Reached only when the start and stop steps did not throw; otherwise the new
            // configuration is not stored and the error is logged.
            _configuration.Runtime.StoreAndReload(genericConfiguration);
        }
        catch (Exception e)
        {
            _logger.Error($"Cannot reload configuration: {e}");
        }
    }

    /// <summary>
    /// Raised by MessageFilter when the thread receives WM_CLOSE.
    /// </summary>
    private void OnExit(object sender, EventArgs e)
    {
        _logger.Info("WM_CLOSE event received, terminating");
        CleanUp();
    }

    private void CleanUp()
    {
        _messageFilter.WmCloseEvent -= OnExit;
        _listener.ExitCalled -= OnConfigExit;
        _listener?.Terminate(OnConfigurationChange);
        // Passes true to the tray's visibility handler before the tray is disposed.
        _tray?.OnIconChangeVisibility(this, true);
        _tray?.Dispose();
        _notificationService.DisposeService();
        _pelvatorCenterService.DisposeService();
        _logManagerService.DisposeService();
        // StopComponents completes synchronously, so Terminate has finished before
        // Environment.Exit ends the process.
        _ = StopComponents();
        Environment.Exit(0);
    }
}
