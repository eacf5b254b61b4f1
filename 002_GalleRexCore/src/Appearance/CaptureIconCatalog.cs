/*
 * Holds the icon entries for the capture bar, its menus, the hand-off dialog and the editor, each
 * carrying one glyph per icon set, and resolves an entry either by key or by Modern glyph. ByKey
 * indexes every entry. ByGlyph indexes only entries outside MenuOnly and keeps the first entry for
 * each repeated glyph, so array order decides glyph lookups. Find prefers an exact, known key and
 * otherwise falls back to the glyph index, returning null when neither matches.
 */
namespace GalleRex.Core.Appearance;

/// <summary>One symbol in the three icon sets.</summary>
public sealed record IconEntry(
    string Key,
    string Modern,
    string Classic,
    string Color,
    bool MirrorModern = false)
{
    /// <summary>
    /// Klassisch and Farbig pick their own columns; Modern and any other value get the Modern
    /// glyph.
    /// </summary>
    public string For(IconSet set) => set switch
    {
        IconSet.Klassisch => Classic,
        IconSet.Farbig    => Color,
        _                 => Modern,
    };
}

/// <summary>
/// Icons of the capture bar, its menus, the hand-off dialog and the editor. <c>Modern</c> is a
/// Segoe Fluent/MDL2 private-use code point displayed with <see cref="IconCatalog.ModernFont"/>;
/// <c>Classic</c> is a symbol character and <c>Color</c> an emoji. Menu-only entries are found by
/// key, never by glyph.
/// </summary>
public static class CaptureIconCatalog
{
    /// <summary>"Kleine / Mittlere / Große Icons" scale factor.</summary>
    public static double Scale(IconSizeLevel level) => level switch
    {
        IconSizeLevel.Klein => 0.85,
        IconSizeLevel.Gross => 1.3,
        _ => 1.0
    };

    private static readonly IconEntry[] Entries =
    [
        new("Cap.ActiveWindow",    "\uE8A7", "🗔",   "🪟"),
        new("Cap.WindowObject",    "\uE8B3", "❐",    "🖱\uFE0F"),     // Object
        new("Cap.Region",          "\uE7A8", "⬚",    "🔲"),          // Region
        new("Cap.Freehand",        "\uE76D", "〰",   "➰"),          // Freehand
        new("Cap.FullScreen",      "\uE740", "🖵",   "🖥\uFE0F"),     // FullScreen
        new("Cap.CurrentMonitor",  "\uE7F4", "🖳",   "💻"),
        new("Cap.FixedRegion",     "\uE8A9", "⊞",    "📐"),
        new("Cap.Scrolling",       "\uEC8F", "⇳",    "📜"),          // 'Rollende Aufnahme'
        new("Cap.RepeatLast",      "\uE72C", "↻",    "🔁"),          // 'Wiederholen'
        new("Cap.Video",           "\uE714", "🎥",   "🎥"),          // 'Videoaufnahme…'
        new("Cap.Tools",           "\uE90F", "🔧",   "🛠\uFE0F"),
        new("Cap.Output",          "\uE7C3", "➦",    "📬"),          // 'Ausgabe…'
        new("Cap.Delay",           "\uE916", "⏱",    "⏱\uFE0F"),     // 'Aufnahmeverzögerung'
        new("Cap.Settings",        "\uE713", "⚙",    "⚙\uFE0F"),     // 'Einstellungen…'
        new("Cap.Sollavo",          "\uE91B", "🖼",   "🖼\uFE0F"),
        new("Cap.Minimize",        "\uE921", "🗕",   "⬇\uFE0F"),     // 'Funktionsleiste minimieren'
        new("Cap.Exit",            "\uE8BB", "✕",    "❌"),
        // Menu-only:
        new("Cap.Magnifier",       "\uE71E", "🔍",   "🔍"),
        new("Cap.ColorPicker",     "\uEF3C", "🎨",   "🎨"),          // 'Farbpipette'
        new("Cap.Ruler",           "\uED5E", "📏",   "📏"),          // 'Lineal'
        new("Cap.Crosshair",       "\uE81D", "⌖",    "🎯"),          // 'Fadenkreuz'
        new("Cap.EditClipboard",   "\uE77F", "📋",   "📋"),          // 'Zwischenablage'
        new("Cap.EditFile",        "\uE70F", "✎",    "📝"),          // 'Datei'
        new("Cap.Pdf",             "\uE8A5", "📄",   "📄"),
        new("Cap.Join",            "\uECA5", "▦",    "🖇\uFE0F"),     // 'Mehrere Bilder…'
        // Hand-off dialog:
        new("Cap.Stop",            "\uE71A", "⏹",    "⏹\uFE0F"),
        new("Cap.Pause",           "\uE769", "⏸",    "⏸\uFE0F"),
        new("Cap.Play",            "\uE768", "▶",    "▶\uFE0F"),
        // Editor:
        new("Cap.Save",            "\uE74E", "💾",    "💾"),
        new("Cap.SaveAs",          "\uE792", "🖫",    "🗂\uFE0F"),
        new("Cap.Copy",            "\uE8C8", "⎘",    "📋"),
        new("Cap.CopyClose",       "\uE77F", "📋",   "✅"),
        new("Cap.Print",           "\uE749", "🖨",    "🖨\uFE0F"),     // 'Drucken…'
        new("Cap.Mail",            "\uE715", "✉",    "📧"),
        new("Cap.Export",          "\uEDE1", "📤",   "📤"),
        new("Cap.Undo",            "\uE7A7", "↶",    "↩\uFE0F"),
        new("Cap.Redo",            "\uE7A6", "↷",    "↪\uFE0F"),
        new("Cap.Delete",          "\uE74D", "🗑",   "🗑\uFE0F"),
        new("Cap.Resize",          "\uE740", "⤡",    "📏"),
        new("Cap.RotateRight",     "\uE7AD", "↻",    "🔃"),
        new("Cap.RotateLeft",      "\uE7AD", "↺",    "🔄", MirrorModern: true),
        new("Cap.Flip",            "\uE8AB", "⇋",    "↔\uFE0F"),
        new("Cap.Effects",         "\uE790", "✱",    "✨"),
        new("Cap.ZoomOut",         "\uE71F", "➖",   "➖"),
        new("Cap.ZoomIn",          "\uE8A3", "➕",   "➕"),
        new("Cap.Fit",             "\uE9A6", "⤢",    "↕\uFE0F"),
        new("Cap.ActualSize",      "\uE71E", "⊡",    "💯"),
        new("Cap.Select",          "\uE8B0", "⬉",    "👆"),
        new("Cap.Arrow",           "\uE72A", "➚",    "↗\uFE0F"),
        new("Cap.Line",            "\uE738", "╱",    "📏"),
        new("Cap.Rectangle",       "\uE739", "▭",    "⬜"),
        new("Cap.RoundRect",       "\uE71A", "▢",    "🔳"),
        new("Cap.Ellipse",         "\uEA3A", "◯",    "⭕"),
        new("Cap.Highlight",       "\uE7E6", "▣",    "🟨"),
        new("Cap.Pen",             "\uEE56", "✎",    "🖊\uFE0F"),
        new("Cap.Marker",          "\uE76D", "🖍",   "🖍\uFE0F"),
        new("Cap.Text",            "\uE8D2", "Ⓐ",    "🔤"),
        new("Cap.Step",            "\uE8EF", "①",    "🔢"),
        new("Cap.Pixelate",        "\uE80A", "▦",    "🧩"),
        new("Cap.Blur",            "\uE727", "☁",    "🌫\uFE0F"),
        new("Cap.Spotlight",       "\uE781", "🔦",   "🔦"),
        new("Cap.Crop",            "\uE7A8", "✂",    "✂\uFE0F"),
    ];

    private static readonly System.Collections.Generic.HashSet<string> MenuOnly = new(System.StringComparer.Ordinal)
    {
        // Never answer a glyph lookup.
        "Cap.Magnifier", "Cap.ColorPicker", "Cap.Ruler", "Cap.Crosshair",
        "Cap.EditClipboard", "Cap.EditFile", "Cap.Pdf", "Cap.Join"
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so a repeated Key in Entries would make the class's
    /// static initialization fail.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, IconEntry> ByKey =
        Entries.ToDictionary(e => e.Key, System.StringComparer.Ordinal);

    private static readonly System.Collections.Generic.Dictionary<string, IconEntry> ByGlyph =
        Entries.Where(e => !MenuOnly.Contains(e.Key))
               .GroupBy(e => e.Modern, System.StringComparer.Ordinal)
               .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal);

    /// <summary>
    /// Exposes the backing array itself, in declaration order.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<IconEntry> All => Entries;

    /// <summary>Looks up by key when one is given and known, otherwise by glyph.</summary>
    public static IconEntry? Find(string glyph, string? key = null) =>
        key is not null && ByKey.TryGetValue(key, out var exact) ? exact : ByGlyph.GetValueOrDefault(glyph);
}
