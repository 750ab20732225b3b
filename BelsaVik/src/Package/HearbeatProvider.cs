namespace BelsaVik.Package;

/// <summary>
/// The last heartbeat of one worker, as its status pipe's decoder sets it. The logic of the unused
/// HeartbeatServer, without the pipe.
/// </summary>
public class HearbeatProvider
{
    private readonly int _initialHeartbeatMinutes = 55;
    private readonly string _processName;
    private bool _alive = true;
    private DateTime _lastTimeStamp;

    public HearbeatProvider(string processName)
    {
        _processName = processName;
        // Starts 55 minutes ahead, giving the worker a grace period before the 5-minute staleness
        // check can fail.
        Started();
    }

    public void Set(DateTime timeStamp)
    {
        _lastTimeStamp = timeStamp;
    }

    public string GetKillInfo()
    {
        return $"No Hearbeat from ProcessName: {_processName}, last heartbeat TimeStamp: {_lastTimeStamp}, Time now: {DateTime.UtcNow}";
    }

    /// <summary>
    /// Returns false only on the second consecutive stale check. A single stale check is tolerated,
    /// and the next check resets the flag.
    /// </summary>
    public bool IsProcessAlive()
    {
        var aliveCheck = _lastTimeStamp > DateTime.UtcNow.AddMinutes(-5);
        if (!aliveCheck && !_alive)
        {
            _alive = true;
            return false;
        }

        _alive = aliveCheck;
        return true;
    }

    /// <summary>
    /// Restarts the 55-minute grace period, for example after the worker is relaunched.
    /// </summary>
    public void Started()
    {
        _lastTimeStamp = DateTime.UtcNow.AddMinutes(_initialHeartbeatMinutes);
    }
}
