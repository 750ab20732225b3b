using System;
using System.Windows.Interop;

namespace BelsaVik
{
    /// <summary>
    /// Hooks the WPF thread message pump and raises WmCloseEvent whenever a WM_CLOSE message passes
    /// through it.
    /// </summary>
    public class MessageFilter
    {
        /// <summary>
        /// The static ComponentDispatcher event holds a reference to this instance, so it keeps
        /// receiving messages for the life of the thread.
        /// </summary>
        public MessageFilter()
        {
            // The ComponentDispatcher offers a ThreadFilterMessage event
            // that is equivalent to the IMessageFilter.PreFilterMessage
            // method of a Windows Forms message filter.
            ComponentDispatcher.ThreadFilterMessage +=
                new ThreadMessageEventHandler(PreFilterMessage);

        }

        const int WM_CLOSE = 0x0010;
        public event EventHandler WmCloseEvent; 
        public void PreFilterMessage(ref MSG m, ref bool handled)
        {
            if (m.message == WM_CLOSE)
            {
                WmCloseEvent?.Invoke(this, new EventArgs());
                handled = true;
                return;
            }
            handled = false;
        }
    }
}
