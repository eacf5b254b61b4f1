namespace GalleRex.Core.Capture;

/// <summary>
/// Geometry of the recording toolbar's grab handle (the window's round bottom edge
/// carries a tab that can be grabbed and dragged). The toolbar leaves its bottom strip free
/// of buttons, and the tab sits centred inside that strip - a pure layout rule, testable
/// without any window.
/// </summary>
public static class DockTab
{
    /// <summary>Element rectangles in window-local px: the window body (above the strip) and
    /// the tab (centred, hugging the window's bottom edge). Widths are clamped to the window.</summary>
    public static (PixelRect body, PixelRect tab) Layout(int width, int height, int tabWidth, int tabHeight)
    {
        width = Math.Max(0, width);
        height = Math.Max(0, height);
        tabHeight = Math.Clamp(tabHeight, 0, height);
        tabWidth = Math.Clamp(tabWidth, 0, width);
        int bodyH = height - tabHeight;
        var body = new PixelRect(0, 0, width, bodyH);
        var tab = new PixelRect((width - tabWidth) / 2, bodyH, tabWidth, tabHeight);
        return (body, tab);
    }

    /// <summary>True screen position of the tab, given the window's rectangle on screen.</summary>
    public static PixelRect TabOnScreen(PixelRect window, int tabWidth, int tabHeight)
    {
        var (_, tab) = Layout(window.Width, window.Height, tabWidth, tabHeight);
        return new PixelRect(tab.X + window.X, tab.Y + window.Y, tab.Width, tab.Height);
    }
}
