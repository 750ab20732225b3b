/*
 * Ways a notification can be closed, including opening the Pelvator Center.
 */
namespace BelsaVik.Notifications.Service;

public enum NotificationCloseOption
{
    Close,
    OpenPelvatorCenter,
    ClosedByUser
}
