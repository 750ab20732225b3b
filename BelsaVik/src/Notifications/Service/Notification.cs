using Newtonsoft.Json;

namespace BelsaVik.Notifications.Service;

/// <summary>
/// One notification of the cache and the popups. It converts both ways with NotificationResponse,
/// the shape the server sends and Notifications.json stores. A url is taken and not kept: nothing
/// reads it.
/// </summary>
public class Notification
{
    public Notification(string id, string title, string message, DateTime eventDateUtc, NotificationType type,
        string url = "")
    {
        Id = id;
        Title = title;
        Message = message;
        EventDateUtc = eventDateUtc;
        Type = type;
    }

    public string Id { get; }
    public string Title { get; }
    public string Message { get; }
    public DateTime EventDateUtc { get; }
    public NotificationType Type { get; }
    public bool WasShown { get; set; }

    public static implicit operator Notification(NotificationResponse response) =>
        new(response.Id, response.Title, response.Message, response.Timestamp, response.Type);

    public static implicit operator NotificationResponse(Notification notification) => new()
    {
        Id = notification.Id, Title = notification.Title, Message = notification.Message,
        Timestamp = notification.EventDateUtc, Type = notification.Type
    };
}

public class NotificationResponse
{
    [JsonProperty("id")] public string Id { get; set; }
    [JsonProperty("title")] public string Title { get; set; }
    [JsonProperty("message")] public string Message { get; set; }
    [JsonProperty("timestamp")] public DateTime Timestamp { get; set; }
    [JsonProperty("type")] public NotificationType Type { get; set; }
}
