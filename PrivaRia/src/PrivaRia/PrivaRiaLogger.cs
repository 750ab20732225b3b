/*
 * Static wrapper that forwards Info messages to one shared logger; Init must run before any Info
 * call.
 */
using GarleVik.Log;

namespace PrivaRia
{
    
    public class PrivaRiaLogger
    {
        private static PelvatorMainLogger logger;

        public static void Init(PelvatorMainLogger logger)
        {
            PrivaRiaLogger.logger = logger;
        }

        public static void Info(string log)
        {
            logger.Info(log);
        }
        
    }
}
