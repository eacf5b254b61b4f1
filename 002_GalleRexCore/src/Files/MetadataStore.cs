/*
 * Keeps per-file ratings, colour labels, marks and keywords in memory, keyed by full path, and
 * loads them once from a JSON file in the constructor. All reads and changes take one lock. Get
 * hands out clones, so callers cannot alter stored entries. Changes only set a dirty flag, and
 * nothing reaches disk until Save writes a snapshot. Move, Copy and Remove let callers carry an
 * entry along when the file itself is moved, copied or deleted for good.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalleRex.Core.Files;

/// <summary>
/// Bewertungen, Farbmarken und Markierungen pro Datei.
/// </summary>
/// <remarks>
/// Absichtlich nicht in die Datei selbst geschrieben: Bewertungen sind hier ein
/// zur Auswahl gehöriger Zwischenstand, der sich nicht ungefragt im Original
/// niederschlagen soll.
/// </remarks>
public sealed class MetadataStore
{
    private readonly string _file;
    /// <summary>
    /// Keys are compared ignoring case. An entry that becomes empty is removed, so only files with
    /// some state are kept.
    /// </summary>
    private readonly Dictionary<string, ItemMeta> _items;
    /// <summary>
    /// Every change sets this flag and Save clears it, so Save can skip the write when nothing
    /// changed.
    /// </summary>
    private bool _dirty;
    private readonly Lock _lock = new();
    /// <summary>Held for a whole Save, so two saves never write the temp file at once.</summary>
    private readonly Lock _saveLock = new();

    public MetadataStore(string? file = null)
    {
        _file = file ?? AppPaths.MetadataFile;
        _items = new(StringComparer.OrdinalIgnoreCase);

        // A missing, unreadable or malformed file leaves the store empty instead of throwing.
        try
        {
            if (File.Exists(_file))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, ItemMeta>>(File.ReadAllText(_file));
                if (loaded != null)
                    foreach (var kv in loaded)
                    {
                        // Loaded keywords go through the same normalisation as new ones, so stored
                        // lists are always trimmed, de-duplicated and sorted.
                        kv.Value.Keywords = NormalizeKeywords(kv.Value.Keywords);
                        _items[kv.Key] = kv.Value;
                    }
            }
        }
        catch { /* Metadaten sind nicht lebenswichtig */ }
    }

    /// <summary>
    /// Relative and absolute spellings of one path map to the same entry. An invalid path makes
    /// GetFullPath throw, and the exception reaches the caller of every public method.
    /// </summary>
    private static string Key(string path) => Path.GetFullPath(path);

    public ItemMeta Get(string path)
    {
        // Returns a clone or a fresh empty ItemMeta, never the stored instance. Editing the result
        // therefore changes nothing until a setter is called.
        lock (_lock) return _items.TryGetValue(Key(path), out var m) ? m.Clone() : new();
    }

    /// <summary>
    /// Out-of-range ratings are clamped, so 7 becomes 5 and -1 becomes 0.
    /// </summary>
    public void SetRating(string path, int rating)           => Update(path, m => m.Rating = Math.Clamp(rating, 0, 5));
    public void SetMarked(string path, bool marked)          => Update(path, m => m.Marked = marked);
    public void SetLabel(string path, ColorLabel label)      => Update(path, m => m.Label = label);
    public void SetKeywords(string path, IEnumerable<string> keywords)
        => Update(path, m => m.Keywords = NormalizeKeywords(keywords));

    public List<string> AllKeywords()
    {
        // Keywords from all entries are merged; spellings that differ only in case collapse to the
        // first one met.
        lock (_lock) return NormalizeKeywords(_items.Values.SelectMany(m => m.Keywords));
    }

    /// <summary>
    /// A null list and null words count as empty, and blank words are dropped. Among duplicates
    /// that differ only in case, the first spelling wins, and the result is sorted by the current
    /// culture, e.g. [" Rom", "rom", "", "Alpen"] gives ["Alpen", "Rom"].
    /// </summary>
    public static List<string> NormalizeKeywords(IEnumerable<string>? keywords) =>
        (keywords ?? [])
        .Select(k => k?.Trim() ?? "")
        .Where(k => k.Length > 0)
        .DistinctBy(k => k, StringComparer.CurrentCultureIgnoreCase)
        .OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    /// <summary>Schlagwörter aus einem frei eingegebenen Text (durch Komma oder Semikolon getrennt).</summary>
    public static List<string> ParseKeywords(string? text) =>
        NormalizeKeywords((text ?? "").Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries));

    private void Update(string path, Action<ItemMeta> change)
    {
        lock (_lock)
        {
            var key = Key(path);
            // A new entry starts blank and is only stored if the change leaves something in it.
            if (!_items.TryGetValue(key, out var m)) m = new();

            change(m);
            // Dropping empty entries keeps files without state out of the dictionary and the JSON.
            // The flag is set even when the value did not actually change.
            if (m.IsEmpty) _items.Remove(key); else _items[key] = m;
            _dirty = true;
        }
    }

    /// <summary>
    /// Beim Verschieben oder Umbenennen einer Datei mitgeben, damit ihre
    /// Bewertung nicht verloren geht.
    /// </summary>
    public void Move(string from, string to)
    {
        lock (_lock)
        {
            // Overwrites any entry already stored under the target; nothing happens when the
            // source has none.
            if (_items.Remove(Key(from), out var m)) { _items[Key(to)] = m; _dirty = true; }
        }
    }

    /// <summary>
    /// Beim Kopieren einer Datei den Zustand mitgeben – eine Kopie ist dann nicht
    /// plötzlich ein frisches Bild ohne Bewertung.
    /// </summary>
    public void Copy(string from, string to)
    {
        lock (_lock)
        {
            // Stored as a clone, so later edits to the copy leave the original's state untouched.
            if (_items.TryGetValue(Key(from), out var m)) { _items[Key(to)] = m.Clone(); _dirty = true; }
        }
    }

    /// <summary>
    /// Beim endgültigen Entfernen einer Datei aufrufen. Liegt sie nur im
    /// Papierkorb, lässt man den Zustand bewusst stehen.
    /// </summary>
    public void Remove(string path)
    {
        lock (_lock)
        {
            if (_items.Remove(Key(path))) _dirty = true;
        }
    }

    /// <summary>
    /// Atomar schreiben, damit ein Absturz beim Speichern die gesamte Bibliothek
    /// nicht zerstört.
    /// </summary>
    public void Save()
    {
        using var saving = _saveLock.EnterScope();
        string json;
        lock (_lock)
        {
            // The snapshot is taken under the lock so it is consistent, while the disk I/O below
            // runs outside the lock and does not block other calls.
            if (!_dirty) return;
            // WhenWritingDefault leaves out properties that hold their default value, which keeps
            // the file small.
            json = JsonSerializer.Serialize(_items, new JsonSerializerOptions
            {
                WriteIndented = false,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
            });
            // Cleared together with the snapshot, so changes made while the file is being written
            // mark the store dirty again for the next Save; a failed write sets it again below.
            _dirty = false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, json);
            // The JSON is written to .tmp first and then moved over the target. The real file
            // therefore holds either the old or the complete new content, never a half-written one.
            File.Move(tmp, _file, overwrite: true);
        }
        catch
        {
            lock (_lock) _dirty = true;
            throw;
        }
    }
}
