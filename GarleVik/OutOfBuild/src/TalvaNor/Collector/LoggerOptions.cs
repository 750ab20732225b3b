using System;

namespace TalvaNor.Collector
{
    /// <summary>
    /// Process-wide debug flag set from the server log level.
    /// </summary>
    public class LoggerOptions
    {
        public static bool DebugState = false;

        public static void SetDebugState(string value)
        {
            // Any value containing "debug" in any case turns debug on. A null value throws.
            if (value.ToLower().Contains("debug"))
                DebugState=true;
            else
                DebugState=false;
        }
    }
}
