/*
 * Holds one process-wide default Metadata in a public static field. It is null until
 * SetDefaultMetadata runs, is replaced by each call, and stores the username as clientName.
 */
using GarleVik.Configuration;
using GarleVik.Configuration.RuntimeConfiguration;
using GarleVik.Utils;
using TalvaNor.Database.Models;
using Newtonsoft.Json;

namespace TalvaNor.Configuration
{
    public class MetadataService
    {
        public static Metadata GetDefault;

        public static void SetDefaultMetadata(string username, string uuid, string hostname)
        {
            GetDefault = new Metadata
            {
                userUuid = uuid,
                hostName = hostname,
                clientName = username,
            };
        }
    }
}
