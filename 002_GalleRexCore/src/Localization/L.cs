/*
 * Translates interface text at runtime. German source strings are looked up in a table loaded from
 * JSON, which maps each German text to its English, French and Italian versions. Load reads the
 * table and SetLanguage picks a setting; both end in Apply, which resolves the effective code,
 * sets the formatting culture and builds the lookup column that T and F read. Changes are
 * announced through the Revision property of the single Instance for bindings, and through the
 * static Changed event.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace GalleRex.Core.Localization;

/// <summary>
/// Laufzeit-Übersetzung: die Benutzeroberfläche liegt deutschsprachig im Code;
/// <see cref="Code"/> trägt, welche Sprache gilt, und <see cref="T(string)"/> liefert
/// deren Text – auf Deutsch unverändert. Die Datei Languages\strings.json (Schlüssel = deutscher
/// Text) lädt <see cref="Load"/>; ohne sie bleibt alles deutsch.
/// </summary>
public sealed class L : INotifyPropertyChanged
{
    public const string Auto = "auto";
    public const string German = "de";
    public const string English = "en";
    public const string French = "fr";
    public const string Italian = "it";

    /// <summary>
    /// Each language is named in its own language so it stays recognisable in any interface
    /// language. Only the automatic entry is translated.
    /// </summary>
    public static string NativeName(string code) => code switch
    {
        German  => "Deutsch",
        English => "English",
        French  => "Français",
        Italian => "Italiano",
        _       => T("Automatisch (wie Windows)"),
    };

    /// <summary>Wählbare Spracheinstellungen.</summary>
    public static IReadOnlyList<string> Languages { get; } = new[] { Auto, German, English, French, Italian };

    /// <summary>
    /// A single instance, because PropertyChanged needs an object for bindings to listen to.
    /// </summary>
    public static L Instance { get; } = new L();

    /// <summary>Gewählte Sprache (<see cref="Languages"/>); <see cref="Code"/> ist die aufgelöste wirksame.</summary>
    public static string Setting { get; private set; } = Auto;

    /// <summary>Wirksamer Sprachcode (de/en/fr/it).</summary>
    public static string Code { get; private set; } = German;

    /// <summary>Kultur für Anzeigeformatierung; folgt der wirksamen Sprache.</summary>
    public static CultureInfo Culture { get; private set; } = new CultureInfo("de-CH");

    private static Dictionary<string, Dictionary<string, string>> _table = new();  // deutsch → { en: …, fr: …, it: … }
    /// <summary>
    /// Null while German is in effect, which makes T return its input unchanged.
    /// </summary>
    private static Dictionary<string, string>? _current;                            // die gewählte Spalte nach Deutsch

    private L()
    {
    }

    /// <summary>Sprachzähler: steigt mit jeder Umstellung, damit Bindungen neu auswerten.</summary>
    public int Revision { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Meldung an alles, was bei einer Sprachumstellung neu übersetzt werden muss.</summary>
    public static event Action? Changed;

    /// <summary>Übersetzung des deutschen Textes für die gewählte Sprache; auf Deutsch unverändert.</summary>
    public static string T(string german)
    {
        if (_current == null || string.IsNullOrEmpty(german))
        {
            return german;
        }
        if (_current.TryGetValue(german, out var hit) && !string.IsNullOrEmpty(hit))
        {
            return hit;
        }
        // Textbausteine mit umgebendem Leerraum (" MB" …): der innere Text wird übersetzt und der Leerraum blebt stehen.
        var core = german.Trim();
        // Example: " MB " has no entry of its own, so core is MB and left is 1. The result is the
        // leading space, the translation of MB, and the original trailing space. An empty
        // translation counts as missing, and the German text is returned.
        if (core.Length != german.Length && _current.TryGetValue(core, out hit) && !string.IsNullOrEmpty(hit))
        {
            var left = german.Length - german.TrimStart().Length;
            return german[..left] + hit + german[(left + core.Length)..];
        }
        return german;
    }

    /// <summary>Formatiert eine übersetzte Vorlage, etwa F("Seite {0} von {1}", …).</summary>
    public static string F(string german, params object[] args) => string.Format(Culture, T(german), args);

    /// <summary>Übersetzungstabelle laden (einmal beim Start); fehlende Datei → alles deutsch.</summary>
    public static void Load(string? path = null)
    {
        // Without a path, the file is looked for next to the executable.
        path ??= Path.Combine(AppContext.BaseDirectory, "Languages", "strings.json");
        try
        {
            // A missing file leaves the current table as it is. A file that can't be read or
            // parsed empties the table, so every text stays German.
            if (File.Exists(path))
            {
                _table = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? new();
            }
        }
        catch (Exception)
        {
            _table = new();
        }
        // Apply runs even without a file, so Code, Culture and the column match the current
        // setting.
        Apply();
    }

    /// <summary>Umstellung der Anzeigesprache: sofort wirksam, meldet <see cref="Changed"/>.</summary>
    public static void SetLanguage(string? setting)
    {
        // Null or an unknown setting falls back to Auto.
        Setting = Languages.Contains(setting ?? "") ? setting! : Auto;
        Apply();
        // Revision is raised before the events fire, so bindings that re-read it see a new value
        // and translate again.
        Instance.Revision++;
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs(nameof(Revision)));
        Changed?.Invoke();
    }

    /// <summary>Die geladene Übersetzungstabelle.</summary>
    public static IReadOnlyDictionary<string, Dictionary<string, string>> Table => _table;

    private static void Apply()
    {
        // Auto follows the installed Windows UI language. For example, auto with French gives fr,
        // auto with es gives en, and an explicit it ignores Windows.
        Code = Resolve(Setting, CultureInfo.InstalledUICulture.TwoLetterISOLanguageName);
        Culture = Code switch
        {
            German  => new CultureInfo("de-CH"),
            French  => new CultureInfo("fr-CH"),
            Italian => new CultureInfo("it-CH"),
            _       => new CultureInfo(English),
        };
        // Sets the UI culture for the calling thread and as the default for threads started later.
        // English uses the neutral en culture.
        CultureInfo.CurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        // The column is rebuilt on every Apply, so a table loaded later takes effect.
        _current = Code == German ? null : BuildColumn(Code);
    }

    private static Dictionary<string, string> BuildColumn(string code)
    {
        // Entries without a text for this code are left out, so T falls back to German for them.
        // Lookups are ordinal and case-sensitive.
        var column = new Dictionary<string, string>(_table.Count, StringComparer.Ordinal);
        foreach (var (german, langs) in _table)
        {
            if (langs.TryGetValue(code, out var text))
            {
                column[german] = text;
            }
        }
        return column;
    }

    /// <summary>Auflösung der Sprachwahl; "auto" folgt der Sprache von Windows (de/en/fr/it, sonst englisch).</summary>
    public static string Resolve(string setting, string windowsLanguage) => setting switch
    {
        German or English or French or Italian => setting,
        _ => windowsLanguage is German or French or Italian or English ? windowsLanguage : English,
    };
}
