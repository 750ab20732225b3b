// Stand-in for MaterialDesignThemes' PackIcon (MaterialDesignThemes is not served), compile only:
// shows the icon's kind as its name, with only the kinds the XAML names.
using System.Windows.Controls;

[assembly: System.Windows.Markup.XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Bell, BellSleep, Close, Download, Monitor, NotificationClearAll, Power, Restart, ViewDashboard
    }

    public class PackIcon : ContentControl
    {
        private PackIconKind _kind;

        public PackIconKind Kind
        {
            get => _kind;
            set
            {
                _kind = value;
                Content = value.ToString();
            }
        }
    }
}
