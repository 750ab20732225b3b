/*
 * Polls the admin server for the current user's configuration about every five minutes and turns
 * differences into events. Listen subscribes a handler and runs the first poll at once on the
 * calling thread. Serve then polls, sets or clears the base class's error state from _inError, and
 * schedules itself again after a cancellable delay. Once a configuration arrives, its hash code is
 * sent with later requests, and a response carrying no configuration keeps the last one received.
 * Terminate unsubscribes the handler and stops the schedule, after which Listen can be called
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GarleVik.Configuration;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Session;
using BelsaVik.Status;

namespace BelsaVik.Configuration.Remote;

public class RemoteConfigurationListener : ComponentStatusProvider
{
    private const int MonitoringPeriodMs = 300000; //5 Minutes
    private const string HostName = "host-name";
    private const string UserName = "user-name";
    private const string AgentVersion = "agent-version";
    private const string UnsyncMsg = "PELVATOR.ai - The System time is out of sync with the server. " +
                                     "Please synchronize your system clock";

    private const string MonitorErrMsg = "Hardware Monitoring module is not working";

    private const string RecMsg = "PELVATOR.ai - Collecting data and task level recording in progress.";

    private const string BrowserMsg = "Please restart your PC to start using the PELVATOR.ai browser extension";
    private readonly string _endpoint;
    private readonly ILogger _logger;
    private CancellationTokenSource _cancellation;
   
    public event EventHandler<GenericConfiguration> ConfigurationChanged;
    public event EventHandler<bool> IconVisibilityChanged;
    public event EventHandler<bool> IndividualDashboardVisibility;
    public event EventHandler<bool> RecorderVisibility;
    GenericConfiguration _currentConfiguration;
    Config _config;
    Network _network;
    private volatile bool _enabled;
    public event EventHandler<bool> ExitCalled;
    private volatile bool _inError;
    
    /// <summary>
    /// Zero means no configuration has arrived yet, so the request omits the hashcode query.
    /// </summary>
    private int lastHashcode = 0;
    private GenericConfiguration lastGenericConfiguration = null;
    private bool _started;

    public RemoteConfigurationListener(ILogger logger,
        SupervisorConfiguration configuration,
        EventHandler<StatusNotification> handler)
        : base(handler)
    {
        _logger = logger;
        _started = false;
        ValidateConfig(configuration);
        _currentConfiguration = configuration.Config.GenericConfiguration;
        _config=configuration.Config;
        _network = configuration.Network;
        // Requests go to AdminUrl plus "/api/agent/parameters/" plus the user name, with the
        // optional hashcode query added in GetConfiguration.
        _endpoint = configuration.Network.AdminUrl + "/api/agent/parameters/";
        _inError = false;
    }

    public void Listen(EventHandler<GenericConfiguration> eventHandler)
    {
        // A second Listen while started only logs, and its handler is not subscribed.
        if (_started)
        {
            _logger.Error("Remote configuration Listener already started");
            return;
        }
    
        this.ConfigurationChanged += eventHandler;
        _started = true;
        _cancellation = new CancellationTokenSource();
        _enabled = true;
        Serve();
    }
 
    public GenericConfiguration GetGenericConfiguration()
    {
        return _currentConfiguration;
    }

    public bool GetOfflineModeStatus()
    {
        return _network.DeepTrace;
    }

    public void Terminate(EventHandler<GenericConfiguration> eventHandler)
    {
        if (_started)
        {
            this.ConfigurationChanged -= eventHandler;
            // _enabled is cleared before cancelling, so the continuation that still runs when the
            // delay is cancelled finds it false and ends the chain.
            _enabled = false;
            _cancellation.Cancel();
            _cancellation.Dispose();
            _started = false;
        }
    }

    public void GetConfiguration()
    {
        try
        {
            var userName = Regex.Replace(ActiveUser.UserName, @".*\\(.*)", "$1", RegexOptions.None);
            var headers = new Dictionary<string, string>{{
                    HostName, Environment.MachineName}, {UserName, userName},
                {AgentVersion, GetAgentVersion()}
                };

            var endpointURL = "";
            if (lastHashcode==0)
            {
                endpointURL = _endpoint + userName;
            }
            else
            {
                endpointURL = _endpoint + userName+"?hashcode="+lastHashcode;
            }

            var status = RestCaller.Call(endpointURL, out GenericConfiguration configuration, headers, null);

            // With no earlier configuration, a null result stays null and the comparisons below
            // throw, which the catch turns into the error state.
            if (configuration == null)
            {
                configuration = lastGenericConfiguration;
                _logger.Debug("Remote configuration not changed");
            }
            else
            {
                lastGenericConfiguration = configuration;
                lastHashcode = configuration.hashCodeValue;
                _logger.Debug("Remote configuration changes");
            }
            
            // Any call that returns without throwing clears the error flag, whatever its status
            // code.
            _inError = false;

            // Enters on an OK status with a configuration unequal to the current one, or, whatever
            // the status, when the dynamic settings hash differs.
            if ((HttpStatusCode.OK.Equals(status) && !_currentConfiguration.Equals(configuration)) ||
                !_currentConfiguration.dynamicSettings.GetHashCode().Equals(configuration.dynamicSettings.GetHashCode()))
            {
                // Each watched field fires its own event with the new value, and only when that
                // field differs from the current configuration.
                if (configuration.LogLevel != _currentConfiguration.LogLevel)
                    PelvatorMainLogger.SetLogLevel(configuration.LogLevel);
                if (configuration.IndividualDashboardEnabled != _currentConfiguration.IndividualDashboardEnabled)
                    IndividualDashboardVisibility?.Invoke(this, configuration.IndividualDashboardEnabled);
                if (configuration.manageBusinessAttributesInNativeApps !=
                    _currentConfiguration.manageBusinessAttributesInNativeApps)
                    RecorderVisibility?.Invoke(this, configuration.manageBusinessAttributesInNativeApps);
                if (configuration.HideTrayIcon != _currentConfiguration.HideTrayIcon)
                    IconVisibilityChanged?.Invoke(this, configuration.HideTrayIcon);
        
                // Only a change of StopAgent to true acts here: handlers get the new configuration
                // first, then ExitCalled fires. A change back to false fires nothing.
                if ((configuration.StopAgent != _currentConfiguration.StopAgent)&& configuration.StopAgent==true)
                {
                    ConfigurationChanged?.Invoke(this, configuration);
                    ExitCalled?.Invoke(this, configuration.StopAgent);
                }
                
                // Call ConfigurationChanged again even though configurationChanged==false in case dynamic settings are updated by some other thread (like in suppress-on-browser-disconnect mode)
                if (configuration.dynamicSettings.GetHashCode() != _currentConfiguration.dynamicSettings.GetHashCode())
                {
                    ConfigurationChanged?.Invoke(this, configuration);
                }
                
                // Replaced before the last event, so handlers calling GetGenericConfiguration see
                // the new values. One pass can raise ConfigurationChanged up to three times: on a
                // stop request, on a dynamic-settings change, and here.
                _currentConfiguration = configuration;
                ConfigurationChanged?.Invoke(this, configuration);
            }
        }
        catch (Exception e)
        {
            _logger.Error("Get configuration error: " + e.Message);
            _inError = true;
        }
    }

    /// <summary>
    /// A true Network.DeepTrace is reported as offline mode instead of as a server problem.
    /// </summary>
    protected override string ComponentErrorMsg()
    {
        if (GetOfflineModeStatus())
        {
            return "offline mode";
        }

        return "Server unavailable - check your Internet/VPN connection.";
    }

    protected override string MonitorErrorMsg()
    {
        return MonitorErrMsg;
    }

    protected override string UnsyncErrorMsg()
    {
        return UnsyncMsg;
    }

    protected override string BrowserSynchErrorMsg()
    {
        return BrowserMsg;
    }

    protected override string RecordingMsg()
    {
        return RecMsg;
    }

    /// <summary>
    /// Only logs what it finds wrong and swallows exceptions, so construction continues whatever
    /// the configuration holds.
    /// </summary>
    private void ValidateConfig(SupervisorConfiguration config)
    {
        try
        {
            if (string.IsNullOrEmpty(config.GetQueueHost()))
                _logger.Error("Error parsing QueueHost");

            if (string.IsNullOrEmpty(config.Config.UpdateConfiguration.AppDataPath))
                _logger.Error("Error parsing UpdateConfiguration.AppDataPath");

            if (!ValidateUri(config.Runtime.GetServerUrl()))
                _logger.Error("Error parsing Runtime.ServerUrl " + config.Runtime.GetServerUrl());

            if (!ValidateUri(config.Runtime.GetAdminUrl()))
                _logger.Error("Error parsing Runtime.AdminUrl " + config.Runtime.GetAdminUrl());

            if (!ValidateUri(config.Network.ServerUrl))
                _logger.Error("Error parsing Network.ServerUrl " + config.Network.ServerUrl);

            if (!ValidateUri(config.Network.AdminUrl))
                _logger.Error("Error parsing Network.AdminUrl " + config.Network.AdminUrl);
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
        }
    }

    private static bool ValidateUri(string uri)
    {
        return Uri.TryCreate(uri, UriKind.Absolute, out var uriRes)
               && (uriRes.Scheme == Uri.UriSchemeHttp || uriRes.Scheme == Uri.UriSchemeHttps);
    }

    private void Serve()
    {
        // Terminate clears this flag, so a pending continuation ends the polling chain here.
        if (!_enabled) return;
   
        try
        {
           
            GetConfiguration();
            if (_inError)
            {
                SetErrorState();
            }
            else
            {
                ClearErrorState();
            }
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
        }
        finally
        {
            try
            {
                
                // The next poll starts five minutes after this one ends, so the period is five
                // minutes plus the poll's own time. ContinueWith runs even when the delay is
                // cancelled.
                Task.Delay(MonitoringPeriodMs, _cancellation.Token).ContinueWith(task => Serve());
            }
            catch (Exception e)
            {
                _logger?.Info(e.Message);
            }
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
            _logger.Error("Unable to GetAgentVersion " + e.Message);
            return string.Empty;
        }
    }
}
