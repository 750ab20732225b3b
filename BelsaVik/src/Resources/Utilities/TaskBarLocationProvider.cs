using System.Windows;

namespace BelsaVik.Resources.Utilities;

public static class TaskBarLocationProvider
{
    /// <summary>
    /// The top-left corner that puts a window of this size in the corner of the work area next to
    /// the taskbar: bottom right, or top/left when the taskbar is there.
    /// </summary>
    public static void CalculateWindowPositionByTaskbar(double width, double height, out double x, out double y)
    {
        var area = SystemParameters.WorkArea;
        x = area.Left > 0 ? area.Left : area.Right - width;
        y = area.Top > 0 ? area.Top : area.Bottom - height;
    }
}
