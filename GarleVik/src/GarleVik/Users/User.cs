/*
 * Holds the member, parent and agent identifiers and the privacy-notice flag that UserCreator's
 * registration call deserializes.
 */
namespace GarleVik.Users
{
    public class User
    {
        public string memberUuid { get; set; }
        public string parentUuid { get; set; }
        public string agentUuid { get; set; }
        public bool privacyNoticeAcknowledged { get; set; }
    }

}
