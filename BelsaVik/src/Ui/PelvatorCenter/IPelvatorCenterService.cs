/*
 * Contract for the Pelvator Center service. Initialize supplies a logger, a remote configuration
 * listener and a server URL. Handlers react to status and visibility changes, and restart and
 * start/stop requests are raised to subscribers as events.
 */
using System;
using GarleVik.Log;
using BelsaVik.Configuration.Remote;
using BelsaVik.Notifications.Service;

namespace BelsaVik.Ui.PelvatorCenter
{
    public interface IPelvatorCenterService
    {
        bool IsPelvatorCenterVisible { get; }
        void OpenPelvatorCenter();
        void OnStatusChanged(object sender, string status);
        void OnIndividualDashboardVisibilityChange(object sender, bool dashboardEnabled);
        void OnRecorderVisibilityChange(object sender, bool recorderEnabled);
        void Initialize(ILogger logger, RemoteConfigurationListener listener, string serverUrl);
        event EventHandler<bool> RestartCalled;
        event EventHandler<bool> AgentStartStopCalled;
        void DisposeService();
        void AgentStartStopMessageOnStart();
    }
}
