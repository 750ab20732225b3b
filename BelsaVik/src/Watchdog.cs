/*
 * Runs a callback every timeout milliseconds over and over; each Feed call restarts the countdown,
 * so the callback fires only once a full interval passes without a Feed.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace BelsaVik;

public class Watchdog : IDisposable
{
    private readonly Timer _timer;

    public Watchdog(int timeout, ElapsedEventHandler callback)
    {
        _timer = new Timer(timeout);
        _timer.Elapsed += callback;
        _timer.AutoReset = true;
    }

    public void Start()
    {
        _timer.Start();
    }

    /// <summary>
    /// Stopping and starting the timer resets its interval to the full timeout.
    /// </summary>
    public void Feed()
    {
        _timer.Stop();
        _timer.Start();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer?.Dispose();
    }
}
