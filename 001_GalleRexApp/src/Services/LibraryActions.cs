/*
 * Gives the card view and the full-screen viewer one shared set of picture actions. The
 * colour-label and rotate menus are rebuilt from their enums each time they are filled. Label
 * clicks write to App.Metadata and save. Rotation keeps only JPEGs, checks each file on a worker
 * thread, asks through a dialog when needed, transforms the files, then invalidates previews and
 * reloads the matching items. Clipboard copy, wallpaper and text recognition do their work off the
 * UI thread behind a wait cursor, and report success through a status callback or failure through
 * a message box. Two static flags refuse a second recognition or rotation while one is still
 * running.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using GalleRex.Core.Files;
using GalleRex.Core.Shell;
using GalleRex.Core.Imaging;
using GalleRex.App.Controls;
using GalleRex.App.Models;
using GalleRex.App.Windows;
using Ctrl = System.Windows.Controls;
using L = GalleRex.Core.Localization.L;

namespace GalleRex.App.Services;

/// <summary>Aktionen, die man von der Karte <i>und</i> aus der Vollbildansicht startet: Farbmarken,
/// Schlagwörter. Hier steht das Verhalten einmal, damit beide dieselbe Oberfläche zeigen.</summary>
public static class LibraryActions
{
    // ——— Farbmarken ———

    /// <summary>Die Marken in der Reihenfolge des Menüs.</summary>
    public static readonly ColorLabel[] Labels =
        [ColorLabel.Red, ColorLabel.Yellow, ColorLabel.Green, ColorLabel.Blue, ColorLabel.Purple];

    /// <summary>
    /// Every value other than the five coloured labels, including None, gets the "no label" text.
    /// </summary>
    public static string LabelName(ColorLabel l) => l switch
    {
        ColorLabel.Red => L.T("Rot"), ColorLabel.Yellow => L.T("Gelb"), ColorLabel.Green => L.T("Grün"),
        ColorLabel.Blue => L.T("Blau"), ColorLabel.Purple => L.T("Violett"), _ => L.T("Kein Etikett"),
    };

    /// <summary>
    /// The digits only appear as gesture text in the menu. Purple and None get an empty string,
    /// so their entries show no key.
    /// </summary>
    public static string LabelKey(ColorLabel l) => l switch
    {
        ColorLabel.Red => "6", ColorLabel.Yellow => "7", ColorLabel.Green => "8", ColorLabel.Blue => "9",
        _ => "",
    };

    /// <summary>
    /// The brush is looked up by the resource key "Label" plus the enum name, for example
    /// "LabelRed". None gives null, and so does a missing or non-brush resource.
    /// </summary>
    public static Brush? LabelBrush(ColorLabel l) => l == ColorLabel.None ? null
        : Application.Current.TryFindResource("Label" + l) as Brush;

    /// <summary>Setzt die Marke auf genau diese Bilder; liefert die gesetzte
    /// Marke zurück. Haben schon alle Bilder genau diese Marke, entfernt der Klick sie wieder.</summary>
    public static ColorLabel ApplyLabel(IReadOnlyList<ImageItem> items, ColorLabel label)
    {
        // An empty selection returns the requested label without touching metadata or saving.
        if (items.Count == 0) return label;
        // Toggle rule: if all three selected items are already Yellow and Yellow is clicked, every
        // item becomes None. A mixed selection is set to Yellow throughout.
        if (label != ColorLabel.None && items.All(i => i.Label == label)) label = ColorLabel.None;
        foreach (var it in items)
        {
            // Both the in-memory item and the metadata store are updated, so the card shows the
            // change without a reload.
            it.Label = label;
            App.Metadata.SetLabel(it.Path, label);
        }
        // The store is saved once after the loop, not once per item.
        App.Metadata.Save();
        // Returns the label actually applied, so after a toggle the caller's callback sees None.
        return label;
    }

    /// <summary>Füllt ein Marken-Menü; nach jeder Änderung wird <paramref name="after"/> gerufen.</summary>
    public static Ctrl.MenuItem FillLabelMenu(Ctrl.MenuItem menu,
        Func<IReadOnlyList<ImageItem>> items, Action<ColorLabel> after)
    {
        // Clearing first lets the same menu be refilled repeatedly without duplicate entries.
        menu.Items.Clear();
        // None comes last, after the coloured labels in Labels order.
        foreach (var l in Labels.Append(ColorLabel.None))
        {
            var item = new Ctrl.MenuItem { Header = LabelName(l), InputGestureText = LabelKey(l) };
            if (l != ColorLabel.None)
            {
                // Ein Punkt in der Markenfarbe — gilt für alle Oberflächendesigns.
                var dot = new Ellipse();
                // Resource references stay live, so the dot's colour and size follow a change of
                // theme resources.
                dot.SetResourceReference(Shape.FillProperty, "Label" + l);
                dot.SetResourceReference(FrameworkElement.WidthProperty, "IconSize");
                dot.SetResourceReference(FrameworkElement.HeightProperty, "IconSize");
                item.Icon = dot;
            }
            // The item list is fetched when clicked, not when the menu is built, so the label goes
            // to whatever is selected at that moment.
            item.Click += (_, _) => after(ApplyLabel(items(), l));
            menu.Items.Add(item);
        }
        return menu;
    }

    // ——— Schlagwörter ———

    /// <summary>Öffnet den Schlagwort-Dialog für beliebig viele Bilder; <c>true</c> bei OK.</summary>
    public static bool EditKeywords(Window owner, IReadOnlyList<ImageItem> items)
    {
        // Nothing selected opens no dialog and counts as not confirmed.
        if (items.Count == 0) return false;
        // ShowDialog returns a nullable bool. Only an explicit true counts, so cancel or closing
        // the window gives false.
        return new KeywordsDialog(items) { Owner = owner }.ShowDialog() == true;
    }

    // ——— Drehen ———

    public static string OpName(LosslessOp? op) => op switch
    {
        LosslessOp.RotateRight => L.T("Rechts drehen (90°)"),
        LosslessOp.RotateLeft => L.T("Links drehen (90°)"),
        LosslessOp.Rotate180 => L.T("Um 180° drehen"),
        LosslessOp.FlipHorizontal => L.T("Horizontal spiegeln"),
        null => L.T("Nach EXIF-Ausrichtung drehen"),
        _ => L.T("Vertikal spiegeln"),
    };

    /// <summary>Tastenkürzel für das Drehmenü (gelten in Karte und Vollbild).</summary>
    public static string OpKey(LosslessOp? op) => op switch
    {
        LosslessOp.RotateRight => "R",
        LosslessOp.RotateLeft => "L",
        _ => "",
    };

    /// <summary>Baut das Drehmenü. <paramref name="run"/> bekommt <c>null</c> für «nach EXIF».</summary>
    public static Ctrl.MenuItem FillRotateMenu(Ctrl.MenuItem menu, Action<LosslessOp?> run)
    {
        menu.Items.Clear();
        // One entry per LosslessOp value in declaration order. The EXIF entry uses null and is
        // appended after the separator below.
        foreach (var op in Enum.GetValues<LosslessOp>())
        {
            var sub = new Ctrl.MenuItem
            {
                Header = OpName(op),
                InputGestureText = OpKey(op),
            };
            // Only the two 90° rotations get glyph icons.
            if (op == LosslessOp.RotateLeft) GlyphIcon.SetMenuKey(sub, "RotateLeft");
            else if (op == LosslessOp.RotateRight) GlyphIcon.SetMenuKey(sub, "RotateRight");
            // Each handler captures its own op, because a foreach variable is fresh per iteration.
            sub.Click += (_, _) => run(op);
            menu.Items.Add(sub);
        }
        menu.Items.Add(new Ctrl.Separator());
        // The null entry runs the EXIF-based rotation.
        var auto = new Ctrl.MenuItem { Header = OpName(null), ToolTip = L.T(
            "Dreht die Bilddaten so, wie die Kamera es in den EXIF-Daten vermerkt hat, " +
            "und setzt die Ausrichtung auf «normal». Bilder ohne Vermerk bleiben unverändert.") };
        auto.Click += (_, _) => run(null);
        menu.Items.Add(auto);
        return menu;
    }

    /// <summary>Legt die Bildfläche für Word in die Zwischenablage.</summary>
    public static async Task CopyPixelsAsync(Window owner, string path, Action<string> status)
    {
        try
        {
            owner.Cursor = System.Windows.Input.Cursors.Wait;
            // Decoding and PNG encoding run on a worker thread, and the bitmap and the PNG bytes
            // come back together.
            var (bmp, png) = await Task.Run(() =>
            {
                using var sk = GalleRex.Core.Imaging.ImageLoader.Load(path);
                var p = GalleRex.Core.Export.ImageEncoder.Encode(sk,
                    GalleRex.Core.Export.OutputFormat.Png, 100, true, SkiaSharp.SKColors.White);
                return (BitmapConvert.ToBitmapSource(sk), p);
            });
            // The clipboard carries two formats: the standard bitmap, and a stream registered as
            // "PNG" for programs that read that format.
            var data = new DataObject();
            data.SetImage(bmp);
            data.SetData("PNG", new MemoryStream(png));
            // With copy set to true, the data stays on the clipboard after the application exits.
            Clipboard.SetDataObject(data, copy: true);
            // The status line reports the file name and the pixel size of the copied bitmap.
            status(L.F("Bild «{0}» in der Zwischenablage ({1} × {2} px)",
                System.IO.Path.GetFileName(path), bmp.PixelWidth, bmp.PixelHeight));
        }
        catch (Exception ex)
        {
            // A failure in loading, encoding or clipboard access ends up here. The finally block
            // always restores the cursor.
            MessageBox.Show(owner, L.F("Kopieren fehlgeschlagen:\n{0}", ex.Message), "GalleRex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { owner.Cursor = null; }
    }

    /// <summary>Holt ein Bild aus der Zwischenablage: zuerst als PNG, sonst als gewöhnliches Bild.</summary>
    public static BitmapSource? ClipboardImage()
    {
        try
        {
            // The PNG stream is preferred, but only when the clipboard hands it back as a
            // MemoryStream.
            if (Clipboard.GetData("PNG") is MemoryStream png)
            {
                // OnLoad decodes the whole frame at once, so the stream is no longer needed.
                // Freezing makes the frame immutable and usable from other threads.
                var f = new PngBitmapDecoder(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                f.Freeze();
                return f;
            }
            // As a fallback, the plain clipboard image is converted to Bgr32, which has no alpha
            // channel.
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } img)
            {
                var conv = new FormatConvertedBitmap(img, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                conv.Freeze();
                return conv;
            }
        }
        catch { /* ein fremdes Format in der Zwischenablage ist nicht unser Problem */ }
        // Null when neither format is present or when reading the clipboard throws.
        return null;
    }

    // ——— Hintergrundbild ———

    public static string StyleName(WallpaperStyle s) => s switch
    {
        WallpaperStyle.Fit => L.T("Einpassen"), WallpaperStyle.Stretch => L.T("Strecken"),
        WallpaperStyle.Center => L.T("Zentriert"), WallpaperStyle.Tile => L.T("Nebeneinander"),
        WallpaperStyle.Span => L.T("Über alle Bildschirme"), _ => L.T("Ausfüllen"),
    };

    /// <summary>Baut das Punkte-Menü am Hintergrundbild-Knopf: je Anpassung ein Eintrag,
    /// <paramref name="currentPath"/> wird erst beim Klick gefragt (Vollbild weiss, auf welchem Bild man ist).</summary>
    public static void FillWallpaperMenu(Ctrl.MenuItem menu, Func<string?> currentPath, Window owner, Action<string> status)
    {
        // One entry per WallpaperStyle value, each labelled with StyleName.
        menu.Items.Clear();
        foreach (var style in Enum.GetValues<WallpaperStyle>())
        {
            var item = new Ctrl.MenuItem { Header = StyleName(style) };
            item.Click += async (_, _) =>
            {
                // The path is asked for only at click time. A null path makes the click do
                // nothing.
                var path = currentPath();
                // SetWallpaperAsync catches its own exceptions, so this async event handler does
                // not throw.
                if (path != null) await SetWallpaperAsync(owner, path, style, status);
            };
            menu.Items.Add(item);
        }
    }

    public static async Task SetWallpaperAsync(Window owner, string path, WallpaperStyle style, Action<string> status)
    {
        try
        {
            owner.Cursor = System.Windows.Input.Cursors.Wait;
            // Applying the wallpaper runs on a worker thread. Any exception reaches the warning
            // box below.
            await Task.Run(() => Wallpaper.Set(path, style));
            status(L.F("«{0}» ist jetzt das Hintergrundbild ({1})", System.IO.Path.GetFileName(path), StyleName(style)));
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, L.F("Das Hintergrundbild konnte nicht gesetzt werden:\n{0}", ex.Message), "GalleRex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { owner.Cursor = null; }
    }

    // ——— Text erkennen ———

    static bool _recognizing;

    public static async Task RecognizeTextAsync(Window owner, string path)
    {
        // A second call while one is running returns at once and silently. The flag is set before
        // the first await, so two calls on the UI thread cannot both pass this check.
        if (_recognizing) return;
        _recognizing = true;
        try
        {
            owner.Cursor = System.Windows.Input.Cursors.Wait;
            var outcome = await Task.Run(() =>
            {
                using var bmp = GalleRex.Core.Imaging.ImageLoader.Load(path);
                return GalleRex.Core.Imaging.TextRecognizer.Recognize(bmp);
            });
            // The cursor is reset before either dialog appears, so neither is shown under the wait
            // cursor.
            owner.Cursor = null;

            // A null result from the recognizer leads to the hint to install Windows text
            // recognition for the user's languages, not to an error.
            if (outcome == null)
            {
                MessageBox.Show(owner,
                    L.T("Windows hat für Ihre Sprachen keine Texterkennung installiert.\n\n" +
                        "In den Windows-Einstellungen unter «Zeit und Sprache › Sprache» bei Ihrer Sprache " +
                        "die Sprachfunktion «Optische Zeichenerkennung» hinzufügen."),
                    L.T("Text erkennen"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The result dialog is modal, and the flag stays set until it closes, so no new
            // recognition can start meanwhile.
            new Windows.OcrResultDialog(System.IO.Path.GetFileName(path), outcome) { Owner = owner }.ShowDialog();
        }
        catch (Exception ex)
        {
            owner.Cursor = null;
            MessageBox.Show(owner, L.F("Die Texterkennung ist fehlgeschlagen:\n{0}", ex.Message),
                L.T("Text erkennen"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The flag is cleared on every path, including errors and the early return above.
            _recognizing = false;
            owner.Cursor = null;
        }
    }

    // ——— verlustfrei drehen ———

    static bool _rotating;

    /// <summary>
    /// Dreht die JPEG unter <paramref name="items"/> verlustfrei; <paramref name="op"/> <c>null</c> richtet nach
    /// den EXIF-Daten aus. Gibt die Pfade der geänderten Dateien zurück.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RotateLosslessAsync(Window owner, IReadOnlyList<ImageItem> items, LosslessOp? op)
    {
        // Returns an empty list when nothing is selected or a rotation is already in progress.
        if (items.Count == 0 || _rotating) return Array.Empty<string>();

        // Only paths that JpegLossless.IsJpeg accepts go on. The rest are counted as others and
        // named in the final summary.
        var jpegs = items.Where(i => JpegLossless.IsJpeg(i.Path)).Select(i => i.Path).ToList();
        int others = items.Count - jpegs.Count;
        if (jpegs.Count == 0)
        {
            MessageBox.Show(owner, L.T("Verlustfreies Drehen ist nur bei JPEG-Dateien möglich.\n\n" +
                "Andere Formate drehen Sie unter «Bearbeiten» (E) und speichern sie als neue Datei."),
                OpName(op), MessageBoxButton.OK, MessageBoxImage.Information);
            return Array.Empty<string>();
        }

        // The flag is set only after the early returns, so those returns never leave it set.
        _rotating = true;
        try
        {
            // MCU-Rasterkontrolle je JPEG — bei vielen Bildern kurz warten, UI bleibt bedienbar.
            var checks = await Task.Run(() => jpegs.Select(p =>
            {
                // An explicit op is checked with Check, and null (EXIF) with CheckAutoRotate.
                var c = op is { } o ? JpegLossless.Check(p, o) : JpegLossless.CheckAutoRotate(p);
                return (Path: p, Check: c);
            }).ToList());

            // Results that are not supported and give no reason are counted in noAngle and
            // dropped. Below they are treated as already correctly oriented. Example: with one
            // such file, one unsupported file with a reason and one supported file, noAngle is 1,
            // problems has 1 entry and supported has 1 entry.
            int noAngle = checks.Count(c => !c.Check.Supported && c.Check.Reason == null);
            checks = checks.Where(c => c.Check.Supported || c.Check.Reason != null).ToList();
            var problems = checks.Where(c => !c.Check.Supported)
                .Select(c => $"{System.IO.Path.GetFileName(c.Path)}: {c.Check.Reason}").ToList();
            var supported = checks.Where(c => c.Check.Supported).ToList();
            // Supported but not Perfect files are the ones that need trimming allowed; they are
            // listed in the dialog.
            var imperfect = supported.Where(c => !c.Check.Perfect).ToList();

            if (supported.Count == 0)
            {
                // "Already correctly oriented" appears only when every selected file fell into
                // noAngle. Anything else goes to the problem summary.
                if (noAngle > 0 && problems.Count == 0 && others == 0)
                    MessageBox.Show(owner, L.T("Alle ausgewählten Bilder sind bereits richtig ausgerichtet."),
                        OpName(op), MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    ShowProblems(owner, op, problems, others);
                return Array.Empty<string>();
            }

            bool allowTrim = false;
            // Any imperfect file forces the dialog, even after the user turned confirmation off.
            if (App.Settings.ConfirmLosslessRotate || imperfect.Count > 0)
            {
                var dlg = new LosslessRotateDialog(op, supported.Count,
                    imperfect.Select(c => (c.Path, c.Check)).ToList()) { Owner = owner };
                // Cancelling returns an empty list and changes no file.
                if (dlg.ShowDialog() != true) return Array.Empty<string>();
                allowTrim = dlg.AllowTrim;
                // Don't ask again only clears the setting. Imperfect files will still bring up the
                // dialog later.
                if (dlg.DontAskAgain)
                {
                    App.Settings.ConfirmLosslessRotate = false;
                    App.Settings.Save();
                }
            }

            // Nur was wirklich rotiert wird; der Rest wird ausgelassen (mit Hinweis im Meldungsfenster).
            var todo = supported.Where(c => c.Check.Perfect || allowTrim).Select(c => c.Path).ToList();
            // Example: 5 supported files, 2 imperfect and trimming not allowed gives 3 files to do
            // and 2 skipped.
            int skippedTrim = supported.Count - todo.Count;
            owner.Cursor = System.Windows.Input.Cursors.Wait;
            var done = new List<string>();
            // Files are processed one after another on a single worker thread. Each failure is
            // caught separately, so the remaining files still run.
            await Task.Run(() =>
            {
                foreach (var p in todo)
                {
                    try
                    {
                        if (op is { } o) JpegLossless.TransformFile(p, o, allowTrim);
                        else JpegLossless.AutoRotateFile(p, allowTrim);
                        // done only receives files whose transform returned without throwing.
                        lock (done) done.Add(p);
                    }
                    catch (Exception ex)
                    {
                        lock (problems) problems.Add($"{System.IO.Path.GetFileName(p)}: {ex.Message}");
                    }
                }
            });
            owner.Cursor = null;

            // Im Browser nachladen: Vorschau verwerfen und Bild neu laden.
            foreach (var p in done)
            {
                // For each changed file, the cached preview is dropped and the matching item
                // reloaded, comparing paths case-insensitively.
                App.Previews.Invalidate(p);
                items.FirstOrDefault(i => string.Equals(i.Path, p, StringComparison.OrdinalIgnoreCase))?.Reload();
            }
            // The skipped-files note is added after the per-file errors, so it appears after them
            // in the summary.
            if (skippedTrim > 0)
                problems.Add(L.F("{0} Bild(er) ausgelassen, weil der Randbeschnitt nicht erlaubt wurde.", skippedTrim));
            // A summary appears whenever there were problems or non-JPEG files in the selection,
            // even if some files were rotated.
            if (problems.Count > 0 || others > 0)
                ShowProblems(owner, op, problems, others);
            return done;
        }
        finally
        {
            // Clears the flag and the cursor on every exit, including cancel and exceptions.
            _rotating = false;
            owner.Cursor = null;
        }
    }

    static void ShowProblems(Window owner, LosslessOp? op, List<string> problems, int others)
    {
        var lines = new List<string>();
        // The non-JPEG count goes first, ahead of the individual problem lines.
        if (others > 0) lines.Add(L.F("{0} Datei(en) sind keine JPEG-Dateien und wurden nicht gedreht (dafür «Bearbeiten» verwenden).", others));
        // At most 15 problem lines are shown. With 20 problems, 15 lines and a final "…" appear.
        lines.AddRange(problems.Take(15));
        if (problems.Count > 15) lines.Add("…");
        // The box is titled with the operation's menu name.
        MessageBox.Show(owner, string.Join("\n", lines), OpName(op), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
