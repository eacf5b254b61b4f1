/*
 * Finds capture targets on the Windows desktop through user32 and DWM calls. TopLevelWindows walks
 * the top-level windows in z-order and drops minimized, cloaked, click-through, tiny and
 * own-process ones. Children lists the visible controls inside one window, each with its nesting
 * depth. HitTest picks the topmost listed window under a point and, for object capture, its
 * smallest containing child, so it depends on getting the z-ordered list. Bounds, Title and
 * ClassOf fill each WindowInfo, and ActiveForeign picks a default target from the foreground
 * window or from that list.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GalleRex.Core.Capture;

/// <summary>Window enumeration and hit testing for window and object capture.</summary>
public static class WindowFinder
{
    /// <summary>
    /// Extended-style bits tested together in TopLevelWindows; a window must carry both to be
    /// dropped as a click-through overlay.
    /// </summary>
    private const long WsExTransparent = 0x20;
    private const long WsExLayered = 0x80000;

    /// <summary>Handle of the foreground window. Zero when Windows reports no foreground window.</summary>
    public static nint Foreground => Native.GetForegroundWindow();

    /// <summary>The window's outer rectangle in physical pixels.
    /// Prefers the DWM extended frame bounds (<c>DwmGetWindowAttribute</c> DWMWA_EXTENDED_FRAME_BOUNDS),
    /// which exclude the invisible resize shadow that <c>GetWindowRect</c> includes. If that call
    /// fails or yields an empty rectangle, falls back to <c>GetWindowRect</c>.</summary>
    public static PixelRect Bounds(nint hwnd)
    {
        // A zero return means the DWM query succeeded; the Right > Left test rejects an empty
        // result before it is used.
        if (
            Native.DwmGetWindowAttribute(
                hwnd,
                Native.DWMWA_EXTENDED_FRAME_BOUNDS,
                out var dwmRect,
                Marshal.SizeOf<Native.RECT>()
            ) == 0 && dwmRect.Right > dwmRect.Left
        )
        {
            return Native.ToRect(dwmRect);
        }

        return Native.GetWindowRect(hwnd, out var rect) ? Native.ToRect(rect) : default;
    }

    public static string Title(nint hwnd)
    {
        // GetWindowText copies at most the buffer capacity including the terminator, so titles
        // longer than 255 characters come back truncated.
        var sb = new StringBuilder(256);
        Native.GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>Window class name — needed to recognise the tray (<c>Shell_TrayWnd</c>) and
    /// the desktop (<c>Progman</c>/<c>WorkerW</c>).</summary>
    private static string ClassOf(nint hwnd)
    {
        var sb = new StringBuilder(128);
        Native.GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>Brings a window to the foreground.</summary>
    public static void Activate(nint hwnd) => Native.SetForegroundWindow(hwnd);

    /// <summary>All visible top-level windows in z-order (topmost first).</summary>
    public static List<WindowInfo> TopLevelWindows(bool excludeOwnProcess = true)
    {
        // Environment.ProcessId is an int; the unchecked cast gives the uint form that
        // GetWindowThreadProcessId reports, so the two compare directly below.
        var own = unchecked((uint)Environment.ProcessId);
        var list = new List<WindowInfo>();
        // EnumWindows visits topmost first, so list order is z-order; every path returns true,
        // since returning false would stop the enumeration early.
        Native.EnumWindows((h, _) =>
        {
            if (!Native.IsWindowVisible(h) || Native.IsIconic(h))
            {
                return true;
            }

            if (excludeOwnProcess)
            {
                Native.GetWindowThreadProcessId(h, out var pid);
                if (pid == own)
                {
                    return true; // our picker/selection overlays must never be the "window under cursor"
                }
            }

            // Cloaked windows (DWMWA_CLOAKED) are not shown on screen.
            if (Native.DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0)
            {
                return true;
            }

            // Click-through layered windows are overlays, never capture targets.
            long exStyle = Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE).ToInt64();
            if ((exStyle & WsExTransparent) != 0 && (exStyle & WsExLayered) != 0)
            {
                return true;
            }

            var bounds = Bounds(h);
            // A width or height under 4 pixels drops the window; Children uses a lower limit of 3.
            if (bounds.Width < 4 || bounds.Height < 4)
            {
                return true;
            }   // filters degenerate and not yet valid windows

            // Depth is 0 for every top-level entry, so in HitTest a child of equal area always
            // wins the tie against its window.
            list.Add(new WindowInfo(h, bounds, Title(h), ClassOf(h), 0));
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>The foreground window when it belongs to another process and is not a shell
    /// surface; otherwise the topmost titled non-shell top-level window, or <c>IntPtr.Zero</c>
    /// when there is none.</summary>
    public static nint ActiveForeign()
    {
        var foreground = Foreground;
        if (foreground != nint.Zero)
        {
            Native.GetWindowThreadProcessId(foreground, out var pid);
            // The foreground window is returned only if another process owns it and its class is
            // not a taskbar or desktop surface.
            if (pid != unchecked((uint)Environment.ProcessId) && !ShellClasses.Contains(ClassOf(foreground)))
            {
                return foreground;
            }
        }

        // Falls back to the first, hence topmost, listed window with a non-blank title and no
        // shell class; own-process windows are already excluded by TopLevelWindows.
        var window = TopLevelWindows().FirstOrDefault(w =>
            !string.IsNullOrWhiteSpace(w.Title) && !ShellClasses.Contains(w.ClassName));
        return window?.Handle ?? nint.Zero;
    }

    /// <summary>The top-level ancestor of a hovered child window.</summary>
    public static nint RootOf(nint hwnd) => Native.GetAncestor(hwnd, Native.GA_ROOT);

    /// <summary>Visible descendant windows of <paramref name="parent"/>, each with its nesting
    /// depth below <paramref name="parent"/>. <see cref="TopLevelWindows"/> reports only
    /// top-level windows; this finds the controls inside one.</summary>
    public static List<WindowInfo> Children(nint parent)
    {
        var list = new List<WindowInfo>();
        // EnumChildWindows also descends into grandchildren, so the list holds every visible
        // descendant, not just direct children; minimized state is not checked here.
        Native.EnumChildWindows(parent, (h, _) =>
        {
            if (!Native.IsWindowVisible(h))
            {
                return true;
            }

            var bounds = Bounds(h);
            if (bounds.Width < 3 || bounds.Height < 3)
            {
                return true; // degenerate helper slivers and not-yet-valid zero-size children
            }

            int depth = 0;
            // Counts parent hops from h up to parent: a direct child stops after one hop with
            // depth 1, a grandchild at 2; a zero handle or 64 hops also ends the loop.
            for (var cur = h; cur != IntPtr.Zero && cur != parent && depth < 64; depth++)
            {
                cur = GetParent(cur);
            }

            list.Add(new WindowInfo(h, bounds, Title(h), ClassOf(h), depth));
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>Immediate parent, used to measure a child's nesting depth.</summary>
    [DllImport("user32.dll")]
    private static extern nint GetParent(nint hWnd);

    /// <summary>Topmost visible window under the point; with <paramref name="objects"/>, the child beneath it.</summary>
    /// <param name="childrenOf">Source of a window's children — pluggable so the hit test stays
    /// testable without live window handles.</param>
    public static WindowInfo? HitTest(
        IReadOnlyList<WindowInfo> topLevel, Func<nint, IReadOnlyList<WindowInfo>> childrenOf,
        int x, int y, bool objects)
    {
        // topLevel is expected in z-order, so the first window containing the point is the topmost
        // one; with no hit the result is null.
        var window = topLevel.FirstOrDefault(w => w.Bounds.Contains(x, y));
        if (window is null || !objects)
        {
            return window;
        }

        // The smallest child that still contains the point — the nearest control. Ties go to the
        // deeper entry.
        var best = window;
        foreach (var child in childrenOf(window.Handle))
        {
            if (!child.Bounds.Contains(x, y))
            {
                continue;
            }

            // Areas are computed in long so width times height cannot overflow int. Example: a
            // 100×20 child (2000) beats an 800×600 window (480000); another 2000-area child at
            // depth 2 then replaces one at depth 1, but a later child of equal area and depth does
            // not.
            long area = (long)child.Bounds.Width * child.Bounds.Height;
            long bestArea = (long)best.Bounds.Width * best.Bounds.Height;
            if (area < bestArea || (area == bestArea && child.Depth > best.Depth))
            {
                best = child;
            }
        }

        return best;
    }

    /// <summary>Shell surfaces (taskbars, desktop) that are never reported as user applications.</summary>
    private static readonly HashSet<string> ShellClasses = new()
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW"
    };
}
