/*
 * Binds keyboard gesture strings to system-wide hotkeys on a hidden message-only window and raises
 * Pressed with the action name when one fires. RegisterAll parses each gesture with TryParse,
 * turns the WPF modifiers and key into Win32 flags and a virtual-key code, and records the
 * id-to-action pair in _ids, which WndProc later uses to look up incoming messages. Failed lists
 * actions whose gesture could not be parsed or registered. Format builds strings that TryParse
 * reads back, and Display localizes them for showing. Dispose unregisters before releasing the
 * window, because registrations belong to its handle.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>
/// Global hotkeys via RegisterHotKey; messages arrive through an invisible
/// message-only window owned by the app's message loop.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_WIN = 0x0008;
    private const uint MOD_NOREPEAT = 0x4000;

    private readonly HwndSource _source;
    /// <summary>
    /// Only ids found here are reported by WndProc, and UnregisterAll walks exactly these keys.
    /// </summary>
    private readonly Dictionary<int, string> _ids = new();
    /// <summary>
    /// Ids only ever increase, so a new batch never reuses an earlier id: a first RegisterAll with
    /// two gestures uses 0x5000 and 0x5001, and the next call starts at 0x5002.
    /// </summary>
    private int _nextId = 0x5000;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public event Action<string>? Pressed;
    public List<string> Failed { get; } = new();

    public HotkeyManager()
    {
        var p = new HwndSourceParameters(L.T("GalleRex Tastenkürzel")) { Width = 0, Height = 0, WindowStyle = 0, ParentWindow = new IntPtr(-3) /* HWND_MESSAGE */ };
        _source = new HwndSource(p);
        _source.AddHook(WndProc);
    }

    /// <summary>Registers all gestures; `map` maps action name → gesture string.</summary>
    public void RegisterAll(IReadOnlyDictionary<string, string?> map)
    {
        // Each call replaces the whole set instead of adding to it, and Failed then describes only
        // this call.
        UnregisterAll();
        Failed.Clear();
        foreach (var (action, gesture) in map)
        {
            // A blank gesture means the action has no shortcut, so it is skipped and not counted
            // as failed.
            if (string.IsNullOrWhiteSpace(gesture)) continue;
            if (!TryParse(gesture, out var mods, out var key)) { Failed.Add(action); continue; }
            var id = _nextId++;
            // MOD_NOREPEAT is always set, so holding the combination down gives one press and not
            // a stream of auto-repeats.
            uint m = MOD_NOREPEAT;
            if (mods.HasFlag(ModifierKeys.Alt)) m |= MOD_ALT;
            if (mods.HasFlag(ModifierKeys.Control)) m |= MOD_CONTROL;
            if (mods.HasFlag(ModifierKeys.Shift)) m |= MOD_SHIFT;
            if (mods.HasFlag(ModifierKeys.Windows)) m |= MOD_WIN;
            // RegisterHotKey takes a Win32 virtual-key code, not a WPF Key, so the key is
            // converted here.
            var vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            // When the call returns false, for instance because the combination is already taken,
            // the action goes to Failed and gets no entry in _ids.
            if (RegisterHotKey(_source.Handle, id, m, vk)) _ids[id] = action;
            else Failed.Add(action);
        }
    }

    public void UnregisterAll()
    {
        foreach (var id in _ids.Keys) UnregisterHotKey(_source.Handle, id);
        _ids.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // wParam carries the id given at registration; unknown ids leave handled untouched for
        // other hooks.
        if (msg == WM_HOTKEY && _ids.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            Pressed?.Invoke(action);
        }
        return IntPtr.Zero;
    }

    public static bool TryParse(string gesture, out ModifierKeys mods, out Key key)
    {
        mods = ModifierKeys.None;
        key = Key.None;
        // Blank parts are dropped and parts are trimmed, so "Ctrl + A" parses like "Ctrl+A"; a
        // later key part overwrites an earlier one, so "A+B" yields B.
        foreach (var part in gesture.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": case "strg": case "control": mods |= ModifierKeys.Control; break;
                case "alt": mods |= ModifierKeys.Alt; break;
                case "shift": case "umschalt": mods |= ModifierKeys.Shift; break;
                case "windows": case "win": mods |= ModifierKeys.Windows; break;
                case "print": case "prtsc": case "druck": key = Key.Snapshot; break;
                default:
                    // Any word that is neither a modifier nor a Key name rejects the whole
                    // gesture.
                    if (Enum.TryParse(part, true, out Key k)) key = k;
                    else return false;
                    break;
            }
        }
        // Modifiers alone, such as "Ctrl+Shift", leave key at None and are rejected.
        return key != Key.None;
    }

    /// <summary>Formats a gesture, e.g. "Ctrl+Shift+A".</summary>
    public static string Format(ModifierKeys mods, Key key)
    {
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        // The enum name is what TryParse reads back, so Format output round-trips.
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>Shows a gesture with localized key names (Ctrl→Strg, PrintScreen→Druck …).</summary>
    public static string Display(string? gesture)
    {
        if (string.IsNullOrWhiteSpace(gesture)) return "–";
        // Only exact, case-sensitive part names as Format writes them are translated; other parts
        // are shown as they are.
        return string.Join("+", gesture.Split('+').Select(p => p switch
        {
            "Ctrl" => L.T("Strg"), "Shift" => L.T("Umschalt"),
            "PrintScreen" or "Snapshot" => L.T("Druck"), "Win" => L.T("Win"),
            _ => p,
        }));
    }

    public void Dispose()
    {
        UnregisterAll();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
