/*
 * Holds the bytes and geometry of one finished export together with notes gathered during it. From
 * these it derives whether an optional byte limit was met and builds a single status line
 * summarising the outcome.
 */
using System.Collections.Generic;
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Export;

public sealed class ExportResult
{
    public required byte[] Data { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required SKRectI Crop { get; init; }
    public required OutputFormat Format { get; init; }
    public List<string> Notes { get; } = new();
    public int? QualityUsed { get; init; }
    public required int PlannedWidth { get; init; }
    public required int PlannedHeight { get; init; }
    public long? MaxBytes { get; init; }
    /// <summary>
    /// With no MaxBytes the target counts as met; otherwise the encoded length must not exceed it.
    /// </summary>
    public bool SizeTargetMet => MaxBytes is not { } max || Data.Length <= max;
    public bool DownscaledToMeetSize { get; init; }
    public SKSizeI? SuggestedSize { get; init; }
    public bool Upscaled { get; init; }

    public string Extension => OutputFormatInfo.Extension(Format);

    /// <summary>Status line for the application.</summary>
    public string StatusText
    {
        get
        {
            var parts = new List<string>();
            if (!SizeTargetMet)
            {
                // MaxBytes has a value here because SizeTargetMet is only false when a limit is
                // set. A suggested size is offered when present, otherwise a note that no size
                // reaches the limit.
                parts.Add(L.F("Dateigrenze nicht erreicht: {0} > {1}", FormatBytes(Data.Length), FormatBytes(MaxBytes!.Value)));
                if (SuggestedSize is { } s) parts.Add(L.F("Vorschlag: {0}×{1} px", s.Width, s.Height));
                else parts.Add(L.T("Auch stark verkleinert nicht erreichbar."));
            }
            parts.AddRange(Notes);
            // Size messages come before the notes and are joined with a middle dot; with nothing
            // to report the line is just OK.
            return parts.Count == 0 ? "OK" : string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Uses decimal units of 1000, formatted in the current culture: 1500 gives 1.5 KB and 2500000
    /// gives 2.50 MB.
    /// </summary>
    public static string FormatBytes(long bytes)
        => bytes < 1000 ? $"{bytes} B"
         : bytes < 1000 * 1000 ? $"{bytes / 1000.0:0.0} KB"
         : $"{bytes / (1000.0 * 1000):0.00} MB";
}
