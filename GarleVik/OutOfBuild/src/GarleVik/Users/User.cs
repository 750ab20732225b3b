/*
 * Carries a member's identifiers and privacy-notice flag, and serves as the response type of
 * UserCreator's registration call.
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
