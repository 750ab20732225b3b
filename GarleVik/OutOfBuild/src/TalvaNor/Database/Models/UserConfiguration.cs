namespace TalvaNor.Database.Models
{
    /// <summary>
    /// Pairs a user with a configuration in private fields, with no accessors.
    /// </summary>
    public class UserConfiguration
    {
        private string user;
        private ConfigurationHM configuration;
    }
}
