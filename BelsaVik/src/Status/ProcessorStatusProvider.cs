/*
 * Tracks whether task-level recording is on and turns each change of that flag into a single
 * informational notification. SetTaskLevelRecordingOn only stores the new value. The notification
 * is posted the next time IsTaskLevelRecordingOn is polled, by comparing the flag with the last
 * state seen. Posting goes through the dispatcher captured at construction: it runs directly when
 * the caller is already on that thread, otherwise through a blocking Invoke.
 */
using System;
using System.Windows.Threading;
using BelsaVik.Notifications.Service;

namespace BelsaVik.Status
{
    public class ProcessorStatusProvider
    {
        private bool _taskLevelRecordingOn;
        /// <summary>
        /// This holds the value last announced. Both flags start false, so a first poll with
        /// recording off posts nothing.
        /// </summary>
        private bool _taskLevelRecordingLastState;
        private readonly INotificationService _notificationService;
        // The UI thread's dispatcher (Application.Current's: the provider is built on that thread);
        // held, and invoked at Send as Invoke(Action) does, in forms that Mono's WindowsBase has too.
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        public ProcessorStatusProvider(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        public bool IsTaskLevelRecordingOn()
        {
            // Only the value at poll time counts. For example, setting true and then polling posts
            // the start notice; setting false and then true again before the next poll posts
            // nothing.
            if (_taskLevelRecordingOn != _taskLevelRecordingLastState)
            {
                if (_taskLevelRecordingOn)
                {
                    Notification notification = new Notification(
                        "-1",
                        "Start of recording",
                        "Task level recording has started.",
                        DateTime.UtcNow,
                        NotificationType.Information,
                        "");
                    AddNotificationSafe(notification);
                }
                else
                {
                    Notification notification = new Notification(
                        "-1",
                        "End of recording",
                        "Task level recording has ended.",
                        DateTime.UtcNow,
                        NotificationType.Information,
                        "");
                    AddNotificationSafe(notification);
                }

                // Storing the state after posting means repeated polls without a change add no
                // further notifications.
                _taskLevelRecordingLastState = _taskLevelRecordingOn;
            }
            return _taskLevelRecordingOn;
        }

        private void AddNotificationSafe(Notification notification)
        {
            // CheckAccess is true only on the dispatcher's own thread. From any other thread,
            // Invoke blocks the poller until the UI thread has added the notification.
            if (_dispatcher.CheckAccess())
            {
                _notificationService.AddNotification(notification, false);
            }
            else
            {
                _dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                {
                    _notificationService.AddNotification(notification, false);
                }));
            }

        }


        public void SetTaskLevelRecordingOn(bool value)
        {
            _taskLevelRecordingOn = value;
        }
    }
}
