using System;
using System.Threading;
using GarleVik.Log;

namespace GarleVik.Periodic
{
    /// <summary>
    /// Runs Action every period on a timer; what Action throws is logged and the timer goes on.
    /// </summary>
    public abstract class Periodic
    {
        private readonly int _periodMs;
        private readonly ILogger _logger;
        private Timer _timer;

        protected Periodic(int periodMs, ILogger logger)
        {
            _periodMs = periodMs;
            _logger = logger;
        }

        protected abstract void Action();

        public void Start()
        {
            _timer = new Timer(_ => Run(), null, 0, _periodMs);
        }

        public void Stop()
        {
            _timer?.Dispose();
        }

        private void Run()
        {
            try
            {
                Action();
            }
            catch (Exception e)
            {
                _logger?.Error($"{GetType().Name} failed: {e.Message}");
            }
        }
    }
}
