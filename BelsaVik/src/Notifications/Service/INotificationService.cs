using DynamicData.Binding;

namespace BelsaVik.Notifications.Service
{
    using global::ReactiveUI;
    using ReactiveUI.SourceGenerators;
    using System;
    using System.Reactive;
    using System.Threading.Tasks;

    /// <summary>
    /// Notification service for the UI framework
    /// </summary>
    public interface INotificationService : IDisposable, IReactiveObject
    {
        IObservableCollection<Notification> Notifications { get; }

        [Reactive]
        DateTime SnoozedTo { get; }

        [Reactive]
        bool SnoozeEnabled { get; }
        
        [Reactive]
        bool NotificationsEnabled { get; }
        
        [Reactive]
        bool AllowUserToDisableAgent { get; }
        
        [Reactive]
        bool SnoozeAdditionalOptionsEnabled { get; }

        /// <summary>
        /// Adds a new notification to be displayed
        /// </summary>
        /// <param name="notification">The notification to be displayed</param>
        /// <param name="save">tell whether the notification have to be displayed on pelvator center or not</param>
        void AddNotification(Notification notification, bool save= false);

        /// <summary>
        /// Sets URLs that may be used in each notification
        /// </summary>
        /// <param name="adminUrl">The Admin Center's URL</param>
        /// <param name="appUrl">The Pelvator Center's URL</param>
        void SetUrls(string adminUrl, string appUrl, string baseUrl);

        /// <summary>
        /// Suppresses notifications for the given duration.
        /// </summary>
        void SnoozeNotifications(TimeSpan time);

        /// <summary>
        /// Suppresses notifications until UnSnoozeNotifications is called.
        /// </summary>
        void PermanentlySnoozeNotifications();
        
        void UnSnoozeNotifications();
        /// <summary>
        /// Suppresses notifications until the end of the day.
        /// </summary>
        void SnoozeNotificationsEOD();

        void AgentRestartCalled();

        /// <summary>
        /// Async, because turning the agent on or off may wait on other work.
        /// </summary>
        Task AgentPowerOnOffCalled(bool enabled);
        /// <summary>
        /// Callback used when a notification offers to open the Pelvator Center.
        /// </summary>
        void SetOpenPelvatorCenterAction(Action action);
        void DisposeService();
        void ClearNotifications();
        /// <summary>
        /// Removes the notification with the matching identifier.
        /// </summary>
        void RemoveNotification(string uuid);
    }
}
