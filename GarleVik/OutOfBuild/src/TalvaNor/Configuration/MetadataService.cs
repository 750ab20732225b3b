using TalvaNor.Database.Dao;
using TalvaNor.Database.Models;

namespace TalvaNor.Configuration
{
    /// <summary>
    /// Holds one process-wide default metadata object that is replaced on every successful
    /// parameter fetch.
    /// </summary>
    public class MetadataService
    {
        public static Metadata GetDefault;

        /// <summary>
        /// Always builds a new object, so a caller holding the old reference keeps the old values.
        /// </summary>
        public static void SetDefaultMetadata(string username,string uuid, string hostname)
        {
            GetDefault = new Metadata
            {
                userUuid = uuid,
                hostName = hostname,
                clientName = username
            };
        }
    }
}
