/*
 * Categories a notification can belong to.
 */
namespace BelsaVik.Notifications.Service;

public enum NotificationType
{
    Information,
    Warning,
    Concierge
}
