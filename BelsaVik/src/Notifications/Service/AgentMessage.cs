using Newtonsoft.Json;

namespace BelsaVik.Notifications.Service;

/// <summary>
/// A user action posted to the server (api/agent/message) and kept in AgentMessages.json until
/// sent.
/// </summary>
public class AgentMessage
{
    public AgentMessage(string userName, string agentUuid, string machineName, AgentMessageLevel level,
        AgentMessageCategory category, DateTime timestampUtc, string message)
    {
        UserName = userName;
        AgentUuid = agentUuid;
        MachineName = machineName;
        Level = level;
        Category = category;
        TimestampUtc = timestampUtc;
        Message = message;
    }

    [JsonProperty("userName")] public string UserName { get; }
    [JsonProperty("agentUuid")] public string AgentUuid { get; }
    [JsonProperty("machineName")] public string MachineName { get; }
    [JsonProperty("level")] public AgentMessageLevel Level { get; }
    [JsonProperty("category")] public AgentMessageCategory Category { get; }
    [JsonProperty("timestampUtc")] public DateTime TimestampUtc { get; }
    [JsonProperty("message")] public string Message { get; }
}

public enum AgentMessageCategory
{
    Snooze,
    Button
}

public enum AgentMessageLevel
{
    Info
}
