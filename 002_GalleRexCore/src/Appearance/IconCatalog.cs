/*
 * Defines the icon set and size choices and the main catalogue of menu and toolbar symbols, each
 * an IconEntry holding a Modern, Klassisch and Farbig glyph. FontFor names the font that matches
 * the glyph column IconEntry.For returns for the same set. PixelSize and NormalizeMenuFontSize
 * turn size choices into concrete numbers. Get resolves entries by key only; unlike the capture
 * catalogue, there is no glyph index here.
 */
namespace GalleRex.Core.Appearance;

/// <summary>Icon set selection.</summary>
public enum IconSet { Modern, Klassisch, Farbig }

/// <summary>Icon size level — "Kleine, Mittlere und Große Icons".</summary>
public enum IconSizeLevel { Klein, Mittel, Gross }

/// <summary>
/// The catalogue of the application's menu and toolbar symbols:
/// <list type="bullet">
/// <item><term>Modern</term><description>Segoe Fluent Icons / Segoe MDL2 Assets glyphs. Display only through these fonts.</description></item>
/// <item><term>Klassisch</term><description>Symbol characters.</description></item>
/// <item><term>Farbig</term><description>Full-color emoji.</description></item>
/// </list>
/// Menus use one shared <see cref="IconEntry"/> per symbol.
/// </summary>
public static class IconCatalog
{
    /// <summary>
    /// Holds two family names in one string; ModernFallbackFont repeats the second of them alone.
    /// </summary>
    public const string ModernFont = "Segoe Fluent Icons, Segoe MDL2 Assets";
    public const string ModernFallbackFont = "Segoe MDL2 Assets";
    public const string ClassicFont = "Segoe UI Symbol";
    public const string ColorFont = "Segoe UI Emoji";
    /// <summary>
    /// Returned for NaN or infinite sizes; it is itself one of MenuFontSizes.
    /// </summary>
    public const double DefaultMenuFontSize = 12.5;

    /// <summary>
    /// Snaps to the entry of MenuFontSizes with the smallest distance: 17.5 gives 18, 100 gives 18
    /// and 10 gives 11; non-finite input never reaches MenuFontSizes and gets the default.
    /// </summary>
    public static double NormalizeMenuFontSize(double size) =>
        double.IsFinite(size)
            ? MenuFontSizes.MinBy(s => Math.Abs(s - size))
            : DefaultMenuFontSize;

    /// <summary>
    /// Any value other than Klein or Gross, including Mittel, yields 15.
    /// </summary>
    public static double PixelSize(IconSizeLevel level) => level switch
    {
        IconSizeLevel.Klein => 12,
        IconSizeLevel.Gross => 20,
        _ => 15,
    };

    /// <summary>Selectable menu font sizes; <see cref="NormalizeMenuFontSize"/> snaps to the nearest.</summary>
    public static IReadOnlyList<double> MenuFontSizes { get; } =
        [11, 12, 12.5, 13, 14, 15, 16, 18];

    /// <summary>
    /// Uses the same column mapping as IconEntry.For, so an unlisted IconSet value falls back to
    /// the Modern font just as it falls back to the Modern glyph.
    /// </summary>
    public static string FontFor(IconSet set) => set switch
    {
        IconSet.Klassisch => ClassicFont,
        IconSet.Farbig => ColorFont,
        _ => ModernFont,
    };

    private static readonly IconEntry[] Entries =
    [
        new("Open",         "\uE838", "📂", "📂"),  // Folder
        new("Recent",       "\uE81C", "🕒", "🕒"),  // History
        new("Import",       "\uE8B5", "📥", "📥"),
        new("Up",           "\uE74A", "⬆", "⬆\uFE0F"), // Up
        new("Refresh",      "\uE72C", "🔃", "🔄"),  // Refresh
        new("Fullscreen",   "\uE740", "⛶", "📺"),  // FullScreen
        new("Edit",         "\uE70F", "✎", "🖌\uFE0F"), // Edit
        new("Export",       "\uEDE1", "📤", "📤"),
        new("BatchExport",  "\uE8B3", "📦", "📦"),
        new("Compare",      "\uE89F", "◫", "⚖\uFE0F"), // Compare
        new("Slideshow",    "\uE786", "▶", "🎞\uFE0F"), // Slideshow
        new("RotateLeft",   "\uE7AD", "↶", "↩\uFE0F", MirrorModern: true),
        new("RotateRight",  "\uE7AD", "↷", "↪\uFE0F"), // Rotate
        new("Tools",        "\uE90F", "🔧", "🛠\uFE0F"), // Tools
        new("CopyTo",       "\uE8C8", "📑", "📑"),  // Copy
        new("MoveTo",       "\uE8DE", "➜", "➡\uFE0F"), // Move to
        new("Rename",       "\uE8AC", "✐", "✏\uFE0F"), // Rename
        new("Delete",       "\uE74D", "🗑", "🗑\uFE0F"), // Delete
        new("Capture",      "\uE722", "📷", "📸"),  // Capture
        new("Theme",        "\uE793", "◐", "🌓"),  // Theme
        new("Profiles",     "\uE8F1", "☰", "📋"),  // Library
        new("Settings",     "\uE713", "⚙", "⚙\uFE0F"), // Settings
        new("Help",         "\uE897", "❓", "❓"),  // Help
        new("Search",       "\uE721", "🔍", "🔍"),  // Search
        new("SortDesc",     "\uE8CB", "⇅", "🔽"),
        new("ThumbSize",    "\uE8B9", "🖼", "🖼\uFE0F"),
        new("Preview",      "\uE8A1", "👁", "👁\uFE0F"),
        new("Annotate",     "\uE7E6", "✍", "🖍\uFE0F"),
        new("Pdf",          "\uEA90", "📄", "📄"),  // Document
        new("Join",         "\uE8A9", "▦", "🖇\uFE0F"),
        new("Mark",         "\uE7C1", "⚑", "🚩"),  // Flag
        new("ClearRating",  "\uE734", "☆", "⭐"),
        new("Label",        "\uE790", "🏷", "🏷\uFE0F"), // Tag
        new("Keywords",     "\uE8EC", "🔖", "🔖"),
        new("Rotate",       "\uE7AD", "↻", "🔄"),
        new("Ocr",          "\uE8D2", "🔤", "🔤"),
        new("Wallpaper",    "\uE7F4", "🖵", "🖥\uFE0F"),
        new("ContactSheet", "\uE749", "🖨", "🖨\uFE0F"),
        new("Duplicates",   "\uE71E", "🔎", "🔎"),
        new("ClipboardFiles",  "\uE77F", "📋", "📋"),
        new("ClipboardPixels", "\uE91B", "🖼", "🖼\uFE0F"),
        new("Explorer",     "\uEC50", "📁", "📁"),
        new("Convert",      "\uE8AB", "⇄", "🔀"),
        new("DateTools",    "\uE787", "📅", "📅"),
        new("Comic",        "\uE736", "📖", "📖"),  // Comic book
    ];

    /// <summary>
    /// Ordinal comparison, so key lookups are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, IconEntry> ByKey =
        Entries.ToDictionary(e => e.Key, StringComparer.Ordinal);

    /// <summary>
    /// Returns the backing array directly, in declaration order.
    /// </summary>
    public static IReadOnlyList<IconEntry> All => Entries;

    /// <summary>Looks up a catalogue entry by stable key; <c>null</c> when unknown or absent
    /// (the caller decorates none). Addressing is by key, not label, so wording changes never
    /// change which symbol an item shows.</summary>
    public static IconEntry? Get(string key) => key is not null && ByKey.TryGetValue(key, out var e) ? e : null;
}
