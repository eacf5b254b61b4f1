/*
 * Builds capture file names from a template. Format replaces the date, time, window and mode
 * tokens case-insensitively, expands the counter tokens through CounterRegex, and then passes the
 * result through Sanitize so it can be used as a file name. NextPath formats with the current
 * local time and lets FileNaming.UniquePath pick a free path in the folder.
 */
using System.IO;
using System.Text.RegularExpressions;
using GalleRex.Core.Files;
using GalleRex.Core.Localization;

namespace GalleRex.Core.Capture;

public static partial class CaptureNaming
{
    public const string DefaultTemplate = "Aufnahme {datum} {zeit}";

    /// <summary>Resolves tokens: {datum} {zeit} {jahr} {monat} {tag} {n} {n:4} {fenster} {modus}.</summary>
    public static string Format(string template, DateTime time, int counter,
        string? windowTitle = null, string? mode = null)
    {
        // A blank or whitespace-only template falls back to DefaultTemplate instead of producing
        // an empty name.
        if (string.IsNullOrWhiteSpace(template)) template = DefaultTemplate;
        string s = template
            .Replace("{datum}", time.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{zeit}", time.ToString("HH-mm-ss"), StringComparison.OrdinalIgnoreCase)
            .Replace("{jahr}", time.ToString("yyyy"), StringComparison.OrdinalIgnoreCase)
            .Replace("{monat}", time.ToString("MM"), StringComparison.OrdinalIgnoreCase)
            .Replace("{tag}", time.ToString("dd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{fenster}", string.IsNullOrWhiteSpace(windowTitle) ? L.T("") : windowTitle!.Trim(),
                StringComparison.OrdinalIgnoreCase)
            .Replace("{modus}", mode ?? "", StringComparison.OrdinalIgnoreCase);
        s = CounterRegex().Replace(s, m =>
        {
            // {n} pads to width 1, and {n:4} with counter 7 gives "0007". Widths are clamped to
            // 1..9, so {n:0} acts like {n:1}.
            int width = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 1;
            return counter.ToString().PadLeft(Math.Clamp(width, 1, 9), '0');
        });
        return Sanitize(s);
    }

    public static string Sanitize(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string s = new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // Trailing dots are removed after the whitespace trim. Names over 150 chars are cut and
        // trimmed again, and an empty result falls back to the localized default.
        s = s.Trim().TrimEnd('.');
        if (s.Length > 150) s = s[..150].Trim();
        return s.Length > 0 ? s : L.T("Aufnahme");
    }

    public static string NextPath(string folder, string template, string extension,
        int counter, string? windowTitle = null, string? mode = null)
    {
        string baseName = Format(template, DateTime.Now, counter, windowTitle, mode);
        return FileNaming.UniquePath(Path.Combine(folder, baseName + extension));
    }

    [GeneratedRegex(@"\{n(?::(\d+))?\}", RegexOptions.IgnoreCase)]
    private static partial Regex CounterRegex();
}
