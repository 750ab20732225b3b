/*
 * Backs a status view. It holds bindable status, version, error and snooze texts. Its commands
 * forward snooze, clear, restart and agent on/off requests to the notification service, open the
 * dashboard URL, queue a request for the recorder GUI, and bundle log folders into a zip that the
 * user saves. After construction the host supplies the logger, config listener and server URL
 * through setters and pushes state in through SetStatus. The view model reports back through
 * RestartCalled and AgentStartStopCalled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Media;
using GarleVik.Log;
using GarleVik.Utils;
using BelsaVik.Communication.NamedPipes;
using BelsaVik.Configuration.Remote;
using BelsaVik.Notifications.Service;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace BelsaVik.Ui.PelvatorCenter.ViewModels
{
    public partial class PelvatorCenterViewModel : ReactiveObject
    {
        public INotificationService _notificationService;
        /// <summary>
        /// RestartCalled is raised with true once the service's restart call has returned.
        /// AgentStartStopCalled always carries the current AgentEnabled value.
        /// </summary>
        public event EventHandler<bool> RestartCalled;
        public event EventHandler<bool> AgentStartStopCalled;
        public ReactiveCommand<Unit, Unit> SnoozeNotificationsCommand { get; }
        public ReactiveCommand<Unit, Unit> ClearNotificationsCommand { get; }
        public ReactiveCommand<string, Unit> RemoveNotificationCommand { get; }
        public ReactiveCommand<Unit, Unit> UnSnoozeNotificationsCommand { get; }
        public ReactiveCommand<Unit, Unit> SnoozeFor1HCommand { get; }
        public ReactiveCommand<Unit, Unit> SnoozeEndOfDayCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenDashboardCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenDownloadLogCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenRecorderGUICommand { get; }
        public ReactiveCommand<Unit, Unit> RestartCommand { get; }
        public ReactiveCommand<Unit, Unit> AgentPowerChangeCommand { get; }

        private RemoteConfigurationListener _listener;
        private ILogger _logger;

        private string _serverUrl;

        private const string AgentEnabledFilePath = @"\PelvatorCache\AgentEnabled.json";
        private const string UrlSuffix = "/individual-user";

        [Reactive]
        public partial bool IsVisible { get; set; }
        [Reactive]
        public partial string Version { get; set; }
        [Reactive]
        public partial string UpdateDate { get; set; }
        [Reactive]
        public partial string Status { get; set; }
        [Reactive]
        public partial string ErrorsText { get; set; }
        [Reactive]
        public partial string ErrorsHeaderText { get; set; }
        [Reactive]
        public partial Brush StatusColor { get; set; }
        [Reactive]
        public partial string UnSnoozeText { get; set; }
        [Reactive]
        public partial bool DashboardEnabled { get; set; }
        [Reactive]
        public partial bool AgentEnabled { get; set; }
        [Reactive]
        public partial bool RecorderGuiEnabled { get; set; }
        /// <summary>
        /// Only assigned in this class, never read here. It is set one minute ahead in UTC when the
        /// agent is switched on.
        /// </summary>
        public DateTime SnoozeStatusUntil { get; set; }


        public PelvatorCenterViewModel(INotificationService notificationService)
        {
            _notificationService = notificationService;
            SnoozeNotificationsCommand = ReactiveCommand.Create(SnoozeNotifications);
            UnSnoozeNotificationsCommand = ReactiveCommand.Create(UnSnoozeNotifications);
            SnoozeFor1HCommand = ReactiveCommand.Create(SnoozeFor1H);
            SnoozeEndOfDayCommand = ReactiveCommand.Create(SnoozeEndOfDay);
            ClearNotificationsCommand = ReactiveCommand.CreateFromTask(ClearNotificationsHistory);
            RemoveNotificationCommand = ReactiveCommand.CreateFromTask<string>(RemoveNotification);
            OpenDashboardCommand = ReactiveCommand.CreateFromTask(OpenDashboard);
            OpenDownloadLogCommand = ReactiveCommand.CreateFromTask(OpenDownloadLog);
            OpenRecorderGUICommand = ReactiveCommand.CreateFromTask(OpenRecorderGUI);
            RestartCommand = ReactiveCommand.CreateFromTask(Restart);
            AgentPowerChangeCommand = ReactiveCommand.CreateFromTask(AgentPowerChange);
            ErrorsText = string.Empty;
            ErrorsHeaderText = string.Empty;
            // Starts enabled; InvokeAgentPowerEvent may later replace this with the saved state.
            AgentEnabled = true;
            SnoozeStatusUntil = DateTime.UtcNow;

            // WhenAnyValue emits the current value as soon as it is subscribed. If disabling is
            // already not allowed, the agent is forced on during construction. No handler can be
            // attached yet at that point, so that first AgentStartStopCalled raise does nothing.
            this.WhenAnyValue(x => x._notificationService.AllowUserToDisableAgent).Subscribe(x =>
            {
                if (!x)
                {
                    AgentEnabled = true;
                    AgentStartStopCalled?.Invoke(this, AgentEnabled);
                }
            });

            // Rebuilds the caption on every change of SnoozeEnabled, including to false. For
            // example, a SnoozedTo of 16:05 UTC at UTC+2 reads "until 18:05", while a SnoozedTo at
            // or before now gives the plain caption.
            this.WhenAnyValue(x => x._notificationService.SnoozeEnabled).Subscribe(snoozeEnabled =>
            {
                if (_notificationService.SnoozedTo > DateTime.UtcNow)
                {
                    string snoozedToText = _notificationService.SnoozedTo.ToLocalTime().ToString("H:mm");
                    UnSnoozeText = $"Notifications snoozed until {snoozedToText}";
                }
                else
                {
                    UnSnoozeText = "Notifications snoozed";
                }
            });

            if (_notificationService.SnoozeEnabled)
            {
                if (_notificationService.SnoozedTo > DateTime.UtcNow)
                {
                    string snoozedToText = _notificationService.SnoozedTo.ToLocalTime().ToString("H:mm");
                    UnSnoozeText = $"Notifications snoozed until {snoozedToText}";
                }
                else
                {
                    UnSnoozeText = "Notifications snoozed";
                }
            }
        }

        /// <summary>
        /// The fixed caption replaces any "until" text left over from an earlier timed snooze.
        /// </summary>
        private void SnoozeNotifications()
        {
            _notificationService.PermanentlySnoozeNotifications();
            UnSnoozeText = "Notifications snoozed";
        }

        private void UnSnoozeNotifications()
        {
            _notificationService.UnSnoozeNotifications();
        }

        /// <summary>
        /// SnoozedTo is read after the service call, so the caption shows the end time the service
        /// has just set.
        /// </summary>
        private void SnoozeFor1H()
        {
            _notificationService.SnoozeNotifications(TimeSpan.FromHours(1));
            string snoozedToText = _notificationService.SnoozedTo.ToLocalTime().ToString("H:mm");
            UnSnoozeText = $"Notifications snoozed until {snoozedToText}";
        }

        private void SnoozeEndOfDay()
        {
            _notificationService.SnoozeNotificationsEOD();
            string snoozedToText = _notificationService.SnoozedTo.ToLocalTime().ToString("H:mm");
            UnSnoozeText = $"Notifications snoozed until {snoozedToText}";
        }

        /// <summary>
        /// Marked async only to fit CreateFromTask; the body runs synchronously and the returned
        /// task is already complete. ClearNotificationsHistory and OpenRecorderGUI work the same
        /// way.
        /// </summary>
        private async Task RemoveNotification(string uuid)
        {
            _notificationService.RemoveNotification(uuid);
        }

        private async Task ClearNotificationsHistory()
        {
            _notificationService.ClearNotifications();
        }

        private async Task OpenDashboard()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = _serverUrl + UrlSuffix,
                    UseShellExecute = true
                };
                // With no server URL set, the command does nothing. Otherwise the URL with
                // /individual-user appended goes to the shell's default handler on a pool thread,
                // and any failure is logged.
                if (!string.IsNullOrEmpty(_serverUrl))
                {
                    await Task.Run(() => Process.Start(startInfo));
                }
            }
            catch (Exception e)
            {
                _logger.Error($"IndividualDashboard uri parse error: {e.Message}");
            }
        }

        private async Task OpenRecorderGUI()
        {
            GuiQueueManager.EnqueueMsg();
        }

        private async Task OpenDownloadLog()
        {
            // The work folder is emptied first so files from an earlier export cannot end up in
            // the new zip.
            string tempLogDirectoryCatalog = Path.Combine(Path.GetTempPath(), "PelvatorLogs");
            string currentDate = DateTime.Now.ToString("yyyy.MM.dd");
            string zipFileName = $"Pelvator.ai logs - {currentDate}.zip";
            // Two sources on the users' volume: the current user's roaming log folder and the
            // shared cache log folder. Either may be missing, because CopyDirectory skips absent
            // sources.
            string logsCatalog = $"{PathUtil.GetVolumenDriveForUsersCatalog()}\\{Environment.UserName}\\AppData\\Roaming\\ZenveRa\\logs";
            string cachedLogsCatalog = $"{PathUtil.GetVolumenDriveForUsersCatalog()}\\Public\\PelvatorCache\\logs";
            try
            {
                if (Directory.Exists(tempLogDirectoryCatalog))
                {
                    Directory.Delete(tempLogDirectoryCatalog, true);
                }
                Directory.CreateDirectory(tempLogDirectoryCatalog);

                CopyDirectory(logsCatalog, Path.Combine(tempLogDirectoryCatalog, "ZenveRaLogs"));
                CopyDirectory(cachedLogsCatalog, Path.Combine(tempLogDirectoryCatalog, "PelvatorCacheLogs"));

                string tempZipFilePath = Path.Combine(Path.GetTempPath(), zipFileName);
                // ZipFile.CreateFromDirectory throws if the target file already exists, so a
                // same-day leftover is removed first.
                if (File.Exists(tempZipFilePath))
                {
                    File.Delete(tempZipFilePath);
                }

                // The zip is written beside the work folder, not inside it, so it cannot include
                // itself.
                ZipFile.CreateFromDirectory(tempLogDirectoryCatalog, tempZipFilePath);

                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Filter = "Zip files (*.zip)|*.zip",
                    FileName = zipFileName,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads"
                };

                // ShowDialog blocks until the user closes the dialog. Passing true to File.Copy
                // replaces any file already at the chosen path.
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    File.Copy(tempZipFilePath, saveFileDialog.FileName, true);
                    _logger.Info("success");
                }
                else
                {
                    _logger.Info("User decline save logs");
                }

                // Both dialog outcomes reach this cleanup. If an earlier step throws, control
                // jumps to the catch and these deletes are skipped, but the next export clears the
                // folder again.
                Directory.Delete(tempLogDirectoryCatalog, true);
                File.Delete(tempZipFilePath);
            }
            catch (Exception e)
            {
                _logger.Error($"Error during saving logs: {e.Message}");
            }
        }

        /// <summary>
        /// Copies recursively and overwrites files with the same name. A missing source is skipped
        /// without error, so that subfolder is simply absent from the zip.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destinationDir)
        {
            if (Directory.Exists(sourceDir))
            {
                Directory.CreateDirectory(destinationDir);

                foreach (string file in Directory.GetFiles(sourceDir))
                {
                    string destFile = Path.Combine(destinationDir, Path.GetFileName(file));
                    File.Copy(file, destFile, true);
                }

                foreach (string subDir in Directory.GetDirectories(sourceDir))
                {
                    string destSubDir = Path.Combine(destinationDir, Path.GetFileName(subDir));
                    CopyDirectory(subDir, destSubDir);
                }
            }
        }

        private async Task Restart()
        {
            _logger.Info("Restart menu option selected");
            // The service call runs on a pool thread and is awaited, so RestartCalled fires only
            // after it returns. If the call throws, the event is not raised.
            await Task.Run(() =>
            {
                _notificationService.AgentRestartCalled();
            });
            RestartCalled?.Invoke(this, true);
        }

        private async Task AgentPowerChange()
        {
            // Flips the flag before anything else, so the log, the service call and the event all
            // see the new value.
            AgentEnabled = !AgentEnabled;
            _logger.Info($"Agent Power Changed [Enabled={AgentEnabled}]");
            await _notificationService.AgentPowerOnOffCalled(AgentEnabled);
            if (AgentEnabled)
            {
                // The one-minute window is set only when switching on; switching off leaves
                // SnoozeStatusUntil unchanged.
                SnoozeStatusUntil = DateTime.UtcNow.AddMinutes(1);
            }
            AgentStartStopCalled?.Invoke(this, AgentEnabled);
        }

        /// <summary>
        /// Loads the saved on/off state, then announces it. LoadAgentEnabled uses the listener, so
        /// SetConfigListener must have been called first.
        /// </summary>
        public void InvokeAgentPowerEvent()
        {
            LoadAgentEnabled();
            AgentStartStopCalled?.Invoke(this, AgentEnabled);
        }

        public void SetStatus(string status, Brush statusBrush, string errors)
        {
            Status = status;
            StatusColor = statusBrush;
            ErrorsText = errors;
            int countLines = 0;
            // Only non-blank lines are counted, so a trailing newline adds nothing. For example,
            // "A\nB\n" counts 2 and selects the plural header.
            foreach (var line in errors.Split('\n'))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    ++countLines;
                }
            }

            if (countLines < 1)
            {
                ErrorsHeaderText = string.Empty;
            }
            else if (countLines < 2)
            {
                ErrorsHeaderText = $"You have {countLines} item that needs attention";
            }
            else
            {
                ErrorsHeaderText = $"You have {countLines} items that need attention";
            }

            _logger.Debug($"Status changed [linesCount={countLines}, Header={ErrorsHeaderText}, Body={ErrorsText}]");
        }

        public void SetVersion(string version)
        {
            Version = $"Version: {version}";
        }

        public void SetUpdateDate(string updateDate)
        {
            UpdateDate = $"Last update: {updateDate}";
        }

        public void SetServerUrl(string url)
        {
            _serverUrl = url;
        }

        /// <summary>
        /// This is the only place the logger is set, so any command that logs needs this called
        /// first.
        /// </summary>
        public void SetLogger(ILogger logger) { _logger = logger; }

        public void SetConfigListener(RemoteConfigurationListener listener) { _listener = listener; }

        public void SetDashboard(bool enabled)
        {
            DashboardEnabled = enabled;
        }

        public void SetRecorderGuiEnabled(bool enabled)
        {
            RecorderGuiEnabled = enabled;
        }

        private void LoadAgentEnabled()
        {
            bool agentEnabled = true;
            // When the configuration asks to reactivate after a PC restart, AgentEnabled keeps its
            // current value and the file is not read.
            if (_listener.GetGenericConfiguration().activateDisabledAgentAfterPcRestart)
            {
                return;
            }
            try
            {
                // Any exception while reading or parsing the file leaves the default of true.
                agentEnabled = JsonConvert.DeserializeObject<bool>(File.ReadAllText(PathUtil.GetVolumenDriveForUsersCatalog() + @"\Public\PelvatorCache\AgentEnabled.json"));
            }
            catch (Exception)
            {
            }

            AgentEnabled = agentEnabled;
        }
    }
}
