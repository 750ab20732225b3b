using TalvaNor.Configuration;
using TalvaNor.Database.Dao;

namespace TalvaNor.Database.Models
{
    /// <summary>
    /// The static user UUID is separate from the per-instance fields.
    /// </summary>
    public class Metadata
    {
        public static string CurrentUserUUID;
        public string clientName { get; set; }
        public string userUuid { get; set; }
        public string hostName { get; set; }
    }
}
