using System.Net;
using GarleVik.Log;
using GarleVik.Network;

namespace BelsaVik.Status.Monitors;

/// <summary>
/// Asks the server at baseUrl at once and then every 5 minutes; "Server error" while it does not
/// answer 200.
/// </summary>
public class ServerErrorMonitor : ComponentStatusProvider
{
    private const int MonitoringPeriodMs = 300000; //5 Minutes
    private readonly string _baseUrl;
    private readonly ILogger _logger;
    private readonly Timer _timer;

    public ServerErrorMonitor(EventHandler<StatusNotification> handler, string baseUrl, ILogger logger) : base(handler)
    {
        _baseUrl = baseUrl;
        _logger = logger;
        _timer = new Timer(Check, null, 0, MonitoringPeriodMs);
    }

    private void Check(object state)
    {
        try
        {
            var status = RestCaller.Call(_baseUrl, new Dictionary<string, string>());
            if (status == HttpStatusCode.OK)
            {
                ClearErrorState();
                return;
            }

            _logger.Error($"Server error [url={_baseUrl}, status={status}]");
        }
        catch (Exception e)
        {
            _logger.Error($"Server error [url={_baseUrl}, error={e.Message}]");
        }

        SetErrorState();
    }

    protected override string ComponentErrorMsg() => "Server error";
    protected override string MonitorErrorMsg() => string.Empty;
    protected override string UnsyncErrorMsg() => string.Empty;
    protected override string RecordingMsg() => string.Empty;
    protected override string BrowserSynchErrorMsg() => string.Empty;
}
