/*
 * Compares an exported image's header data against one export variant and collects at most one
 * deviation per category: container format, aspect ratio, dimensions and file size. All size
 * problems are merged into a single dimensions message. CheckFile reads the header from disk and
 * turns any read error into a single Unreadable deviation, and Describe joins the messages line by
 * line. ProfileStore keeps the profile list as indented JSON. When the file is missing or cannot
 * be read, it falls back to an empty default list and writes that list out.
 */
using System.Globalization;
using System.Text.Json;
using L = GalleRex.Core.Localization.L;
using GalleRex.Core.Imaging;

namespace GalleRex.Core.Export
{
    /// <summary>Eine festgestellte Abweichung von der Variante.</summary>
    public sealed record Deviation(DeviationKind Kind, string Message);

    /// <summary>Liest Kopfdaten und vergleicht sie mit der Variante.</summary>
    public static class ProfileChecker
    {
        /// <summary>
        /// Relative tolerance: the actual width/height ratio divided by the target ratio may differ
        /// from 1 by at most 1 %.
        /// </summary>
        public const double AspectTolerance = 0.01;

        /// <summary>
        /// An empty list means the image matches; the checks are independent, so one image can
        /// produce up to four entries.
        /// </summary>
        public static IReadOnlyList<Deviation> Check(ImageHeader h, ExportVariant v)
        {
            var list = new List<Deviation>();

            string container = OutputFormatInfo.ContainerName(v.Format);
            if (!string.Equals(h.Format, container, StringComparison.OrdinalIgnoreCase))
                list.Add(new Deviation(DeviationKind.Format,
                    L.F("Format {0} statt {1}", h.Format, container)));

            // The check is skipped without a positive target ratio or with height 0, which avoids
            // dividing by zero. Example against 4.0: 1200×310 gives 3.871/4 = 0.968, off by 0.032,
            // so it is reported; 1200×301 gives 0.9967, which is within tolerance. The target is
            // shown as W:H when both exact sizes are set, otherwise as the stored AspectRatio
            // text.
            if (v.EffectiveAspect is { } a && a > 0 && h.Height > 0
                && Math.Abs(((double)h.Width / h.Height) / a - 1.0) > AspectTolerance)
                list.Add(new Deviation(DeviationKind.AspectRatio,
                    L.F("Seitenverhältnis {0} statt {1}",
                        CropMath.FormatRatio(h.Width, h.Height),
                        v.Width is > 0 && v.Height is > 0 ? CropMath.FormatRatio(v.Width.Value, v.Height.Value)
                            : v.AspectRatio)));

            var problems = new List<string>();
            // Each size limit applies only when it is set and positive, so null or 0 means no
            // limit; for example, 1700 px against MaxWidth 1600 adds "Breite 1700 > max. 1600".
            if (v.Width is > 0 && h.Width != v.Width) problems.Add(L.F("Breite {0} statt {1}", h.Width, v.Width));
            if (v.Height is > 0 && h.Height != v.Height) problems.Add(L.F("Höhe {0} statt {1}", h.Height, v.Height));
            if (v.MaxWidth is > 0 && h.Width > v.MaxWidth) problems.Add(L.F("Breite {0} > max. {1}", h.Width, v.MaxWidth));
            if (v.MaxHeight is > 0 && h.Height > v.MaxHeight) problems.Add(L.F("Höhe {0} > max. {1}", h.Height, v.MaxHeight));
            if (problems.Count > 0)
                list.Add(new Deviation(DeviationKind.Dimensions, string.Join(", ", problems)));

            // The byte limit applies whenever MaxBytes has a value, and both sizes are shown
            // through ExportResult.FormatBytes.
            if (v.MaxBytes is { } maxBytes && h.FileSize > maxBytes)
                list.Add(new Deviation(DeviationKind.FileSize,
                    L.F("Datei {0} > {1}",
                        ExportResult.FormatBytes(h.FileSize), ExportResult.FormatBytes(maxBytes))));

            return list;
        }

        public static IReadOnlyList<Deviation> CheckFile(string path, ExportVariant v)
        {
            // Any exception thrown while reading the header becomes a single deviation carrying
            // the exception message, so callers never have to catch.
            try { return Check(ImageLoader.ReadHeader(path), v); }
            catch (Exception ex) { return new[] { new Deviation(DeviationKind.Unreadable, L.T("Nicht lesbar: ") + ex.Message) }; }
        }

        /// <summary>
        /// Messages are joined by newlines; an empty sequence gives an empty string.
        /// </summary>
        public static string Describe(IEnumerable<Deviation> devs) => string.Join("\n", devs.Select(d => d.Message));

        /// <summary>
        /// Uses at most two decimals in invariant culture, e.g. 2.0 gives "2", 1.5 gives "1.5" and
        /// 1.3333 gives "1.33".
        /// </summary>
        internal static string F(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>Lädt und speichert die Profilliste als JSON.</summary>
    public sealed class ProfileStore
    {
        public string FilePath { get; }
        /// <summary>
        /// Without an explicit path, the application's profile file location is used.
        /// </summary>
        public ProfileStore(string? filePath = null) => FilePath = filePath ?? AppPaths.ProfilesFile;

        public List<ExportProfile> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file that contains only JSON null deserializes to null and falls through
                    // to the defaults.
                    var loaded = JsonSerializer.Deserialize<List<ExportProfile>>(File.ReadAllText(FilePath), Json);
                    if (loaded != null)
                        return loaded;
                }
            }
            catch (Exception) { /* Datei defekt – auf Standard zurück */ try { File.Copy(FilePath, FilePath + ".defekt", true); } catch { } }

            // Reached when the file is missing, holds null, or failed to load; in the failure case
            // the broken file has already been copied to a ".defekt" sibling, so overwriting it
            // here does not lose its content.
            var def = DefaultProfiles();
            Save(def);
            return def;
        }

        public void Save(IEnumerable<ExportProfile> profiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a temporary file first and then moving it over the target means a failed
            // write leaves the previous profile file untouched.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(profiles.ToList(), Json));
            File.Move(tmp, FilePath, true);
        }

        /// <summary>Leere Liste beim Erststart – bewusst keine Beispielprofile.</summary>
        public static List<ExportProfile> DefaultProfiles() => new()
        {
        };

        /// <summary>Optionale Beispielprofile (ohne Benutzervorlage installierbar).</summary>
        public static List<ExportProfile> SampleProfiles() => new()
        {
            new ExportProfile
            {
                Name = "vereinsportal.example Logo",
                Notes = "PNG mit Transparenz, höchstens 300 KB.",
                Variants =
                {
                    new ExportVariant
                    {
                        Name = "Logo", FileSuffix = "_logo", Format = OutputFormat.Png,
                        MaxFileSizeKB = 300, KeepTransparency = true,
                    },
                },
            },
            new ExportProfile
            {
                Name = "Musterladen Banner und Icon",
                Notes = "Dasselbe Bild als Banner 4:1 und als quadratisches Icon.",
                Variants =
                {
                    new ExportVariant
                    {
                        // Width and Height are both set, so Check tests the exact size and shows
                        // the target ratio formatted from 1200 and 300.
                        Name = "Banner 4:1", FileSuffix = "_banner", Format = OutputFormat.Png,
                        Width = 1200, Height = 300,
                    },
                    new ExportVariant
                    {
                        Name = "Icon 1:1", FileSuffix = "_icon", Format = OutputFormat.Png,
                        Width = 512, Height = 512,
                    },
                },
            },
            new ExportProfile
            {
                Name = "Joomla Webbilder",
                Notes = "WebP, max. 1600 px breit, max. 250 KB pro Bild.",
                Variants =
                {
                    new ExportVariant
                    {
                        // Only MaxWidth bounds the size, so the dimensions check can report a
                        // width above 1600 but never a height.
                        Name = "Web", Format = OutputFormat.WebpLossy,
                        MaxWidth = 1600, MaxFileSizeKB = 250, Quality = 85, MinQuality = 45,
                    },
                },
            },
        };

        /// <summary>
        /// Shared by Load and Save; null properties are omitted when writing, so unset optional
        /// limits do not appear in the file.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };
    }
}
