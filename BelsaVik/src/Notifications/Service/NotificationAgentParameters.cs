namespace BelsaVik.Notifications.Service;

/// <summary>
/// The notification settings in this user's agent parameters (api/agent/parameters/{user}).
/// </summary>
public class NotificationAgentParameters
{
    public string AgentUuid { get; set; }
    public string MemberUuid { get; set; }
    /// <summary>
    /// Seconds between notification fetches.
    /// </summary>
    public double NotificationRequestInterval { get; set; }
    /// <summary>
    /// Seconds a popup stays open.
    /// </summary>
    public int NotificationDisplayTime { get; set; }
    public bool AllowUserToDisableAgent { get; set; }
    public bool NotificationSnoozeOptions { get; set; }
    public bool EnableNotifications { get; set; }
}

/// <summary>
/// The latest concierge tip (config/api/agent/agent-ai-snapshot/id/{memberUuid}).
/// </summary>
public class ConciergeSnapshotResponse
{
    public string notificationSnapshot { get; set; }
    public DateTime date { get; set; }
}
