/*
 * Keeps a local list of agent notifications, shows them one at a time in a popup window, and
 * tracks the user's snooze state. A 300-second config timer fetches parameters that set
 * identifiers, display time and the notification poll interval, and that start or stop a second
 * timer. The second timer downloads notifications and a concierge tip into a keyed cache, which
 * feeds a filtered, date-sorted bound collection. Snooze and button actions are queued as agent
 * messages and posted after a successful config fetch. Settings, notifications and queued messages
 * are saved as JSON files in the working directory and reloaded by the constructor; the URLs are
 * only set by SetUrls, so it needs to run before the first timer tick.
 */
using DynamicData;
using DynamicData.Binding;
using GarleVik.Log;
using GarleVik.Network;
using GarleVik.Remote;
using GarleVik.Version;
using BelsaVik.Notifications.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ILogger = GarleVik.Log.ILogger;

namespace BelsaVik.Notifications.Service
{
    public partial class NotificationService : ReactiveObject, INotificationService
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private string apiUrl = null!;
        private string adminUrl = null!;
        private string baseUrl = null!;
        /// <summary>
        /// Paths appended to the URLs from SetUrls; the notification and concierge paths get an
        /// identifier appended, and the config path gets the user name.
        /// </summary>
        private const string EndpointNotifications = "api/agent/agent-notification/id";
        private const string EndpointConcierge = "api/agent/agent-ai-snapshot/id";
        private const string EndpointAgentMessages = "api/agent/message";
        private const string EndpointConfig = "api/agent/parameters";

        /// <summary>
        /// Filled from the config response, and agentUuid is also restored from settings; while
        /// they are empty, URLs built from them end in a slash.
        /// </summary>
        private string agentUuid = string.Empty;
        private string memberUuid = string.Empty;

        /// <summary>
        /// Header names sent with the config request only.
        /// </summary>
        private const string HostName = "host-name";
        private const string UserName = "user-name";
        private const string AgentVersion = "agent-version";

        private readonly ILogger _logger;

        /// <summary>
        /// Seconds handed to each NotificationWindow; it stays 15 until a config response replaces
        /// it.
        /// </summary>
        private int _displayTime = 15;
        /// <summary>
        /// Date of the newest concierge snapshot already turned into a notification.
        /// </summary>
        private DateTime _lastConciergeTipDate = DateTime.MinValue;
        private DispatcherTimer configTimer = null!;
        private DispatcherTimer notificationsTimer = null!;
        private NotificationWindow? notificationWindow;

        /// <summary>
        /// Keyed by Id, so adding a notification whose Id is already present replaces it instead of
        /// duplicating it; the constructor assigns a fresh cache before wiring the pipeline.
        /// </summary>
        private SourceCache<Notification, string> _notificationCache = new(x => x.Id);
        /// <summary>
        /// Read-only view of the cache, filled by the pipeline built in the constructor.
        /// </summary>
        public IObservableCollection<Notification> Notifications { get; }
        private IDisposable notificationsDisposable = null!;
        private Action? _openPelvatorCenterAction;
        /// <summary>
        /// Queue of messages not yet posted; it is written to AgentMessages.json after each change.
        /// </summary>
        private List<AgentMessage> AgentMessages { get; set; } = [];

        /// <summary>
        /// Source-generated notifying properties for bindings; they are set only inside this class.
        /// </summary>
        [Reactive]
        public partial bool SnoozeEnabled { get; private set; }

        [Reactive]
        public partial bool NotificationsEnabled { get; private set; }

        [Reactive]
        public partial bool AllowUserToDisableAgent { get; private set; }

        [Reactive]
        public partial bool SnoozeAdditionalOptionsEnabled { get; private set; }

        /// <summary>
        /// UTC instant until which a timed snooze lasts; a past value means no timed snooze.
        /// </summary>
        public DateTime SnoozedTo { get; private set; }
        /// <summary>
        /// Permanent snooze, which wins over SnoozedTo in every snooze check.
        /// </summary>
        private bool SnoozePermanentEnabled { get; set; }

        public NotificationService(ILogger logger)
        {
            _logger = logger;

            _notificationCache = new SourceCache<Notification, string>(x => x.Id);

            Notifications = new ObservableCollectionExtended<Notification>();

            // The filter runs when an item is added or updated, not again as time passes. An item
            // older than 24 hours therefore only leaves Notifications when CheckNotificationsDate
            // removes it from the cache. Items appear newest first.
            notificationsDisposable = _notificationCache.Connect()
                .Filter(notification => notification.EventDateUtc >= DateTime.UtcNow.AddHours(-24))
                .Sort(SortExpressionComparer<Notification>.Descending(notification => notification.EventDateUtc))
                .Bind(Notifications)
                .Subscribe();

            // Relative paths, resolved against the process's working directory.
            notificationLogger = CreateLogger("..\\logs\\notifications.log");
            notificationUserActionLogger = CreateLogger("..\\logs\\notificationUserActions.log");

            // Order matters. Stored notifications go straight into the cache and bypass
            // AddNotification, so they load even though NotificationsEnabled is still false.
            // GetSettings then restores the flags.
            ReadNotifications();
            ReadAgentMessages();
            GetSettings();

            // DispatcherTimer ticks on the dispatcher thread, so every fetch and file write below
            // runs there. The first config fetch happens only at the first 300-second tick.
            configTimer = new DispatcherTimer();
            configTimer.Interval = TimeSpan.FromSeconds(300);
            configTimer.Tick += ConfigTimer_Elapsed;
            configTimer.Start();

            // Not started here; GetNotificationsConfig sets its interval and starts it once a
            // config response enables notifications.
            notificationsTimer = new DispatcherTimer();
            notificationsTimer.Interval = TimeSpan.FromSeconds(60);
            notificationsTimer.Tick += NotificationsTimer_Elapsed;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Detaches the timer handlers and stops the pipeline from updating Notifications; any
        /// window still open is disposed.
        /// </summary>
        public void DisposeService()
        {
            notificationsDisposable.Dispose();
            configTimer.Tick -= ConfigTimer_Elapsed;
            notificationsTimer.Tick -= NotificationsTimer_Elapsed;
            notificationWindow?.Dispose();
        }

        private const int MaxFileSizeBytes = 10_000_000; // 10 MB
        private const int MaxRetainedLogFilesCount = 5;
        private readonly Logger notificationLogger;
        private readonly Logger notificationUserActionLogger;

        /// <summary>
        /// Each file rolls daily and at most five files are kept. Under Serilog's defaults, writing
        /// stops for the rest of the period once a file reaches 10 MB. The shared flag lets other
        /// processes write to the same file.
        /// </summary>
        private Logger CreateLogger(string output) =>
            new LoggerConfiguration()
                .WriteTo.File(new CustomFormatter(),
                    output,
                    fileSizeLimitBytes: MaxFileSizeBytes,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: MaxRetainedLogFilesCount)
                .Enrich.WithThreadId()
                .Enrich.FromLogContext()
                .CreateLogger();

        /// <summary>
        /// While notifications are disabled, the item is dropped, not queued.
        /// </summary>
        public void AddNotification(Notification notification, bool save = false)
        {
            if (!NotificationsEnabled) return;

            _notificationCache.AddOrUpdate(notification);

            // Caps the cache at 1000 entries by removing the first key the cache enumerates, which
            // need not be the oldest by date; for example, the 1001st distinct Id brings the count
            // back to 1000.
            if (_notificationCache.Count > 1000)
            {
                _notificationCache.RemoveKey(_notificationCache.Keys.First());
            }
            // Callers adding a batch pass false and save once afterwards.
            if (save)
            {
                SaveNotifications();
            }

            // Opens a window only if none is open; otherwise the item waits for the current
            // window's callback.
            ShowNotification();
        }

        /// <summary>
        /// Invoked by NotificationWindow when it closes; clearing notificationWindow here is what
        /// lets ShowNotification open the next one.
        /// </summary>
        private void NotificationWindowCallback(string id, NotificationCloseOption option, bool enableSnooze)
        {
            // The window identifies its notification by Id; if that notification was removed in
            // the meantime, nothing is marked.
            var notification = _notificationCache.Items.FirstOrDefault(x => x.Id == id);
            if (notification != null) notification.WasShown = true;

            notificationWindow?.Close();
            notificationWindow = null;

            // The window's snooze choice gives a one-hour snooze.
            if (enableSnooze)
            {
                SnoozeNotifications(TimeSpan.FromHours(1));
                SaveSettings();
            }
            // The first comparison is implied by the second, so only OpenPelvatorCenter invokes
            // the action.
            if (option != NotificationCloseOption.ClosedByUser && option == NotificationCloseOption.OpenPelvatorCenter)
            {
                _openPelvatorCenterAction?.Invoke();
            }

            // Chains to the next unshown notification, so a backlog is shown one window after
            // another.
            ShowNotification();
        }

        /// <summary>
        /// Picks the oldest notification not yet shown. When snoozed, it marks that one shown and
        /// recurses, so every pending item is consumed without a window; the recursion depth equals
        /// the number of pending items, at most the 1000 the cache holds.
        /// </summary>
        private void ShowNotification()
        {
            var notification = _notificationCache.Items
                .Where(n => n.WasShown == false)
                .OrderBy(n => n.EventDateUtc)
                .FirstOrDefault();

            if (notification == null) return;

            if (SnoozePermanentEnabled || SnoozedTo > DateTime.UtcNow)
            {
                SnoozeEnabled = true;
                notification.WasShown = true;
                ShowNotification();
                return;
            }

            SnoozeEnabled = false;
            // Only one window is open at a time; the picked item stays unshown for a later call.
            if (notificationWindow != null) return;

            notificationWindow = new NotificationWindow(notification, NotificationWindowCallback, _displayTime);

            // Logged before Show is called.
            notificationLogger.Information($"Notification shown [id={notification.Id}, Title={notification.Title}]");

            notificationWindow.Show();
        }

        /// <summary>
        /// Called by the notifications timer. It first refreshes SnoozeEnabled, so the flag falls
        /// back to false once SnoozedTo has passed. It then gathers the update notice, the
        /// concierge tip and the server list.
        /// </summary>
        private void GetNotifications()
        {
            if (SnoozePermanentEnabled || SnoozedTo > DateTime.UtcNow)
            {
                SnoozeEnabled = true;
            }
            else
            {
                SnoozeEnabled = false;
            }

            try
            {
                GetUpdateNotification();
                GetConciergeTip();

                // The notification and concierge requests send no extra headers.
                Dictionary<string, string> headers = [];
                RestCaller.Call($"{apiUrl}/{EndpointNotifications}/{agentUuid}", out List<NotificationResponse> notificationResponses, headers);
                // Each item goes through AddNotification with save false, so a disabled flag drops
                // it and an Id already present is replaced; the list is saved once after the loop.
                foreach (var notificationResponse in notificationResponses)
                {
                    AddNotification(notificationResponse, false);
                    notificationLogger.Information($"Downloaded new notification [id={notificationResponse.Id}, Timestamp={notificationResponse.Timestamp}, Title={notificationResponse.Title}]");
                }

                SaveNotifications();

                notificationLogger.Information($"Downloaded new notifications [Count={notificationResponses.Count}]");
            }
            catch (Exception ex)
            {
                // Only the list request and loop reach this handler, because the update and
                // concierge steps catch their own errors. Items added before a failure stay in the
                // cache but are not saved in this pass.
                notificationLogger.Error($"Cannot fetch agent notifications [endpoint={apiUrl}/{EndpointNotifications},agentuuid={agentUuid},error={ex.Message}]");
            }
        }

        /// <summary>
        /// Unlike the other requests, the tip comes from baseUrl and memberUuid.
        /// </summary>
        private void GetConciergeTip()
        {
            try
            {
                Dictionary<string, string> headers = [];
                var result = RestCaller.Call($"{baseUrl}/config/{EndpointConcierge}/{memberUuid}", out ConciergeSnapshotResponse conciergeSnapshotResponse, headers);

                // A non-OK status or empty snapshot text leaves the previous tip in place.
                if (result != HttpStatusCode.OK || string.IsNullOrEmpty(conciergeSnapshotResponse.notificationSnapshot))
                {
                    notificationLogger.Information($"Concierge snapshot result code = {result} or result was empty");
                    return;
                }

                notificationLogger.Information($"Concierge snapshot result snapshot = {conciergeSnapshotResponse.date}, {conciergeSnapshotResponse.notificationSnapshot}");

                // _lastConciergeTipDate starts at DateTime.MinValue and is not persisted, so after
                // a restart the first non-empty snapshot is shown again.
                if (_lastConciergeTipDate < conciergeSnapshotResponse.date)
                {
                    _lastConciergeTipDate = conciergeSnapshotResponse.date;
                    // The fixed Id "-2" makes each newer tip replace the previous one in the
                    // cache. Its event time is the moment of download, not the snapshot date, and
                    // baseUrl plus "/individual-user" is passed as the last argument.
                    AddNotification(new Notification("-2", "Concierge", conciergeSnapshotResponse.notificationSnapshot, DateTime.UtcNow, NotificationType.Concierge, baseUrl + "/individual-user"));
                }
            }
            catch (Exception ex)
            {
                notificationLogger.Error($"Cannot fetch concierge snapshot [endpoint={baseUrl}/config/{EndpointConcierge}/{memberUuid},agentuuid={agentUuid},error={ex.Message}]");
            }
        }

        /// <summary>
        /// A marker file in the parent directory signals a finished update. It is deleted after the
        /// notice is added, so the notice appears once per marker. Errors are ignored, and a marker
        /// that could not be deleted is seen again on the next poll.
        /// </summary>
        private void GetUpdateNotification()
        {
            try
            {
                if (File.Exists(@"..\agentUpdated"))
                {
                    // The fixed Id "-1" means a repeated notice replaces the earlier one.
                    var notification = new Notification("-1", "New version installed", "The PELVATOR Connect App has been succesfully updated to version " + GetAgentVersion(), DateTime.UtcNow, NotificationType.Information);
                    AddNotification(notification);
                    File.Delete(@"..\agentUpdated");
                    _logger.Info($"Added new notyfication: Update finished");
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs on each config tick. A successful response updates identifiers, timing and flags,
        /// saves them and flushes the message queue. A thrown error stops notification polling
        /// until a later success, and a null response changes nothing. In every case the config
        /// timer is restarted and old notifications are pruned.
        /// </summary>
        private void GetNotificationsConfig()
        {
            string username = GetUsername();
            try
            {
                Dictionary<string, string> headers = new()
                {
                    { HostName, Environment.MachineName },
                    { UserName, username },
                    { AgentVersion, GetAgentVersion() }
                };
                RestCaller.Call($"{adminUrl}/{EndpointConfig}/{username}", out NotificationAgentParameters notificationAgentParameters, headers);

                if (notificationAgentParameters != null)
                {
                    agentUuid = notificationAgentParameters.AgentUuid;
                    memberUuid = notificationAgentParameters.MemberUuid;
                    // Stopping before changing the interval and starting again makes the countdown
                    // restart from now with the new value, which is given in seconds.
                    notificationsTimer.Stop();
                    notificationsTimer.Interval = TimeSpan.FromSeconds(notificationAgentParameters.NotificationRequestInterval);
                    _displayTime = notificationAgentParameters.NotificationDisplayTime;
                    AllowUserToDisableAgent = notificationAgentParameters.AllowUserToDisableAgent;
                    SnoozeAdditionalOptionsEnabled = notificationAgentParameters.NotificationSnoozeOptions;
                    NotificationsEnabled = notificationAgentParameters.EnableNotifications;
                    // Turning off the snooze options cancels a permanent snooze but keeps a timed
                    // one.
                    if (!notificationAgentParameters.NotificationSnoozeOptions)
                    {
                        SnoozePermanentEnabled = false;
                    }
                    if (notificationAgentParameters.EnableNotifications)
                    {
                        notificationsTimer.Start();
                    }
                    else
                    {
                        notificationsTimer.Stop();
                    }
                    SaveSettings();
                    notificationLogger.Information($"Notification config downloaded [Enabled={notificationAgentParameters.EnableNotifications}, Interval={notificationAgentParameters.NotificationRequestInterval}, DisplayTime={notificationAgentParameters.NotificationDisplayTime}]");
                    // Flushed here because agentUuid has just been set from the response, and
                    // SendAgentMessages compares it with each queued message.
                    SendAgentMessages();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Cannot fetch notifications [endpoint={EndpointConfig},user={username},error={ex.Message}]");
                notificationsTimer.Stop();
            }

            // Restarting means the next config fetch comes 300 seconds after this one finished,
            // not after it began.
            configTimer.Stop();
            configTimer.Interval = TimeSpan.FromSeconds(300);
            configTimer.Start();

            // Runs on every config tick, so items older than 24 hours are pruned about every five
            // minutes.
            CheckNotificationsDate();
        }

        /// <summary>
        /// Captures the current agentUuid in the message and saves the queue at once, so the
        /// message survives a restart before it is sent.
        /// </summary>
        private void AddAgentMessage(string message, AgentMessageCategory category, AgentMessageLevel level)
        {
            AgentMessages.Add(new AgentMessage(GetUsername(), agentUuid, Environment.MachineName, level, category, DateTime.UtcNow, message));
            SaveAgentMessages();
        }

        /// <summary>
        /// When the current agentUuid is not null, messages recorded under a different one are
        /// removed without being posted. The rest are posted one by one and removed only on
        /// success. Example: three queued messages, one with another agent's id and one whose post
        /// fails, leave one queued. Removal happens afterwards because a List cannot change during
        /// foreach.
        /// </summary>
        private void SendAgentMessages()
        {
            var agentMessagesSent = new List<AgentMessage>();
            foreach (var agentMessage in AgentMessages)
            {
                if (agentUuid != agentMessage.AgentUuid && agentUuid != null)
                {
                    agentMessagesSent.Add(agentMessage);
                }
                else if (SendAgentMessage(agentMessage))
                {
                    agentMessagesSent.Add(agentMessage);
                }
            }


            foreach (var agentMessage in agentMessagesSent)
            {
                AgentMessages.Remove(agentMessage);
            }

            SaveAgentMessages();
        }

        /// <summary>
        /// StringEnumConverter writes enums as names; a write failure is logged and the in-memory
        /// queue is kept.
        /// </summary>
        private void SaveAgentMessages()
        {
            try
            {
                var serializerSettings = new JsonSerializerSettings();
                serializerSettings.Converters.Add(new StringEnumConverter());
                serializerSettings.Formatting = Formatting.Indented;
                var json = JsonConvert.SerializeObject(AgentMessages, serializerSettings);
                File.WriteAllText("AgentMessages.json", json);
            }
            catch (Exception ex)
            {
                notificationUserActionLogger.Error("Saving AgentMessages.json failed [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Adds to the existing queue rather than replacing it; a missing file just means an empty
        /// queue.
        /// </summary>
        private void ReadAgentMessages()
        {
            try
            {
                var text = File.ReadAllText("AgentMessages.json");
                List<AgentMessage> agentMessages = JsonConvert.DeserializeObject<List<AgentMessage>>(text)!;
                AgentMessages.AddRange(agentMessages);
            }
            catch (FileNotFoundException ex)
            {
                notificationUserActionLogger.Warning("AgentMessages.json not found");
            }
            catch (Exception ex)
            {
                notificationUserActionLogger.Error("Reading AgentMessages.json failed [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Posts one message as JSON to the agent-message endpoint. It returns true only when
        /// RestCaller.Post reports success, and any exception counts as failure, so the message
        /// stays queued.
        /// </summary>
        private bool SendAgentMessage(AgentMessage agentMessage)
        {
            string username = GetUsername();

            try
            {
                var url = $"{apiUrl}/{EndpointAgentMessages}";

                var serializerSettings = new JsonSerializerSettings();
                serializerSettings.Converters.Add(new StringEnumConverter());
                serializerSettings.Formatting = Formatting.Indented;

                var serializedAgentMessage = JsonConvert.SerializeObject(agentMessage, serializerSettings);

                return RestCaller.Post(url, serializedAgentMessage, _logger);
            }
            catch (Exception ex)
            {
                _logger.Error($"Cannot fetch notifications [endpoint={EndpointConfig},user={username},error={ex.Message}]");
                return false;
            }
        }

        /// <summary>
        /// appUrl serves notifications and agent messages, adminUrl serves the config request, and
        /// baseUrl serves the concierge tip.
        /// </summary>
        public void SetUrls(string adminUrl, string appUrl, string baseUrl)
        {
            apiUrl = appUrl;
            this.adminUrl = adminUrl;
            this.baseUrl = baseUrl;
        }

        /// <summary>
        /// Example: one hour sets SnoozedTo to one hour after now and queues "Snooze enabled for
        /// 1:00 hour". A timed snooze replaces a permanent one.
        /// </summary>
        public void SnoozeNotifications(TimeSpan time)
        {
            SnoozedTo = DateTime.UtcNow.Add(time);
            SnoozeEnabled = true;
            notificationUserActionLogger.Information($"Notifications snoozed to {SnoozedTo.ToLocalTime()}");
            SnoozePermanentEnabled = false;
            SaveSettings();
            AddAgentMessage($"Snooze enabled for {time.TotalHours}:{time.Minutes:00} hour", AgentMessageCategory.Snooze, AgentMessageLevel.Info);
        }

        /// <summary>
        /// SnoozedTo is left unchanged, so clearing only the permanent flag, as
        /// GetNotificationsConfig can, may leave an earlier timed snooze active.
        /// </summary>
        public void PermanentlySnoozeNotifications()
        {
            SnoozePermanentEnabled = true;
            SnoozeEnabled = true;
            notificationUserActionLogger.Information($"Notifications snoozed permanently");
            SaveSettings();
            AddAgentMessage("Snooze enabled permanently", AgentMessageCategory.Snooze, AgentMessageLevel.Info);
        }

        public void UnSnoozeNotifications()
        {
            SnoozePermanentEnabled = false;
            // Setting SnoozedTo to now makes every later SnoozedTo > UtcNow check false.
            SnoozedTo = DateTime.UtcNow;
            SnoozeEnabled = false;
            notificationUserActionLogger.Information($"Notifications snooze disabled");
            SaveSettings();
            AddAgentMessage("Snooze disabled", AgentMessageCategory.Snooze, AgentMessageLevel.Info);
        }

        /// <summary>
        /// Snoozes until the next local midnight, stored in UTC. Example: at 15:00 local time in a
        /// UTC+2 zone, today's date plus one day is 00:00 local tomorrow, which is 22:00 UTC today.
        /// </summary>
        public void SnoozeNotificationsEOD()
        {
            SnoozedTo = DateTime.Now.Date.AddDays(1).ToUniversalTime();
            SnoozeEnabled = true;
            notificationUserActionLogger.Information($"Notifications snoozed to {SnoozedTo.ToLocalTime()}");
            SaveSettings();
            AddAgentMessage("Snooze enabled until end of day", AgentMessageCategory.Snooze, AgentMessageLevel.Info);
        }
        /// <summary>
        /// Queues the message and tries to send the queue at once on the calling thread.
        /// </summary>
        public void AgentRestartCalled()
        {
            AddAgentMessage("Restart button was used", AgentMessageCategory.Button, AgentMessageLevel.Info);
            SendAgentMessages();
        }

        /// <summary>
        /// Queues the message on the calling thread and posts the queue on a thread-pool thread;
        /// the returned task completes after that send attempt.
        /// </summary>
        public async Task AgentPowerOnOffCalled(bool enabled)
        {
            string action = $"Power button was used Agent Enabled={enabled}";
            AddAgentMessage(action, AgentMessageCategory.Button, AgentMessageLevel.Info);
            await Task.Run(() =>
            {
                SendAgentMessages();
            });
        }

        /// <summary>
        /// The stored action is invoked when a window closes with the matching close option.
        /// </summary>
        public void SetOpenPelvatorCenterAction(Action action)
        {
            _openPelvatorCenterAction = action;
        }

        /// <summary>
        /// There is no await inside, so the handler runs synchronously on the dispatcher thread,
        /// and the network request holds that thread until it is done.
        /// </summary>
        private async void ConfigTimer_Elapsed(object? sender, EventArgs e)
        {
            GetNotificationsConfig();
        }

        /// <summary>
        /// Shows any pending notification even when the fetch added nothing.
        /// </summary>
        private async void NotificationsTimer_Elapsed(object? sender, EventArgs e)
        {
            GetNotifications();
            ShowNotification();
        }

        /// <summary>
        /// Returns an empty string on failure, which then goes into the version header and the
        /// update text.
        /// </summary>
        private string GetAgentVersion()
        {
            try
            {
                return VersionProvider.VersionWithDots;
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to GetAgentVersion " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// A domain-qualified name yields the part after the last backslash; a name without a
        /// backslash is returned whole, and an empty string is returned on failure.
        /// </summary>
        private string GetUsername()
        {
            try
            {
                return WindowsIdentity.GetCurrent().Name.Split('\\').Last();
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to GetAgentVersion " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Loaded once by the constructor. SnoozedTo is written with ToString and read with
        /// DateTime.Parse, so both use the current culture's format. A missing file is replaced by
        /// one holding the current defaults: SnoozedTo at DateTime.MinValue and the flags false.
        /// Notifications therefore stay disabled until a config response enables them.
        /// </summary>
        private void GetSettings()
        {
            try
            {
                var text = File.ReadAllText("NotificationSettings.json");
                Settings settings = JsonConvert.DeserializeObject<Settings>(text)!;
                SnoozedTo = DateTime.Parse(settings.SnoozedTo);
                SnoozePermanentEnabled = settings.SnoozePermanent;
                NotificationsEnabled = settings.NotificationsEnabled;
                agentUuid = settings.AgentUuid;
                AllowUserToDisableAgent = settings.AllowUserToDisableAgent;
                SnoozeAdditionalOptionsEnabled = settings.SnoozeAdditionalOptionsEnabled;
                // Same snooze rule as ShowNotification and GetNotifications, so the exposed flag
                // matches the restored state.
                if (SnoozePermanentEnabled || SnoozedTo > DateTime.UtcNow)
                {
                    SnoozeEnabled = true;
                }
                else
                {
                    SnoozeEnabled = false;
                }
                notificationUserActionLogger.Information($"Reading NotificationSettings.json succeeded [SnoozedTo={SnoozedTo.ToLocalTime()},SnoozePermanentEnabled={SnoozePermanentEnabled}]");
            }
            catch (FileNotFoundException ex)
            {
                SaveSettings();
            }
            catch (Exception ex)
            {
                notificationUserActionLogger.Error("Reading NotificationSettings.json failed [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Called after snooze changes and config updates; failures are only logged.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                var settings = new Settings
                {
                    SnoozePermanent = SnoozePermanentEnabled,
                    SnoozedTo = SnoozedTo.ToString(),
                    NotificationsEnabled = NotificationsEnabled,
                    AgentUuid = agentUuid,
                    AllowUserToDisableAgent = AllowUserToDisableAgent,
                    SnoozeAdditionalOptionsEnabled = SnoozeAdditionalOptionsEnabled
                };
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText("NotificationSettings.json", json);
            }
            catch (Exception ex)
            {
                notificationUserActionLogger.Error("Saving NotificationSettings.json failed [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Persists right away; a key that is not present leaves the cache as it was.
        /// </summary>
        public void RemoveNotification(string uuid)
        {
            _notificationCache.RemoveKey(uuid);
            SaveNotifications();
        }

        /// <summary>
        /// Also removes the fixed update and concierge entries; because _lastConciergeTipDate is
        /// kept, the same tip is not added again.
        /// </summary>
        public void ClearNotifications()
        {
            _notificationCache.Clear();
            SaveNotifications();
        }

        /// <summary>
        /// Collects keys first, removes them in one batch, then saves even if nothing was removed.
        /// </summary>
        private void CheckNotificationsDate()
        {
            List<string> ids = [];
            foreach (var keyValue in _notificationCache.KeyValues)
            {
                if (keyValue.Value.EventDateUtc < DateTime.UtcNow.AddHours(-24))
                {
                    ids.Add(keyValue.Key);
                }
            }

            _notificationCache.RemoveKeys(ids);

            SaveNotifications();
        }

        /// <summary>
        /// Saves the bound view rather than the cache, so the file holds only items that passed the
        /// 24-hour filter, newest first; each item is converted to NotificationResponse for
        /// serialization.
        /// </summary>
        private void SaveNotifications()
        {
            try
            {
                var notifications = Notifications.ToList();
                List<NotificationResponse> notificationResponses = [];
                foreach (var notification in notifications)
                {
                    notificationResponses.Add(notification);
                }
                var json = JsonConvert.SerializeObject(notificationResponses, Formatting.Indented);
                File.WriteAllText("Notifications.json", json);
            }
            catch (Exception ex)
            {
                notificationUserActionLogger.Error("Saving Notifications.json failed [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Loaded items are marked shown, so a restart does not pop them up again.
        /// </summary>
        private void ReadNotifications()
        {
            try
            {
                var text = File.ReadAllText("Notifications.json");
                List<NotificationResponse> notificationResponses = JsonConvert.DeserializeObject<List<NotificationResponse>>(text)!;
                foreach (var notificationResponse in notificationResponses)
                {
                    Notification notification = notificationResponse;
                    notification.WasShown = true;
                    _notificationCache.AddOrUpdate(notification);
                }
                notificationUserActionLogger.Information($"Reading Notifications.json succeeded [SnoozedTo={SnoozedTo.ToLocalTime()},SnoozePermanentEnabled={SnoozePermanentEnabled}]");
            }
            catch (FileNotFoundException ex)
            {
                notificationUserActionLogger.Warning("Notifications.json not found");
            }
            catch (Exception ex)
            {
                notificationUserActionLogger.Error("Reading Notifications.json failed [" + ex.ToString() + "]");
            }
        }
    }

    /// <summary>
    /// JSON shape of NotificationSettings.json; SnoozedTo is kept as the text produced by
    /// DateTime.ToString rather than as a DateTime.
    /// </summary>
    public class Settings
    {
        public string AgentUuid { get; set; }
        public string SnoozedTo { get; set; }
        public bool SnoozePermanent { get; set; }
        public bool NotificationsEnabled { get; set; }

        public bool AllowUserToDisableAgent { get; set; }

        public bool SnoozeAdditionalOptionsEnabled { get; set; }

        public bool AllowUserToRecordBusinessAttributes {  get; set; }

        public Settings() { }
    }
}
