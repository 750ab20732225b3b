/*
 * Gathers component messages into a dictionary keyed by component id and republishes them as a
 * combined summary. Each notification overwrites that component's entry. Every non-empty message
 * is then joined with a trailing newline, and the result is logged and raised through
 * SystemStatusChanged, so an empty summary means no component reports anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleVik.Log;

namespace BelsaVik.Status
{
    public class SystemStatusProvider
    {
        private readonly Dictionary<int, string> _statuses;
        private readonly ILogger _logger;
        public event EventHandler<string> SystemStatusChanged;

        #region Constructors

        public SystemStatusProvider(ILogger logger)
        {
            _logger = logger;
            _statuses = new Dictionary<int, string>();
        }
        #endregion


        public void OnStatusNotification(object sender, StatusNotification notification)
        {
            _statuses[notification.Id] = notification.ErrorMessage;
            SystemStatusChangedEvent();
        }

        protected void SystemStatusChangedEvent()
        {
            // For example, {1:"A", 2:"", 3:"B"} yields "A\nB\n". The order follows dictionary
            // enumeration, not sorted ids.
            var errorStateSummary = _statuses.Where(status => !string.IsNullOrEmpty(status.Value))
                .Aggregate(string.Empty, (current, status) => current + status.Value + "\n");

            _logger.Debug($"Status changed [ErrorStateSummary={errorStateSummary}]");

            SystemStatusChanged?.Invoke(this, errorStateSummary);
        }

    }
}
