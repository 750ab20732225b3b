using System;

namespace TalvaNor.Database.Models
{
    /// <summary>
    /// Metadata attached to sent data; CurrentUserUUID is static and shared by the whole process.
    /// </summary>
    public class Metadata
    {

        
        public String clientName { get; set; } = null;
        public String userUuid { get; set; } = null;
        public String hostName { get; set; } = null;

        public static string CurrentUserUUID;
        
    }
}
