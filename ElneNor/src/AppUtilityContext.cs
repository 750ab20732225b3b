/*
 * Runs as the Windows Forms application context that keeps the agent's background work alive. The
 * constructor exits the process if another process has the same executable name. It then reads the
 * admin and server URLs from the static network file, waits for active session users, and starts a
 * session monitor and two worker threads. One thread polls the admin endpoint for monitoring
 * configuration on each execution period and caches the result. The other sends extension status
 * every five minutes. Every readonly field is assigned before Initialize, the constructor's last
 * call, starts the threads that read them.
 */
using ElneNor.Communication;
using ElneNor.Configuration;
using ElneNor.Extensions;
using ElneNor.Monitor;
using GarleVik.Configuration;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Session;
using GarleVik.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Task = System.Threading.Tasks.Task;
using RuntimeConfiguration = GarleVik.Configuration.RuntimeConfiguration;

namespace ElneNor
{
    public class AppUtilityContext : ApplicationContext
    {
        /// <summary>
        /// Short pause before the first configuration poll on the worker thread.
        /// </summary>
        private const int InitialDelayMs = 10;
        /// <summary>
        /// Both worker loops check this flag on each pass; volatile makes each loop see a write
        /// made on another thread.
        /// </summary>
        private volatile bool _active = true;

        private const string HostName = "host-name";
        private const string AgentVersion = "agent-version";
        private const string ConfigPath = @"../../admin_config.json";
        private const string Endpoint = "/api/agent/performance-guard/configuration";
        private const string EndpointParameters = "/api/agent/parameters/";
        /// <summary>
        /// Converts minutes to milliseconds, so the 360-minute default becomes 21,600,000 ms, or
        /// six hours.
        /// </summary>
        private const int MinToMsFactor = 60 * 1000;
        private const int DefaultPeriodMin = 360;

        private Thread _executor;
        private Thread _statusExecutor;
        private readonly List<string> _currentUsers;

        private readonly string _endpoint;
        /// <summary>
        /// Sent as request headers on every configuration call: the machine name and the assembly
        /// version trimmed to three parts.
        /// </summary>
        private readonly Dictionary<string, string> _customHeaders;
        private readonly int _executionPeriodMs;
        private readonly ILogger _logger;
        private readonly SessionMonitor _monitor;
        private readonly Session _session;
        private readonly ExtensionVersionProvider _extensionVersionProvider;

        /// <summary>
        /// Starts from the defaults so GetMonitoringParameters has a value to return even when the
        /// first request fails.
        /// </summary>
        private Configuration.Configuration _cachedConfiguration = Configuration.Configuration.DefaultParameters;

        public AppUtilityContext(ILogger logger, UtilityConfiguration configuration)
        {
            _logger = logger;
            // The current process is counted too, so more than one match means another copy is
            // already running.
            if (IsUtilityAppActive())
            {
                logger.Info("Activator already started");
                Environment.Exit(1);
            }
            _customHeaders = new Dictionary<string, string>()
            {
                {
                    HostName,
                    Environment.MachineName
                },
                {
                    AgentVersion,
                    GetAgentVersion()
                }
            };


            // Not guarded: a missing or unreadable network file throws out of the constructor.
            var network = ParseStaticNetwork();
            _endpoint = network.AdminUrl + Endpoint;

            _monitor = new SessionMonitor(logger);
            _session = new Session(_logger);
            // Each failed try is followed by a one-minute sleep, including the fifth, so
            // construction can block for about five minutes when nobody is logged on.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                _session.Update();
                _currentUsers = _session.ActiveUsers;
                if (_currentUsers != null && _currentUsers.Any())
                {
                    break;
                }
                Thread.Sleep(MinToMsFactor);
            }
            // Startup continues with a null or empty list, and the status thread later sends that
            // same value.
            if (_currentUsers == null || _currentUsers.Count == 0)
            {
                _logger.Error("Could not retrieve active users info");
            }
            _extensionVersionProvider = new ExtensionVersionProvider(new StatusReporter(network.ServerUrl), _logger);

            // A period of 0 falls back to 360 minutes; for example, --period 15 gives 15 * 60,000
            // = 900,000 ms.
            _executionPeriodMs =
                (configuration.GetExecutionPeriod() != 0 ? configuration.GetExecutionPeriod() : DefaultPeriodMin) *
                MinToMsFactor;
            // Restore mode logs the version and exits with code 1 before any thread or monitor is
            // started.
            if (configuration.Restore())
            {
                logger.Info(
                    $"Utility application started in restore mode, Version {Assembly.GetExecutingAssembly().GetName().Version}]");
                Environment.Exit(1);
            }

            logger.Info(
                "Utility application started: [Execution " +
                $"period={_executionPeriodMs} ms, Version {Assembly.GetExecutingAssembly().GetName().Version.Major}" +
                $".{Assembly.GetExecutingAssembly().GetName().Version.Minor}" +
                $".{Assembly.GetExecutingAssembly().GetName().Version.Build}]");

            logger.Info($"Attempt " +
                $" {Assembly.GetExecutingAssembly().GetName().Version.Build}");

            Initialize();
        }

        private void Initialize()
        {
            _monitor.Start();
            _executor = new Thread(CheckApps);
            // Both worker threads run in a single-threaded apartment.
            _executor.SetApartmentState(ApartmentState.STA);
            _statusExecutor = new Thread(SendStatus);
            _statusExecutor.SetApartmentState(ApartmentState.STA);

            _executor.Start();
            _statusExecutor.Start();
        }

        private static bool IsUtilityAppActive()
        {
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location));
            return processes.Length > 1;
        }

        /// <summary>
        /// The try wraps the whole loop, so the first exception is logged and ends polling for the
        /// rest of the process's life.
        /// </summary>
        private void CheckApps()
        {
            try
            {
                Thread.Sleep(InitialDelayMs);

                while (_active)
                {
                    GetMonitoringParameters();

                    // Blocks this dedicated thread for the whole period between polls.
                    Task.Delay(_executionPeriodMs).Wait();
                }
            }
            catch (Exception e)
            {
                _logger.Error($"CheckApps : {e.Message}");
            }
        }

        private void SendStatus()
        {
            while (_active)
            {
                // SendStatus logs its own failures. The same user list from startup is sent every
                // five minutes.
                _extensionVersionProvider.SendStatus(_currentUsers);
                Task.Delay(5 * MinToMsFactor).Wait();
            }
        }

        /// <summary>
        /// Returns the cached configuration, which is also the result after a failed request. The
        /// cache is replaced only when one of the two file-search flags differs, so a change in any
        /// other field alone is not kept.
        /// </summary>
        public Configuration.Configuration GetMonitoringParameters()
        {
            try
            {
                Configuration.Configuration monitoringParameters;
                RestCaller.Call(_endpoint, out monitoringParameters, _customHeaders);

                if (monitoringParameters.LowCpuFileSearchEnabled != _cachedConfiguration.LowCpuFileSearchEnabled
                    || monitoringParameters.SimplifiedFileSearchEnabled != _cachedConfiguration.SimplifiedFileSearchEnabled)
                {
                    _logger.Info($"Configuration changed. {monitoringParameters}");

                    _cachedConfiguration = monitoringParameters;
                }
            }
            catch (Exception e)
            {
                _logger.Error($"GetMonitoringParameters : {e.Message}");
            }

            return _cachedConfiguration;
        }

        private static RuntimeConfiguration.Config ParseConfiguration()
        {
            // The relative path is resolved against the process's current working directory.
            return JsonConvert.DeserializeObject<RuntimeConfiguration.Config>(new StreamReader(new FileStream(ConfigPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd());
        }

        private static RuntimeConfiguration.Network ParseStaticNetwork()
        {
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(PathUtil.ConfigAdminSpacePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return JsonConvert.DeserializeObject<RuntimeConfiguration.Network>(reader.ReadToEnd());
            }
        }

        private string GetAgentVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                return version.Remove(version.LastIndexOf('.'));
            }
            catch (Exception e)
            {
                _logger.Error($"Unable to GetAgentVersion {e.Message}");
                return string.Empty;
            }
        }
    }
}
