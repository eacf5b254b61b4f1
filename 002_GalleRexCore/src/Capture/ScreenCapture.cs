/*
 * Still captures of the Windows desktop in physical pixels, and the screen facts the capture tool
 * works with: the virtual screen spanning all monitors, each monitor's bounds and work area, the
 * cursor position. Capture grabs through the recorder's FrameGrabber (GDI BitBlt plus the cursor)
 * and copies the result into an opaque SkiaSharp bitmap. SetCursor and SendWheel drive the mouse
 * for the scrolling capture.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace GalleRex.Core.Capture;

/// <summary>A display monitor: its whole area and the part not covered by taskbars.</summary>
public readonly record struct ScreenMonitor(PixelRect Bounds, PixelRect WorkArea);

public static class ScreenCapture
{
    /// <summary>The rectangle spanning all monitors; its origin can be negative.</summary>
    public static PixelRect VirtualScreen => new(
        Native.GetSystemMetrics(Native.SM_XVIRTUALSCREEN), Native.GetSystemMetrics(Native.SM_YVIRTUALSCREEN),
        Native.GetSystemMetrics(Native.SM_CXVIRTUALSCREEN), Native.GetSystemMetrics(Native.SM_CYVIRTUALSCREEN));

    /// <summary>Copies the screen area, optionally with the mouse cursor drawn in.</summary>
    public static unsafe SKBitmap Capture(PixelRect area, bool cursor)
    {
        using var g = new ScreenRecorder.FrameGrabber(area);
        g.Grab(cursor);
        var bmp = new SKBitmap(new SKImageInfo(area.Width, area.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        var dst = (byte*)bmp.GetPixels();
        for (var y = 0; y < area.Height; y++)
        {
            var row = dst + (long)y * bmp.RowBytes;
            Buffer.MemoryCopy(g.Bits + (long)y * g.Stride, row, g.Stride, g.Stride);
            // GDI leaves the fourth byte undefined; it is set so every pixel is opaque.
            for (var x = 3; x < g.Stride; x += 4) row[x] = 255;
        }
        return bmp;
    }

    public static (int X, int Y) CursorPosition()
    {
        Native.GetCursorPos(out var p);
        return (p.X, p.Y);
    }

    public static void SetCursor(int x, int y) => Native.SetCursorPos(x, y);

    /// <summary>Turns the mouse wheel by <paramref name="notches"/> detents; negative scrolls down.</summary>
    public static void SendWheel(int notches)
    {
        var input = new Native.INPUT
        {
            type = Native.INPUT_MOUSE,
            mi = new Native.MOUSEINPUT { mouseData = notches * Native.WHEEL_DELTA, dwFlags = Native.MOUSEEVENTF_WHEEL },
        };
        Native.SendInput(1, [input], Marshal.SizeOf<Native.INPUT>());
    }

    /// <summary>The monitor containing the point, or the nearest one.</summary>
    public static ScreenMonitor MonitorAt(int x, int y) =>
        Describe(Native.MonitorFromPoint(new Native.POINT { X = x, Y = y }, Native.MONITOR_DEFAULTTONEAREST));

    public static IReadOnlyList<ScreenMonitor> Monitors()
    {
        var list = new List<ScreenMonitor>();
        Native.EnumDisplayMonitors(0, 0, (m, _, _, _) => { list.Add(Describe(m)); return true; }, 0);
        return list;
    }

    private static ScreenMonitor Describe(nint monitor)
    {
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        Native.GetMonitorInfo(monitor, ref info);
        return new ScreenMonitor(Native.ToRect(info.rcMonitor), Native.ToRect(info.rcWork));
    }
}
