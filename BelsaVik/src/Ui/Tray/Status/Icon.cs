/*
 * Tray status icon states, ranging from normal and recording to error conditions.
 */
namespace BelsaVik.Ui.Tray.Status;

public enum Icon
{
    Error,
    Normal,
    NotReady,
    ChromeSynch,
    Unsync,
    Disabled,
    Recording,
    ServerError,
    BrowserRestart
}
