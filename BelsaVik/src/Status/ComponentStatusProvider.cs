/*
 * Base class for components that report their own health. Each instance takes the next number from
 * a counter shared by all subclasses when it is built, and raises its private StatusNotify event
 * carrying that id and a message its subclass supplies. A handler shaped like
 * SystemStatusProvider.OnStatusNotification can therefore keep one entry per component. Subclasses
 * call the protected Set methods to report a state and ClearErrorState to withdraw it, and Dispose
 * detaches every subscriber.
 */
using System;

namespace BelsaVik.Status
{
    public abstract class ComponentStatusProvider : IDisposable
    {
        /// <summary>
        /// Shared by every subclass and starting at 0, so the first instance gets id 1, the second
        /// id 2, and so on.
        /// </summary>
        private static int lastId;
        private int _id;
        private event EventHandler<StatusNotification> StatusNotify;

        #region Static Methods
        private static int GenId()
        {
            lastId++;
            return lastId;
        }
        #endregion

        /// <summary>
        /// The event is private, so the handler passed here is the only subscriber this class ever
        /// adds.
        /// </summary>
        public ComponentStatusProvider(EventHandler<StatusNotification> handler)
        {
            _id = GenId();
            StatusNotify += handler;
        }

        protected void SetErrorState()
        {
            StatusNotify?.Invoke(this, new StatusNotification { ErrorMessage = ComponentErrorMsg(), Id = _id });
        }

        protected void SetMonitorErrorState()
        {
            StatusNotify?.Invoke(this, new StatusNotification { ErrorMessage = MonitorErrorMsg(), Id = _id });
        }

        protected void SetUnsyncState()
        {
            StatusNotify?.Invoke(this, new StatusNotification { ErrorMessage = UnsyncErrorMsg(), Id = _id });
        }

        /// <summary>
        /// An empty message means the component has nothing to report, and a listener can drop it
        /// from a summary while keeping its id.
        /// </summary>
        protected void ClearErrorState()
        {
            StatusNotify?.Invoke(this, new StatusNotification { ErrorMessage = string.Empty, Id = _id });
        }

        #region Methods

        protected void SetBrowserState()
        {
            StatusNotify?.Invoke(this, new StatusNotification { ErrorMessage = BrowserSynchErrorMsg(), Id = _id });
        }

        protected void SetRecordingState()
        {
            StatusNotify?.Invoke(this, new StatusNotification { ErrorMessage = RecordingMsg(), Id = _id });
        }

        protected abstract string ComponentErrorMsg();
        protected abstract string MonitorErrorMsg();
        protected abstract string UnsyncErrorMsg();

        protected abstract string RecordingMsg();

        protected abstract string BrowserSynchErrorMsg();
        public void Dispose()
        {
            if (StatusNotify == null)
            {
                return;
            }
            // GetInvocationList returns a snapshot array, so removing handlers inside the loop
            // does not disturb the iteration. Afterwards the event is null, so later Set calls
            // raise nothing.
            foreach (Delegate subscriber in StatusNotify.GetInvocationList())
            {
                StatusNotify -= subscriber as EventHandler<StatusNotification>;
            }
        }
        #endregion
    }
}
