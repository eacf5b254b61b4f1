/*
 * Registers system-wide hotkeys with RegisterHotKey on a hidden message-only window, and runs the
 * stored action when the matching WM_HOTKEY arrives. Add gives each registration a fresh id and
 * maps that id to its action. WndProc looks the id up, and Dispose unregisters every id and
 * destroys the window. EscapeWatch wraps one instance and records whether Escape fired.
 */
using System.Windows.Interop;

namespace GalleRex.App.Capture;

/// <summary>
/// Globale Hotkeys für eine Aufnahme (Escape, Zoom mit +/-), registriert auf einem
/// unsichtbaren Nachrichtenfenster.
/// </summary>
public sealed class TempHotkeys : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// MOD_NOREPEAT keeps a held key from sending repeated hotkey messages.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;
    public const uint VK_ESCAPE = 0x1B;
    public const uint VK_ADD = 0x6B;
    public const uint VK_SUBTRACT = 0x6D;

    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _actions = new();
    /// <summary>
    /// Ids count up from 0x6000, and a failed registration still uses up its id.
    /// </summary>
    private int _next = 0x6000;

    public TempHotkeys()
    {
        _source = new HwndSource(new HwndSourceParameters("GalleRex Tasten")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0,
            ParentWindow = new IntPtr(-3), // HWND_MESSAGE, unsichtbar, bekommt aber WM_HOTKEY
        });
        _source.AddHook(WndProc);
    }

    public bool Add(uint vk, Action action)
    {
        int id = _next++;
        if (!RegisterHotKey(_source.Handle, id, MOD_NOREPEAT, vk))
            return false; // bereits von einem anderen Programm belegt
        _actions[id] = action;
        return true;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // For WM_HOTKEY, wParam carries the id passed to RegisterHotKey. Ids missing from the
        // table pass on unhandled.
        if (msg == WM_HOTKEY && _actions.TryGetValue(wParam.ToInt32(), out var a))
        {
            handled = true;
            a();
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // Only ids that registered successfully are in the table, so only those are unregistered.
        foreach (int id in _actions.Keys)
            UnregisterHotKey(_source.Handle, id);
        _actions.Clear();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>Nur Escape: merkt sich, ob die Taste gedrückt wurde.</summary>
    public sealed class EscapeWatch : IDisposable
    {
        private readonly TempHotkeys _keys = new();
        public bool Pressed { get; private set; }

        /// <summary>
        /// The result of Add is not checked, so if Escape cannot be registered, Pressed stays
        /// false.
        /// </summary>
        public EscapeWatch() => _keys.Add(VK_ESCAPE, () => Pressed = true);

        public void Dispose() => _keys.Dispose();
    }
}
