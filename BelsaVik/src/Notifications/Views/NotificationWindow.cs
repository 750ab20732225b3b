using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelsaVik.Notifications.Service;
using BelsaVik.Resources.Utilities;

namespace BelsaVik.Notifications.Views;

/// <summary>
/// The popup of one notification at the taskbar, open for the display time. The callback gets the
/// notification's id, how it was closed (timeout, Close, or Open Pelvator Center) and whether
/// "Snooze for 1 hour" was ticked. The WPF window is built in Show and held by no field, so
/// NotificationService, which holds this class, still loads where WPF is absent (Mono).
/// </summary>
public class NotificationWindow : IDisposable
{
    private readonly Notification _notification;
    private readonly Action<string, NotificationCloseOption, bool> _callback;
    private readonly DispatcherTimer _timer;
    private Action _closeWindow;
    private bool _snooze;
    private bool _finished;

    public NotificationWindow(Notification notification, Action<string, NotificationCloseOption, bool> callback,
        int displayTimeSeconds)
    {
        _notification = notification;
        _callback = callback;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(displayTimeSeconds) };
        _timer.Tick += (_, _) => Finish(NotificationCloseOption.Close);
    }

    public void Show()
    {
        var window = Build();
        _closeWindow = window.Close;
        window.Show();
        _timer.Start();
    }

    public void Close()
    {
        _timer.Stop();
        _closeWindow?.Invoke();
        _closeWindow = null;
    }

    public void Dispose()
    {
        _finished = true;
        Close();
    }

    private void Finish(NotificationCloseOption option)
    {
        if (_finished) return;
        _finished = true;
        _timer.Stop();
        _callback(_notification.Id, option, _snooze);
    }

    private Window Build()
    {
        var window = new Window
        {
            Width = 360, SizeToContent = SizeToContent.Height, WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true
        };
        var snooze = new CheckBox { Content = "Snooze for 1 hour", Margin = new Thickness(0, 8, 0, 0) };
        snooze.Click += (_, _) => _snooze = snooze.IsChecked == true;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        void AddButton(string text, Action onClick)
        {
            var button = new Button { Content = text, Margin = new Thickness(4, 8, 0, 0), Padding = new Thickness(6, 2, 6, 2) };
            button.Click += (_, _) => onClick();
            buttons.Children.Add(button);
        }

        AddButton("Open Pelvator Center", () => Finish(NotificationCloseOption.OpenPelvatorCenter));
        AddButton("Close", () => Finish(NotificationCloseOption.ClosedByUser));
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = _notification.Title, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = _notification.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        panel.Children.Add(snooze);
        panel.Children.Add(buttons);
        window.Content = panel;
        window.Loaded += (_, _) =>
        {
            TaskBarLocationProvider.CalculateWindowPositionByTaskbar(window.Width, window.ActualHeight, out var x, out var y);
            window.Left = x;
            window.Top = y;
        };
        return window;
    }
}
