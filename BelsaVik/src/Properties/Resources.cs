using System.Drawing;

namespace BelsaVik.Properties;

/// <summary>
/// The tray icons. The product's icon files are not in the repo: each is a placeholder, a plain
/// square of the status colour.
/// </summary>
internal static class Resources
{
    internal static Icon IconErr { get; } = Square(Color.Red);
    internal static Icon IconOk { get; } = Square(Color.Green);
    internal static Icon IconChrome { get; } = Square(Color.Yellow);
    internal static Icon IconUnsync { get; } = Square(Color.Purple);
    internal static Icon IconNotReady { get; } = Square(Color.Orange);
    internal static Icon IconRec { get; } = Square(Color.Blue);
    internal static Icon IconBrowserRestart { get; } = Square(Color.Gold);

    private static Icon Square(Color color)
    {
        using (var bitmap = new Bitmap(16, 16))
        {
            using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
            return Icon.FromHandle(bitmap.GetHicon());
        }
    }
}
