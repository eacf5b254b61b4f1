/*
 * The user32, gdi32 and dwmapi entry points, structs and constants the capture code calls: window
 * enumeration and bounds for WindowFinder, the screen DC, DIB section and cursor drawing for the
 * recorder's FrameGrabber, monitors, cursor position and wheel input for ScreenCapture.
 * MetafileDecoder shares the GDI bitmap calls.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GalleRex.Core.Capture;

internal static class Native
{
    /// <summary>
    /// Callback for EnumWindows and EnumChildWindows; returning true continues the enumeration and
    /// false ends it early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    /// <summary>
    /// Callback for EnumDisplayMonitors, called once per monitor; ScreenCapture.Monitors returns
    /// true every time, so it lists every monitor and ignores the last three arguments.
    /// </summary>
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, nint lprcMonitor, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Right and Bottom are exclusive edges, so the width is Right minus Left.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        /// <summary>
        /// Must hold the struct's own size, which is 40 bytes in this sequential layout.
        /// </summary>
        public int biSize;
        public int biWidth;
        /// <summary>
        /// A positive height stores the rows bottom-up and a negative one stores them top-down.
        /// </summary>
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO
    {
        /// <summary>
        /// Must be set to the struct's size before the call, which is why GetCursorInfo takes the
        /// struct by ref.
        /// </summary>
        public int cbSize;
        public int flags;
        public nint hCursor;
        public POINT ptScreenPos;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO
    {
        public int fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        /// <summary>
        /// Zero for a monochrome cursor, whose mask bitmap then holds both halves stacked, at twice
        /// the height.
        /// </summary>
        public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// Set to the struct's size before GetMonitorInfo, as Describe in ScreenCapture does with
        /// Marshal.SizeOf.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// INPUT with its mouse member; MOUSEINPUT is the largest member of the union, so the size
    /// matches the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        /// <summary>
        /// On 64-bit the pointer-sized dwExtraInfo aligns the union to 8 bytes, so Marshal.SizeOf
        /// gives 40 (28 on 32-bit), and SendInput receives that size.
        /// </summary>
        public MOUSEINPUT mi;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx, dy;
        /// <summary>
        /// For a wheel event this is a signed multiple of WHEEL_DELTA: SendWheel(-2) gives -240,
        /// two detents down.
        /// </summary>
        public int mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// DWM attributes read as a RECT and those read as an int have their own types, so the two
    /// DwmGetWindowAttribute overloads never compete for one call.
    /// </summary>
    public enum DwmRectAttribute { ExtendedFrameBounds = 9 }
    /// <summary>
    /// A nonzero value means DWM hides the window, even where IsWindowVisible reports it as
    /// visible.
    /// </summary>
    public enum DwmIntAttribute { Cloaked = 14 }

    public const DwmRectAttribute DWMWA_EXTENDED_FRAME_BOUNDS = DwmRectAttribute.ExtendedFrameBounds;
    public const DwmIntAttribute DWMWA_CLOAKED = DwmIntAttribute.Cloaked;
    public const int GWL_EXSTYLE = -20;
    public const uint GA_ROOT = 2;
    /// <summary>
    /// SRCCOPY is the raster operation for a plain copy; CAPTUREBLT is OR-ed with it so that
    /// layered windows are copied too.
    /// </summary>
    public const uint SRCCOPY = 0x00CC0020;
    public const uint CAPTUREBLT = 0x40000000;
    /// <summary>
    /// DI_NORMAL is DI_IMAGE | DI_MASK, so the mask keeps the cursor's transparent parts.
    /// </summary>
    public const uint DI_NORMAL = 3;
    public const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    /// <summary>
    /// With this flag MonitorFromPoint returns a monitor even for a point outside all of them,
    /// which MonitorAt relies on.
    /// </summary>
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const uint INPUT_MOUSE = 0;
    public const uint MOUSEEVENTF_WHEEL = 0x0800;
    public const int WHEEL_DELTA = 120;

    /// <summary>
    /// Turns edges into origin and size: Left 100, Top 50, Right 1380, Bottom 770 gives (100, 50,
    /// 1280, 720).
    /// </summary>
    public static PixelRect ToRect(RECT r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

    // ---- dwmapi ----
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, DwmRectAttribute attr, out RECT value, int size);

    /// <summary>
    /// Returns an HRESULT (0 on success); size must be 4 here and 16 for the RECT overload.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, DwmIntAttribute attr, out int value, int size);

    // ---- user32: windows ----
    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hWnd, out RECT rect);

    /// <summary>
    /// The builder's capacity must be at least maxCount; the call returns the number of characters
    /// copied, 0 for no title.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hWnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint hWnd, int index);

    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint hWnd, uint flags);

    // ---- user32: screen, cursor, monitors, input ----
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);

    /// <summary>
    /// Every DC from GetDC must be given back here; GetDC(0) returns the DC of the whole screen.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hdc);

    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(ref CURSORINFO info);

    [DllImport("user32.dll")]
    public static extern bool GetIconInfo(nint hIcon, out ICONINFO info);

    /// <summary>
    /// A cx or cy of 0 draws the cursor at its default size.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool DrawIconEx(nint hdc, int x, int y, nint hIcon, int cx, int cy, uint step, nint brush, uint flags);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    public static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// Returns the number of events inserted; size must match the native INPUT size.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(POINT point, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint lParam);

    // ---- gdi32 ----
    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    /// <summary>
    /// Releases DCs from CreateCompatibleDC; a DC from GetDC goes to ReleaseDC instead.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);

    /// <summary>
    /// Usage 0 means the colours are RGB; bits points to pixel memory the section owns until
    /// DeleteObject frees it.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER pbmi, uint usage,
        out nint bits, nint hSection, uint offset);

    /// <summary>
    /// Returns the object it replaces; that object should be selected back before the new one is
    /// deleted.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint h);

    [DllImport("gdi32.dll")]
    public static extern bool BitBlt(nint hdc, int x, int y, int cx, int cy, nint hdcSrc, int x1, int y1, uint rop);
}
