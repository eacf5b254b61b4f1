/*
 * Holds the metadata read from a photograph as nullable values and turns them into display
 * strings. `Camera` merges make and model. The format helpers render exposure and coordinates with
 * invariant digits and localised labels. `Describe` gathers the non-blank results in a fixed order
 * as label/value rows.
 */
using System.Globalization;
using GalleRex.Core.Localization;

namespace GalleRex.Core.Imaging.Metadata;

/// <summary>Photograph metadata — camera, lens, capture time, exposure, GPS position, plus the descriptive (creator/copyright) fields. Fields are null where the file does not carry them.</summary>
public sealed class ExifInfo
{
    public string? Make { get; init; }
    public string? Model { get; init; }
    public string? Lens { get; init; }
    public DateTime? Taken { get; init; }
    /// <summary>Exposure time in seconds (fractions like 1/250 come out as 0.004).</summary>
    public double? ExposureTime { get; init; }
    public double? FNumber { get; init; }
    public int? Iso { get; init; }
    public double? FocalLength { get; init; }
    /// <summary>
    /// The 35 mm equivalent focal length. `ExposureSummary` shows it only when it differs from
    /// `FocalLength`.
    /// </summary>
    public int? FocalLength35 { get; init; }
    public double? ExposureBias { get; init; }
    public bool? FlashFired { get; init; }
    /// <summary>
    /// Signed decimal degrees: `FormatCoordinates` treats negative latitude as south and negative
    /// longitude as west.
    /// </summary>
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? Altitude { get; init; }
    public string? Software { get; init; }
    public string? Artist { get; init; }
    public string? Copyright { get; init; }
    public string? Description { get; init; }
    /// <summary>True when the file reports none of the photograph fields that can be shown.</summary>
    public bool IsEmpty { get => Camera == null && Lens == null && Taken == null && ExposureTime == null && FNumber == null && Iso == null && FocalLength == null && !(ExposureBias is { } ev && Math.Abs(ev) > 0.01) && FlashFired == null && (Latitude == null || Longitude == null) && Software == null && Artist == null && Copyright == null && Description == null; }
    /// <summary>
    /// Drops the make when the model already starts with its first word. For example, "NIKON
    /// CORPORATION" with "NIKON D850" gives "NIKON D850", while "Sony" with "ILCE-7M3" gives "Sony
    /// ILCE-7M3".
    /// </summary>
    public string? Camera { get => Model == null ? Make : Make == null ? Model : (Model.StartsWith(Make.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Make, StringComparison.OrdinalIgnoreCase) ? Model : Make + " " + Model); }

    /// <summary>1/250-style below 0.3 s, seconds beyond.</summary>
    public static string FormatExposure(double t) => t <= 0 ? "" : t >= 0.3 ? (t >= 10 ? t.ToString("0", CultureInfo.InvariantCulture) : t.ToString("0.#", CultureInfo.InvariantCulture)) + " s" : "1/" + Math.Round(1 / t).ToString("0", CultureInfo.InvariantCulture) + " s";

    /// <summary>Exposure time, f-stop, ISO and focal length (with the 35 mm equivalent when it differs) in one line; null when none is known.</summary>
    public string? ExposureSummary { get { var labels = new List<string>(); if (ExposureTime is { } t && t > 0) labels.Add(FormatExposure(t)); if (FNumber is { } f && f > 0) labels.Add("f/" + f.ToString("0.#", CultureInfo.InvariantCulture)); if (Iso is { } i && i > 0) labels.Add("ISO " + i); if (FocalLength is { } mm && mm > 0) labels.Add(mm.ToString("0.#", CultureInfo.InvariantCulture) + " mm" + (FocalLength35 is { } e && e > 0 && Math.Abs(e - mm) > 0.5 ? L.F(" ({0} mm KB)", e) : "")); return labels.Count == 0 ? null : string.Join(" · ", labels); } }

    /// <summary>Decimal degrees as «45.95144° N, 16.76881° O», with the altitude («347 m») appended when there is one.</summary>
    public static string FormatCoordinates(double lat, double lon, double? alt) { var c = CultureInfo.InvariantCulture; var s = string.Format(c, "{0:0.00000}° {1}, {2:0.00000}° {3}", Math.Abs(lat), lat >= 0 ? L.T("N") : L.T("S"), Math.Abs(lon), lon >= 0 ? L.T("O") : L.T("W")); return alt is { } a ? s + string.Format(CultureInfo.InvariantCulture, ", {0:0} m", a) : s; }

    /// <summary>One row per field that has a value.</summary>
    public IReadOnlyList<(string Label, string Value)> Describe()
    {
        // `add` skips null and blank values, so the order of the calls below is the display order
        // of the rows.
        var rows = new List<(string, string)>(); void add(string l, string? v) { if (!string.IsNullOrWhiteSpace(v)) rows.Add((l, v)); }
        add(L.T("Kamera"), Camera);
        add(L.T("Objektiv"), Lens);
        add(L.T("Aufgenommen"), Taken?.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
        add(L.T("Belichtung"), ExposureSummary);
        // Biases within 0.01 EV of zero are hidden. For example, 0.333 becomes "+0.33 EV".
        if (ExposureBias is { } ev && Math.Abs(ev) > 0.01) add(L.T("Belichtungskorrektur"), (ev > 0 ? "+" : "") + ev.ToString("0.0#", CultureInfo.InvariantCulture) + " EV");
        if (FlashFired is { } f) add(L.T("Blitz"), f ? L.T("ausgelöst") : L.T("nicht ausgelöst"));
        // Shown only when both coordinates exist, and altitude alone is never listed.
        if (Latitude is { } lat && Longitude is { } lon) add(L.T("GPS"), FormatCoordinates(lat, lon, Altitude));
        add(L.T("Beschreibung"), Description);
        add(L.T("Urheber"), Artist);
        add(L.T("Copyright"), Copyright);
        add(L.T("Software"), Software);
        return rows;
    }

    /// <summary>
    /// The raw EXIF orientation value, where 1 means upright. It appears in neither `Describe` nor
    /// `IsEmpty`.
    /// </summary>
    public int Orientation { get; init; } = 1;
}
