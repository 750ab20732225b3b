using System.Windows.Threading;
using GarleVik.Log;
using BelsaVik.Configuration.Remote;
using BelsaVik.Package;

namespace BelsaVik.Status.Monitors;

/// <summary>
/// Every minute on the UI thread, like the other periodic services: PackageManager's check of the
/// workers (which cycles them when a heartbeat is lost) and the task-level recording state,
/// reported as an error, the recording line, or clear.
/// </summary>
public class ComponentsMonitor : ComponentStatusProvider
{
    private const string ComponentsErrMsg = "PELVATOR.ai components are not running";
    private const string RecMsg = "PELVATOR.ai - Collecting data and task level recording in progress.";
    private readonly ILogger _logger;
    private readonly PackageManager _packageManager;
    private readonly DispatcherTimer _timer;

    public ComponentsMonitor(EventHandler<StatusNotification> handler, ILogger logger, PackageManager packageManager,
        RemoteConfigurationListener listener) : base(handler)
    {
        _logger = logger;
        _packageManager = packageManager;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _timer.Tick += (_, _) => Check();
        _timer.Start();
    }

    private void Check()
    {
        try
        {
            // Asked on every check: a change of the recording state posts its notification here.
            var recording = _packageManager.IsTaskLevelRecordingOn();
            if (!_packageManager.CheckComponentsRunning())
                SetErrorState();
            else if (recording)
                SetRecordingState();
            else
                ClearErrorState();
        }
        catch (Exception e)
        {
            _logger.Error("Components check error: " + e.Message);
        }
    }

    protected override string ComponentErrorMsg() => ComponentsErrMsg;
    protected override string MonitorErrorMsg() => string.Empty;
    protected override string UnsyncErrorMsg() => string.Empty;
    protected override string RecordingMsg() => RecMsg;
    protected override string BrowserSynchErrorMsg() => string.Empty;
}
