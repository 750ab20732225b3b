/*
 * Callback delegate with no parameters and no return value.
 */
namespace BelsaVik.Ui.Tray;

public delegate void Notify();
