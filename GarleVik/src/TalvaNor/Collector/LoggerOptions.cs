using System;
using System.Linq;

namespace TalvaNor.Collector
{
    /// <summary>
    /// Debug logging is on when the level string contains "debug" in any case, e.g. "DEBUG" or
    /// "TraceDebug".
    /// </summary>
    public class LoggerOptions
    {
        public static bool DebugState { get; set; } = false;

        public static void SetDebugState(string value)
        {
            // A null level throws here; AgentMonitor catches that and leaves the state unchanged.
            if (value.ToLower().Contains("debug")) 
                DebugState = true;
            else 
                DebugState = false;
        }
    }
}
