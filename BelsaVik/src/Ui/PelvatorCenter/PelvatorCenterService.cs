/*
 * Turns the agent's status text into what the PelvatorCenter window shows: a headline, a colour,
 * the remaining detail lines, the version and the update date. The constructor builds the view
 * model and window and gives OpenPelvatorCenter to the notification service. Initialize must then
 * supply the logger, configuration listener and server URL before OnStatusChanged runs, because
 * that method reads the listener. The window, the restart event and the start/stop event all live
 * on the view model, which this class drives through its Set methods. Several status paths also
 * remove the native host entry from the registry.
 */
using System;
using System.IO;
using System.Windows.Media;
using GarleVik.Log;
using GarleVik.Utils;
using ReactiveUI.SourceGenerators;
using BelsaVik.Configuration.Remote;
using BelsaVik.Notifications;
using BelsaVik.Notifications.Service;
using BelsaVik.Resources.Styles.Colors;
using BelsaVik.Ui.PelvatorCenter.ViewModels;
using BelsaVik.Ui.PelvatorCenter.Views;
using ReactiveUI;
using Icon = System.Drawing.Icon;
using GarleVik.Configuration.RuntimeConfiguration;

namespace BelsaVik.Ui.PelvatorCenter
{
    public class PelvatorCenterService : ReactiveObject, IPelvatorCenterService
    {
        // These are currently here to replicate the old ui exactly, until we are sure they are needed as they are
        private INotificationService _notificationService;
        /// <summary>
        /// Incoming status lines end in a newline, and OnStatusChanged compares them against these
        /// texts with "\n" appended, so a line matches only when it equals one of them character
        /// for character.
        /// </summary>
        private const string _unavailableServerMsg =
            "Server unavailable - check your Internet/VPN connection.";

        private const string _desyncText =
            "PELVATOR.ai - Collecting data. Browser extension requires action.";

        private const string _serverErrorText =
            "PELVATOR.ai - Active. Collecting data offline, server delay.";

        private const string _monitorErrorText = "PELVATOR.ai - Not collecting data. Contact your local IT";

        private const string _chromeSynchText =
            "Running Browser-Detached - Restart Google Chrome.";

        private const string _notReadyText =
            "PELVATOR.ai - Active. Collecting data offline. Check Internet.";

        private const string _normalText = "PELVATOR.ai - Collecting data.";
        private const string _hardwareMonitoringOnlyText = "PELVATOR.ai - Collecting data.";
        private const string _errorText = "PELVATOR.ai - Not collecting data. Contact your local IT.";
        private const string _unsyncTooltipText = "PELVATOR.ai - Not collecting data. Synchronize your system clock.";
        private const string _unsyncText =
            "The System time is out of sync with the server. Please synchronize your system clock";
        private const string _agentDisabledText = "PELVATOR.ai - Not collecting data. PELVATOR Connect App disabled.";
        private const string _agentRecordingText = "PELVATOR.ai - Collecting data and task level recording in progress.";
        private const string _browserDesync =
            "Please restart your PC to start using the PELVATOR.ai browser extension";

        public bool IsPelvatorCenterVisible { get; }
        /// <summary>
        /// Created once in the constructor and reused, so OpenPelvatorCenter always shows the same
        /// window instance.
        /// </summary>
        private PelvatorCenterView _pelvatorCenterWindow;
        private PelvatorCenterViewModel _pelvatorCenterViewModel;
        private string _status;
        private ILogger _logger;
        private string _serverUrl;
        private RemoteConfigurationListener _listener;
        private bool _dashboardEnabled;
        private bool _recorderGuiEnabled;

        /// <summary>
        /// Handlers attach directly to the view model's event, which the constructor creates before
        /// any subscription can happen; this class never raises the event itself.
        /// </summary>
        public event EventHandler<bool> RestartCalled
        {
            add => _pelvatorCenterViewModel.RestartCalled += value;
            remove => _pelvatorCenterViewModel.RestartCalled -= value;
        }

        public event EventHandler<bool> AgentStartStopCalled
        {
            add => _pelvatorCenterViewModel.AgentStartStopCalled += value;
            remove => _pelvatorCenterViewModel.AgentStartStopCalled -= value;
        }

        public PelvatorCenterService(INotificationService notificationService)
        {
            _notificationService = notificationService;
            _pelvatorCenterViewModel = new PelvatorCenterViewModel(notificationService);
            _pelvatorCenterWindow = new PelvatorCenterView(_pelvatorCenterViewModel);
            // Registered after the window is created, so the callback always has a window to show.
            _notificationService.SetOpenPelvatorCenterAction(OpenPelvatorCenter);
        }

        public void OpenPelvatorCenter()
        {
            // Show makes a hidden window visible, and Activate brings the window to the front when
            // it is already open.
            _pelvatorCenterWindow.Show();
            _pelvatorCenterWindow.Activate();
        }

        /// <summary>
        /// status carries newline-terminated problem lines, and null or empty means no problem.
        /// Most paths end in one SetStatus call plus a version and update-date refresh; the
        /// disabled path returns without that refresh.
        /// </summary>
        public void OnStatusChanged(object sender, string status)
        {
            Brush statusColor;
            string statusMessage;

            //When the agent is disabled.
            if (!_pelvatorCenterViewModel.AgentEnabled)
            {
                statusColor = CustomColors.FlatRed;
                statusMessage = _agentDisabledText;
                status = string.Empty;
                _pelvatorCenterViewModel.SetStatus(statusMessage, statusColor, status);
                RegistryUtil.RemoveNativeHostFromRegistry(_logger);
                return;
            }

            // Manages the PC with no HM (ie. Chromebook)
            if (_listener.GetGenericConfiguration().Mode == WorkingMode.Browser)
            {
                statusMessage = _normalText;
                RegistryUtil.RemoveNativeHostFromRegistry(_logger);
            }
            else
                statusMessage = _normalText;

            // An empty status or an active snooze shows green with no detail. A recording line
            // arriving during the snooze is hidden the same way. SnoozeStatusUntil is compared
            // with UtcNow, so it must be a UTC time.
            if (string.IsNullOrEmpty(status) || DateTime.UtcNow < _pelvatorCenterViewModel.SnoozeStatusUntil)
            {
                statusColor = CustomColors.FlatGreen;
                status = string.Empty;
            }
            else
            {
                // Offline mode hides any reported problem and returns early with green and the
                // normal headline.
                if (_listener.GetOfflineModeStatus())
                {
                    statusColor = CustomColors.FlatGreen;
                    status = string.Empty;
                    _pelvatorCenterViewModel.SetStatus(statusMessage, statusColor, status);
                    _pelvatorCenterViewModel.SetVersion(GarleVik.Version.VersionProvider.VersionWithDots);
                    _pelvatorCenterViewModel.SetUpdateDate(ReadUpdateDate());
                    return;
                }

                // this is the case when both server and local errors simultaneously occur
                if (
                    status.Contains(_unavailableServerMsg + "\n")
                    && status.Contains("Server error" + "\n")
                )
                    status = System.Text.RegularExpressions.Regex.Replace(
                        status,
                        "Server error" + "\n",
                        ""
                    );

                // Example: "Server unavailable - check your Internet/VPN connection.\nServer
                // error\n" loses its server error line above, then matches here exactly and shows
                // orange with the offline headline. The unsync line plus the unavailable line
                // matches none of the equality checks below, so it ends in the red error branch.
                if (status.Equals(_unavailableServerMsg + "\n"))
                {
                    statusColor = CustomColors.FlatOrange;
                    statusMessage = _notReadyText;
                }
                else if (status.Equals(_unsyncText + "\n"))
                {
                    statusColor = CustomColors.FlatRed;
                    statusMessage = _unsyncTooltipText;
                    // A clock that is out of sync is handled like the generic error: red, with the
                    // native host entry removed.
                    RegistryUtil.RemoveNativeHostFromRegistry(_logger);
                }
                else if (status.Equals("Server error" + "\n"))
                {
                    statusColor = CustomColors.FlatOrange;
                    statusMessage = _serverErrorText;
                }
                else if (status.Equals("Hardware Monitoring module is not working" + "\n"))
                {
                    statusColor = CustomColors.FlatRed;
                    statusMessage = _monitorErrorText;
                }
                else if (status.Equals(_agentRecordingText + "\n"))
                {
                    statusColor = CustomColors.FlatGreen;
                    statusMessage = _agentRecordingText;
                }
                else if (status.Contains(_browserDesync + "\n"))
                {
                    statusColor = CustomColors.FlatOrange;
                    statusMessage = _desyncText;
                }
                else
                {
                    // Every status not recognised above ends here, including most combinations of
                    // two lines.
                    statusColor = CustomColors.FlatRed;
                    statusMessage = _errorText;
                    RegistryUtil.RemoveNativeHostFromRegistry(_logger);
                }
            }

            // Removes the recording line from the detail text because the headline already reports
            // it. This matters both in the recording branch and when the recording line arrives
            // together with other lines.
            status = status.Replace(_agentRecordingText + "\n", "");

            _pelvatorCenterViewModel.SetStatus(statusMessage, statusColor, status);
            _pelvatorCenterViewModel.SetVersion(GarleVik.Version.VersionProvider.VersionWithDots);
            _pelvatorCenterViewModel.SetUpdateDate(ReadUpdateDate());
        }

        /// <summary>
        /// Stores the flag and passes it to the view model, refreshing the version and update date
        /// at the same time.
        /// </summary>
        public void OnIndividualDashboardVisibilityChange(object sender, bool dashboardEnabled)
        {
            _logger?.Info("IndividualDashboardVisibility signal received!");

            _dashboardEnabled = dashboardEnabled;
            _pelvatorCenterViewModel.SetVersion(GarleVik.Version.VersionProvider.VersionWithDots);
            _pelvatorCenterViewModel.SetUpdateDate(ReadUpdateDate());
            _pelvatorCenterViewModel.SetDashboard(_dashboardEnabled);
        }

        public void OnRecorderVisibilityChange(object sender, bool recorderGuiEnabled)
        {
            _logger?.Info("RecorderVisibility signal received!");

            _recorderGuiEnabled = recorderGuiEnabled;
            _pelvatorCenterViewModel.SetVersion(GarleVik.Version.VersionProvider.VersionWithDots);
            _pelvatorCenterViewModel.SetUpdateDate(ReadUpdateDate());
            _pelvatorCenterViewModel.SetRecorderGuiEnabled(_recorderGuiEnabled);
        }

        /// <summary>
        /// Must run before OnStatusChanged. The initial dashboard and recorder visibility come from
        /// the current generic configuration; later changes come through the two visibility
        /// handlers above.
        /// </summary>
        public void Initialize(
            ILogger logger,
            RemoteConfigurationListener listener,
            string serverUrl
        )
        {
            _logger = logger;
            _listener = listener;
            _dashboardEnabled = _listener.GetGenericConfiguration().IndividualDashboardEnabled;
            _recorderGuiEnabled = _listener.GetGenericConfiguration().manageBusinessAttributesInNativeApps;
            _pelvatorCenterViewModel.SetDashboard(_dashboardEnabled);
            _pelvatorCenterViewModel.SetRecorderGuiEnabled(_recorderGuiEnabled);
            _pelvatorCenterViewModel.SetServerUrl(serverUrl);
            _pelvatorCenterViewModel.SetLogger(logger);
            _pelvatorCenterViewModel.SetConfigListener(listener);
        }

        public void AgentStartStopMessageOnStart()
        {
            _pelvatorCenterViewModel.InvokeAgentPowerEvent();
        }

        /// <summary>
        /// Any exception from disposing the window is logged at debug level and not rethrown, so
        /// shutdown carries on.
        /// </summary>
        public void DisposeService()
        {
            try
            {
                _pelvatorCenterWindow.Dispose();
            }
            catch (Exception e)
            {
                _logger.Debug(e.Message);
            }
        }

        /// <summary>
        /// The path is resolved against the process working directory, one level up. A missing or
        /// unreadable file gives an empty string, so callers always receive a value.
        /// </summary>
        private string ReadUpdateDate()
        {
            try
            {
                return File.ReadAllText("..\\agentUpdatedDate");
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
