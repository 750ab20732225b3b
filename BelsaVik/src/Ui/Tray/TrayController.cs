/*
 * Drives the tray icon: each status string selects one Icon state, and that state sets both the
 * tray image and its tooltip. The class keeps its own agent-enabled flag and snooze deadline, both
 * updated by AgentStartStopCalled, and checks them before looking at the status text. Clicks run
 * an action supplied later through SetOpenPelvatorCenterAction. Visibility starts from the
 * HideTrayIcon configuration and then follows OnIconChangeVisibility.
 */
using System;
using System.Windows.Forms;
using GarleVik.Log;
using GarleVik.Utils;
using BelsaVik.Configuration.Remote;
using BelsaVik.Notifications;
using BelsaVik.Notifications.Service;
using BelsaVik.Properties;
using BelsaVik.Ui.Tray.Status;

namespace BelsaVik.Ui.Tray
{
    // The class, not the BelsaVik.Resources namespace of the Pelvator Center.
    using Resources = BelsaVik.Properties.Resources;

    public class TrayController : IDisposable
    {
        /// <summary>
        /// Created in the constructor and released at most once, in Dispose.
        /// </summary>
        private readonly NotifyIcon _notifyIcon;
        private bool isDisposed;
        private ILogger _logger;
        private RemoteConfigurationListener _listener;

        // These are currently here to replicate the old ui exactly, until we are sure they are needed as they are
        private const string _unavailableServerMsg =
            "Server unavailable - check your Internet/VPN connection.";

        private const string _chromeSynchText =
            "PELVATOR.ai - Running Browser-Detached - Restart Google Chrome.";

        private const string _notReadyText =
            "PELVATOR.ai - Active. Collecting data offline. Check Internet.";

        private const string _serverErrorText = "PELVATOR.ai - Active. Collecting data offline, server delay.";
        private const string _normalText = "PELVATOR.ai - Collecting data.";
        private const string _errorText = "PELVATOR.ai - Not collecting data. Contact your local IT.";
        private const string _unsyncText =
            "PELVATOR.ai - The System time is out of sync with the server. Please synchronize your system clock";
        private const string _unsyncTooltipText = "PELVATOR.ai - Not collecting data. Synchronize your sy";
        private const string _agentDisabledText = "PELVATOR.ai - Not collecting data. PELVATOR Connect App disable";
        private const string _agentRecording = "PELVATOR.ai - Collecting data and task level recording in progress.";
        private const string _agentRecordingTooltipText = "PELVATOR.ai - Collecting data and task level recording in progr";
        private const string _browserRestartNeeded = "PELVATOR.ai - Collecting data. Browser extension requires actio";
        private const string _browserText =
            "Please restart your PC to start using the PELVATOR.ai browser extension";
 
        /// <summary>
        /// Starts false, so every status shows the Disabled icon until AgentStartStopCalled reports
        /// true.
        /// </summary>
        private bool _agentEnabled;
        /// <summary>
        /// Set to the construction time so that no snooze is active at first;
        /// AgentStartStopCalled(true) moves it one minute ahead.
        /// </summary>
        private DateTime _snoozeStatusUntil;
        /// <summary>
        /// Set later through SetOpenPelvatorCenterAction. Any mouse click before then does nothing.
        /// </summary>
        private Action _openPelvatorCenter;

        public TrayController(
            ILogger logger,
            string serverUrl,
            RemoteConfigurationListener listener,
            INotificationService notificationService
        )
        {
            _logger = logger;
            _notifyIcon = new NotifyIcon();
            _notifyIcon.MouseClick += OnMouseEvent;
            _listener = listener;
            // SetUpIcon reads the configuration through _listener, which is why the listener is
            // assigned before this call.
            SetUpIcon();
            isDisposed = false;

            _snoozeStatusUntil = DateTime.UtcNow;
        }

        /// <summary>
        /// Repeat calls return early, so the NotifyIcon is never disposed twice.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
            {
                return; // already disposed.
            }

            isDisposed = true;
            _notifyIcon?.Dispose();
        }

        public event EventHandler<bool> RestartCalled;

        /// <summary>
        /// The checks run in a fixed priority: disabled, recording, empty or snoozed, offline mode,
        /// then the known problem lines, with Error for anything else. For example, an
        /// unavailable-server line plus a server error line is reduced to just the unavailable line
        /// and shows NotReady.
        /// </summary>
        public void OnStatusChanged(object sender, string status)
        {
            if (!_agentEnabled)
            {
                Update(Icon.Disabled);
                return;
            }

            // The recording check comes before the null/empty and snooze checks, so recording shows
            // even while the status is snoozed.
            if (string.Equals(status, _agentRecording + "\n"))
            {
                Update(Icon.Recording);
                return;
            }

            if (string.IsNullOrEmpty(status) || DateTime.UtcNow < _snoozeStatusUntil)
            {
                Update(Icon.Normal);
                return;
            }

            if (_listener.GetOfflineModeStatus())
            {
                Update(Icon.Normal);
                return;
            }

            if (
                status.Contains(_unavailableServerMsg + "\n")
                && status.Contains("Server error" + "\n")
            )
                status = System.Text.RegularExpressions.Regex.Replace(
                    status,
                    "Server error" + "\n",
                    ""
                );
            // These comparisons are exact, so a status holding two unrelated lines can reach only
            // the Contains check for the browser line or the Error fallback.
            if (status.Equals(_unavailableServerMsg + "\n"))
            {
                Update(Icon.NotReady);
                return;
            }

            if (status.Equals(_unsyncText + "\n"))
            {
                Update(Icon.Unsync);
                return;
            }

            if (status.Equals("Server error" + "\n"))
            {
                Update(Icon.ServerError);
                return;
            }

            if (status.Contains(_browserText + "\n"))
            {
                Update(Icon.BrowserRestart);
                return;
            }

            Update(Icon.Error);
        }

        /// <summary>
        /// Passing true hides the icon and false shows it. SetUpIcon also calls this with the
        /// configured value.
        /// </summary>
        public void OnIconChangeVisibility(object sender, bool hide)
        {
            if (hide)
            {
                HideIcon();
            }
            else
            {
                ShowIcon();
            }
        }

        /// <summary>
        /// Every mouse button is handled the same way.
        /// </summary>
        private void OnMouseEvent(object sender, MouseEventArgs e)
        {
            _openPelvatorCenter?.Invoke();
        }

        private void HideIcon()
        {
            _logger.Info("HideTrayIcon signal received!");
            _notifyIcon.Visible = false;
        }

        private void ShowIcon()
        {
            _logger.Info("ShowTrayIcon signal received!");
            _notifyIcon.Visible = true;
        }

        private void SetUpIcon()
        {
            // Showing first and then applying HideTrayIcon leaves the icon visible unless the
            // configuration asks for it to be hidden.
            ShowIcon();
            OnIconChangeVisibility(this, _listener.GetGenericConfiguration().HideTrayIcon);
        }

        /// <summary>
        /// The image and the tooltip are always set together from the same state, so they cannot
        /// disagree.
        /// </summary>
        private void Update(Icon icon)
        {
            UpdateIcon(icon);
            UpdateTooltipText(icon);
        }

        private void UpdateIcon(Icon state)
        {
            // Disabled shares the error image, and ServerError shares the not-ready image. Any
            // unlisted Icon value falls back to the not-ready image.
            _notifyIcon.Icon = state switch
            {
                Icon.Error => Resources.IconErr,
                Icon.Normal => Resources.IconOk,
                Icon.ChromeSynch => Resources.IconChrome,
                Icon.Unsync => Resources.IconUnsync,
                Icon.NotReady => Resources.IconNotReady,
                Icon.Disabled => Resources.IconErr,
                Icon.Recording => Resources.IconRec,
                Icon.ServerError => Resources.IconNotReady,
                Icon.BrowserRestart => Resources.IconBrowserRestart,
                _ => Resources.IconNotReady,
            };
        }

        private void UpdateTooltipText(Icon state)
        {
            // NotifyIcon.Text has a maximum length and throws on longer text. The tooltip
            // constants are kept within that limit, which is why several of them end mid-word.
            _notifyIcon.Text = state switch
            {
                Icon.Normal => _normalText,
                Icon.Error => _errorText,
                Icon.ChromeSynch => _chromeSynchText,
                Icon.Unsync => _unsyncTooltipText,
                Icon.NotReady => _notReadyText,
                Icon.Disabled => _agentDisabledText,
                Icon.Recording => _agentRecordingTooltipText,
                Icon.ServerError => _serverErrorText,
                Icon.BrowserRestart => _browserRestartNeeded,
                _ => _notReadyText,
            };
        }

        /// <summary>
        /// Replaces any earlier action. Passing null turns clicks back into no-ops, because
        /// OnMouseEvent uses a null-conditional invoke.
        /// </summary>
        public void SetOpenPelvatorCenterAction(Action action)
        {
            _openPelvatorCenter = action;
        }

        /// <summary>
        /// Disabling shows NotReady at once, and the next status change then shows Disabled.
        /// Enabling changes no icon by itself, but it snoozes reported problems for one minute.
        /// During that minute statuses show Normal, unless the status is exactly the recording
        /// line.
        /// </summary>
        public void AgentStartStopCalled(object sender, bool enabled)
        {
            _agentEnabled = enabled;
            if (!enabled)
            {
                Update(Icon.NotReady);
                return;
            }
            // This should handle the updates for 1 minute.
            _snoozeStatusUntil = DateTime.UtcNow.AddMinutes(1);
        }
    }
}
