using GarleVik.Apps.HodSupport;
using GarleVik.Log;
using GarleVik.Utils;
using Newtonsoft.Json;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Configuration;

namespace HodRestoreTool
{
    static class HodRestoreTool
    {
        static void Main(string[] args)
        {
            // Configure the log file before anything logs, because Restore does all its work
            // inside its constructor. The file sits in Public\PelvatorCache\logs on the users drive.
            PelvatorMainLogger.ConfigureLogger(System.IO.Path.Combine(PathUtil.GetVolumenDriveForUsersCatalog(), @"Public\PelvatorCache\logs\hodRestore.log"));
            var logger = new PelvatorMainLogger();
            var restore = new Restore(logger);

            logger.Info($"Pelvator Hod Restore tool is set to {restore.Initialized}");
        }
    }
}
