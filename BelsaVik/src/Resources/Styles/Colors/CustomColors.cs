using System.Windows.Media;

namespace BelsaVik.Resources.Styles.Colors;

/// <summary>
/// The status colours of the Pelvator Center; frozen, so any thread may hand them to the view.
/// </summary>
public static class CustomColors
{
    public static readonly Brush FlatRed = Flat(0xE7, 0x4C, 0x3C);
    public static readonly Brush FlatGreen = Flat(0x2E, 0xCC, 0x71);
    public static readonly Brush FlatOrange = Flat(0xE6, 0x7E, 0x22);

    private static Brush Flat(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
