/*
 * Loads one picture into an EditSession once the window is shown, then turns toolbar clicks and
 * shortcuts into EditOp objects that Apply hands to the session; the session's Changed event
 * drives Refresh, which redraws the canvas, undo/redo buttons, history list and info text.
 * Cropping is a mode switched on by StartCrop and off by EndCrop, and every other action leaves it
 * first. Brightness and contrast only redraw a downscaled preview, debounced by a 60 ms timer,
 * until they are committed as an AdjustOp; export, save, overwrite and close all commit or warn
 * about such pending values. Saving encodes the current bitmap by file extension and writes
 * through a temporary file, and _savedSinceChange together with IsModified decides whether closing
 * asks for confirmation.
 */
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using SkiaSharp;
using GalleRex.App.Services;
using GalleRex.Core.Editing;
using GalleRex.Core.Export;
using GalleRex.Core.Imaging;
using CoreLoc = GalleRex.Core.Localization.L;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfRoutedPropertyChangedEventArgs = System.Windows.RoutedPropertyChangedEventArgs<double>;
using WpfMouse = System.Windows.Input.Mouse;
using WpfCursors = System.Windows.Input.Cursors;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKey = System.Windows.Input.Key;
using WpfModifierKeys = System.Windows.Input.ModifierKeys;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfCancelEventArgs = System.ComponentModel.CancelEventArgs;
using WpfSize = System.Windows.Size;

namespace GalleRex.App.Windows;

public partial class EditorWindow
{
    /// <summary>
    /// Full path of the picture; it is the load source, the file read by the lossless crop, the
    /// default folder and name for save dialogs, and the target of overwrite.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Null until Load succeeds, so handlers return early while it is null; disposed in OnClosing.
    /// </summary>
    private EditSession? _session;
    /// <summary>
    /// Debounce for slider moves: every ValueChanged restarts it, so a drag renders one preview
    /// after 60 ms without further changes instead of one per value.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _adjustTimer = new()
        { Interval = TimeSpan.FromMilliseconds(60) };
    /// <summary>
    /// Cached preview base built lazily from Current; Refresh disposes and clears it, so a new
    /// Current is never previewed against an old base.
    /// </summary>
    private SKBitmap? _adjustBase;
    /// <summary>
    /// Starts true because a freshly loaded picture has nothing to save; each session change sets
    /// it false and each successful Save sets it true again.
    /// </summary>
    private bool _savedSinceChange = true;

    /// <summary>Pfade, die im Bearbeiten-Fenster gespeichert wurden.</summary>
    public List<string> SavedPaths { get; } = [];

    /// <summary>
    /// True once loading has created a session.
    /// </summary>
    internal bool IsImageLoaded => _session is not null;
    /// <summary>
    /// True only while crop mode is on, the file is a JPEG and the session was unmodified when crop
    /// mode started, because only then is the button both visible and enabled.
    /// </summary>
    internal bool LosslessCropAvailable => LosslessCropButton.Visibility == System.Windows.Visibility.Visible
        && LosslessCropButton.IsEnabled;
    /// <summary>
    /// Exposes StartCrop to other code in the same assembly.
    /// </summary>
    internal void StartCropForTest() => StartCrop();

    public EditorWindow(string path)
    {
        // Loading waits for the Loaded event below, so the file is read only after the window is
        // shown and a load error can be reported over it before it closes.
        InitializeComponent();
        _path = path;
        Title = CoreLoc.F("Bearbeiten – {0}", Path.GetFileName(path));

        // Crop rectangle changes refresh the info text, so the shown selection size follows
        // dragging.
        Crop.Target = Canvas;
        Crop.RectChanged += (_, _) => UpdateInfo();
        // The handler stops the timer before rendering, so each burst of slider changes yields
        // exactly one preview rather than one every 60 ms.
        _adjustTimer.Tick += (_, _) => { _adjustTimer.Stop(); RenderAdjustPreview(); };

        // PreviewKeyDown tunnels from the window down, so OnKey sees shortcuts before the focused
        // control does.
        PreviewKeyDown += OnKey;
        Closing += OnClosing;

        Loaded += (_, _) => Load();
    }

    private void Load()
    {
        try
        {
            // Any exception from decoding or session creation is shown and closes the window; the
            // wait cursor is reset in finally either way.
            WpfMouse.OverrideCursor = WpfCursors.Wait;
            _session = new EditSession(ImageLoader.Load(_path), _path);
            // The lossless crop button is shown only when JpegLossless.IsJpeg accepts the path; it
            // is still enabled only in crop mode.
            LosslessCropButton.Visibility = JpegLossless.IsJpeg(_path)
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Every later Apply, Undo and Redo reaches the view through this subscription: it
            // marks unsaved work and redraws.
            _session.Changed += (_, _) =>
            {
                _savedSinceChange = false;
                Refresh();
            };
            // First draw is explicit because no Changed event has fired yet.
            Refresh();
            Canvas.Fit();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, CoreLoc.F("Bild kann nicht geladen werden:\n{0}", ex.Message),
                CoreLoc.T("Bearbeiten"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            Close();
        }
        finally
        {
            WpfMouse.OverrideCursor = null;
        }
    }

    private void Refresh()
    {
        if (_session is null) return;
        // Replacing Source also drops any brightness/contrast preview, since the unadjusted
        // Current is shown again at its own pixel size.
        Canvas.LogicalPixelSize = null;
        Canvas.Source = BitmapConvert.ToBitmapSource(_session.Current);
        UndoButton.IsEnabled = _session.CanUndo;
        RedoButton.IsEnabled = _session.CanRedo;
        HistoryList.ItemsSource = _session.ActiveOps.Select(o => o.Label).ToList();
        // The "no changes" hint is visible only while the session reports itself unmodified.
        HistoryHint.Visibility = _session.IsModified ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // The preview base may belong to a previous Current, so it is thrown away and rebuilt on
        // the next preview.
        _adjustBase?.Dispose();
        _adjustBase = null;
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        if (_session is null) return;
        var cur = _session.Current;
        var orig = _session.Original;
        // Example: a 4000 × 3000 picture rotated once shows "3000 × 4000 px" plus the original
        // line, since the sizes now differ.
        var text = $"{cur.Width} × {cur.Height} px";
        if (cur.Width != orig.Width || cur.Height != orig.Height)
            text += CoreLoc.F("\nOriginal: {0} × {1} px", orig.Width, orig.Height);
        if (CropToggle.IsChecked == true)
        {
            // The crop size is truncated, not rounded, so a width of 1200.7 shows as 1200 here.
            var r = Crop.CropRect;
            text += CoreLoc.F("\nAusschnitt: {0} × {1} px ({2})",
                (int)r.Width, (int)r.Height, CropMath.FormatRatio((int)r.Width, (int)r.Height));
        }
        // Canvas.Zoom is a factor, so 0.25 prints as "Zoom: 25 %".
        text += CoreLoc.F("\nZoom: {0:0} %", Canvas.Zoom * 100);
        InfoText.Text = text;
    }

    private void Apply(EditOp op)
    {
        if (_session is null) return;
        try
        {
            WpfMouse.OverrideCursor = WpfCursors.Wait;
            // On success the session raises Changed, which refreshes the view; a thrown exception
            // is shown as a warning instead.
            _session.Apply(op);
            StatusText.Text = "";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, CoreLoc.T("Bearbeiten"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            WpfMouse.OverrideCursor = null;
        }
        // Fit runs after both success and failure, so the view is refitted whenever an op was
        // attempted.
        Canvas.Fit();
    }

    // ----- Aktionen ----- //

    private void Undo_Click(object sender, System.Windows.RoutedEventArgs e) { EndCrop(); _session?.Undo(); Canvas.Fit(); }
    /// <summary>
    /// Undo and redo also leave crop mode and refit, because the image size may change under the
    /// overlay.
    /// </summary>
    private void Redo_Click(object sender, System.Windows.RoutedEventArgs e) { EndCrop(); _session?.Redo(); Canvas.Fit(); }
    /// <summary>
    /// Left rotation passes false and right rotation passes true to RotateOp.
    /// </summary>
    private void RotateLeft_Click(object sender, System.Windows.RoutedEventArgs e) { EndCrop(); Apply(new RotateOp(false)); }
    private void RotateRight_Click(object sender, System.Windows.RoutedEventArgs e) { EndCrop(); Apply(new RotateOp(true)); }
    private void FlipH_Click(object sender, System.Windows.RoutedEventArgs e) { EndCrop(); Apply(new FlipOp(Horizontal: true)); }
    private void FlipV_Click(object sender, System.Windows.RoutedEventArgs e) { EndCrop(); Apply(new FlipOp(Horizontal: false)); }

    // ----- Zuschnitt ----- //

    private void CropToggle_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A ToggleButton has already flipped IsChecked when Click fires, so the new state picks
        // the branch.
        if (CropToggle.IsChecked == true) StartCrop();
        else EndCrop();
    }

    private void StartCrop()
    {
        if (_session is null) return;
        // Setting the toggle here makes the same method work when called from the C key rather
        // than the button.
        CropToggle.IsChecked = true;
        Crop.Visibility = System.Windows.Visibility.Visible;
        // Left-button drags stop panning the canvas while the overlay is shown; EndCrop turns
        // panning back on.
        Canvas.PanWithLeftButton = false;
        ApplyCropButton.IsEnabled = true;
        // Lossless crop starts from the file on disk, so it is offered only while nothing has been
        // edited.
        LosslessCropButton.IsEnabled = !_session.IsModified;
        Crop.Aspect = CurrentAspect();
        // With a free aspect the centered rect is inset by a tenth of its width and height on each
        // side: a 4000 × 3000 result becomes left 400, top 300, right 3600, bottom 2700.
        var initial = CropMath.Centered(_session.Current.Width, _session.Current.Height, Crop.Aspect);
        if (Crop.Aspect is null)
            initial = new SKRectI(initial.Width / 10, initial.Height / 10,
                initial.Width - initial.Width / 10, initial.Height - initial.Height / 10);
        // SKRectI holds right/bottom edges while a WPF Rect takes width and height, so the width
        // and height are passed here.
        Crop.CropRect = new System.Windows.Rect(initial.Left, initial.Top, initial.Width, initial.Height);
        Crop.Focus();
        UpdateInfo();
    }

    private void EndCrop()
    {
        // Only resets flags and visibility, so it can be called when crop mode is already off; the
        // last CropRect stays on the overlay.
        CropToggle.IsChecked = false;
        Crop.Visibility = System.Windows.Visibility.Collapsed;
        Canvas.PanWithLeftButton = true;
        ApplyCropButton.IsEnabled = false;
        LosslessCropButton.IsEnabled = false;
        UpdateInfo();
    }

    private double? CurrentAspect()
    {
        // The "Frei" item has no Tag, so null reaches ExportVariant.ParseAspect; ratio tags such
        // as "4:3" are parsed there.
        var tag = (AspectCombo.SelectedItem as WpfComboBoxItem)?.Tag as string;
        if (tag == "orig" && _session is not null)
            return (double)_session.Current.Width / _session.Current.Height;
        return ExportVariant.ParseAspect(tag);
    }

    private void AspectCombo_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
    {
        // Outside crop mode only the combo changes; the new ratio is picked up by the next
        // StartCrop.
        if (_session is null || CropToggle.IsChecked != true) return;
        Crop.Aspect = CurrentAspect();
        var r = Crop.CropRect;
        // The current selection is truncated to whole pixels and CropMath.FitAspect reshapes it to
        // the new ratio within the image bounds.
        var adjusted = CropMath.FitAspect(new SKRectI((int)r.Left, (int)r.Top, (int)r.Right, (int)r.Bottom),
            Crop.Aspect, _session.Current.Width, _session.Current.Height);
        Crop.CropRect = new System.Windows.Rect(adjusted.Left, adjusted.Top, adjusted.Width, adjusted.Height);
        UpdateInfo();
    }

    private void ApplyCrop_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_session is null || CropToggle.IsChecked != true) return;
        var r = Crop.CropRect;
        // Edges are rounded to the nearest pixel and clamped to the image: a left of 10.6 becomes
        // 11, a right of 810.4 becomes 810.
        var rect = CropMath.Clamp(new SKRectI(
            (int)Math.Round(r.Left), (int)Math.Round(r.Top),
            (int)Math.Round(r.Right), (int)Math.Round(r.Bottom)),
            _session.Current.Width, _session.Current.Height);
        // The rectangle is captured before EndCrop hides the overlay, and the overlay is hidden
        // before the image size changes.
        EndCrop();
        Apply(new CropOp(rect));
    }

    /// <summary>
    /// Verlustfreier Zuschnitt: schneidet die Original-JPEG-Datei am MCU-Raster
    /// zu OHNE Neuberechnung – der Ausschnitt wird auf die Blockgrenze eingerastet und als
    /// neue Datei gespeichert (die Originaldatei bleibt unberührt).
    /// </summary>
    private async void LosslessCrop_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_session is null || CropToggle.IsChecked != true) return;
        // The crop is cut from the stored file, not from Current, so any edit would make the
        // selection refer to different pixels.
        if (_session.IsModified)
        {
            System.Windows.MessageBox.Show(this, CoreLoc.T("Der verlustfreie Zuschnitt geht vom Original aus. Bitte zuerst alle Bearbeitungsschritte rückgängig machen."),
                CoreLoc.T("Verlustfrei zuschneiden"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // The JPEG is inspected off the UI thread; a null result or a size differing from the
        // displayed bitmap means the overlay's pixel coordinates cannot be used on the file.
        var info = await Task.Run(() => JpegLossless.GetCropInfo(_path));
        if (info is null || info.Width != _session.Current.Width || info.Height != _session.Current.Height)
        {
            System.Windows.MessageBox.Show(this, CoreLoc.T("Diese JPEG-Datei kann nicht verlustfrei zugeschnitten werden (z. B. arithmetisch kodiert oder beschädigt)."),
                CoreLoc.T("Verlustfrei zuschneiden"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        var r = Crop.CropRect;
        // PixelBox takes x, y, width and height, unlike the edge-based SKRectI used for the normal
        // crop.
        var raw = new PixelBox((int)Math.Round(r.Left), (int)Math.Round(r.Top),
            (int)Math.Round(r.Width), (int)Math.Round(r.Height));
        var aligned = JpegLossless.AlignCrop(info, raw);
        // AlignCrop can shrink the selection to nothing when no whole block fits inside it.
        if (aligned.Width <= 0 || aligned.Height <= 0)
        {
            System.Windows.MessageBox.Show(this, CoreLoc.T("Der Ausschnitt ist zu klein für einen verlustfreien Zuschnitt."),
                CoreLoc.T("Verlustfrei zuschneiden"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // Auswahlrahmen auf den tatsächlich gespeicherten (ggf. eingerasteten) Ausschnitt setzen
        Crop.Aspect = null;
        // Clearing Aspect first keeps the overlay from reshaping the snapped rectangle to the
        // chosen ratio.
        Crop.CropRect = new System.Windows.Rect(aligned.X, aligned.Y, aligned.Width, aligned.Height);

        var dialog = new SaveFileDialog
        {
            Title = CoreLoc.T("Verlustfrei zugeschnitten speichern"),
            InitialDirectory = Path.GetDirectoryName(_path),
            FileName = Path.GetFileNameWithoutExtension(_path) + "_zugeschnitten",
            Filter = "JPEG (*.jpg)|*.jpg",
            OverwritePrompt = true,
            AddExtension = true,
        };
        // Cancelling leaves the snapped rectangle visible in the overlay.
        if (dialog.ShowDialog(this) != true) return;
        string target = dialog.FileName;
        // Paths are compared fully resolved and ignoring case, so "Foto.JPG" next to "foto.jpg"
        // counts as the original.
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(_path), StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.MessageBox.Show(this, CoreLoc.T("Bitte einen anderen Dateinamen wählen – das Original bleibt unverändert."),
                CoreLoc.T("Verlustfrei zuschneiden"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        try
        {
            WpfMouse.OverrideCursor = WpfCursors.Wait;
            // CropFile runs on a worker thread; its returned size, which may differ from the
            // selection, is what the status line reports.
            var final = await Task.Run(() => JpegLossless.CropFile(_path, target, aligned, true));
            // The case-insensitive check keeps each saved path in the list only once.
            if (!SavedPaths.Contains(target, StringComparer.OrdinalIgnoreCase)) SavedPaths.Add(target);
            // The written file is invalidated in App.Previews, as Save does for its target.
            App.Previews.Invalidate(target);
            StatusText.Text = CoreLoc.F("Verlustfrei gespeichert: {0} ({1} × {2} px)",
                Path.GetFileName(target), final.Width, final.Height);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, CoreLoc.F("Speichern fehlgeschlagen:\n{0}", ex.Message),
                CoreLoc.T("Verlustfrei zuschneiden"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            WpfMouse.OverrideCursor = null;
        }
    }

    private void Resize_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_session is null) return;
        // Leaving crop mode first keeps the overlay off an image whose size is about to change.
        EndCrop();
        var dlg = new ResizeDialog(_session.Current.Width, _session.Current.Height) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // Cancelling or confirming the same size adds no history step.
        if (dlg.NewWidth != _session.Current.Width || dlg.NewHeight != _session.Current.Height)
            Apply(new ResizeOp(dlg.NewWidth, dlg.NewHeight));
    }

    // ----- Helligkeit / Kontrast ----- //

    private void Adjust_ValueChanged(object? sender, WpfRoutedPropertyChangedEventArgs e)
    {
        // The labels are null while InitializeComponent is still building the window, and the
        // handler returns then.
        if (BrightnessLabel is null || ContrastLabel is null) return;
        // The format shows a sign for non-zero values: 25 prints "+25", -10 prints "-10", 0 prints
        // "0".
        BrightnessLabel.Text = CoreLoc.F("Helligkeit {0:+0;-0;0}", BrightnessSlider.Value);
        ContrastLabel.Text = CoreLoc.F("Kontrast {0:+0;-0;0}", ContrastSlider.Value);
        var dirty = BrightnessSlider.Value != 0 || ContrastSlider.Value != 0;
        ApplyAdjustButton.IsEnabled = ResetAdjustButton.IsEnabled = dirty;
        // Stop then Start restarts the 60 ms interval, so each change postpones the pending
        // preview.
        _adjustTimer.Stop();
        _adjustTimer.Start();
    }

    private void RenderAdjustPreview()
    {
        if (_session is null) return;
        int b = (int)BrightnessSlider.Value, c = (int)ContrastSlider.Value;
        var cur = _session.Current;
        // With both values at zero the real Current is shown again and the logical size override
        // is removed.
        if (b == 0 && c == 0)
        {
            Canvas.LogicalPixelSize = null;
            Canvas.Source = BitmapConvert.ToBitmapSource(cur);
            return;
        }
        // Vorschau auf gedownsampleter Basis (flüssig), logische Pixelgröße = volle Originalgröße
        if (_adjustBase is null)
        {
            // The base is capped at 1800 px on its longer side: a 6000 × 4000 picture gives 1800 ×
            // 1200; smaller pictures are copied so the base can be disposed apart from Current.
            int max = Math.Max(cur.Width, cur.Height);
            _adjustBase = max > 1800
                ? ImageOps.Resize(cur, Math.Max(1, cur.Width * 1800 / max), Math.Max(1, cur.Height * 1800 / max))
                : cur.Copy();
        }
        // The adjustment runs on the small base on every tick; only the base survives between
        // ticks.
        var adjusted = ImageOps.BrightnessContrast(_adjustBase, b, c);
        try
        {
            // Both canvas settings are made before Source is assigned, so they are in place when
            // the smaller preview bitmap arrives.
            Canvas.LogicalPixelSize = new WpfSize(cur.Width, cur.Height);
            Canvas.KeepViewForNextSource();
            Canvas.Source = BitmapConvert.ToBitmapSource(adjusted);
        }
        finally { adjusted.Dispose(); }
    }

    private void ApplyAdjust_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The values are read before ResetSliders sets them to zero.
        int b = (int)BrightnessSlider.Value, c = (int)ContrastSlider.Value;
        if (b == 0 && c == 0) return;
        ResetSliders();
        // The committed result has full resolution, so the logical size override used for previews
        // is removed.
        Canvas.LogicalPixelSize = null;
        // AdjustOp is applied through the session to the full Current, not to the downscaled
        // preview base.
        Apply(new AdjustOp(b, c));
    }

    private void ResetAdjust_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ResetSliders();
        // ResetSliders has stopped the timer, so the unadjusted view is restored by a direct call.
        RenderAdjustPreview();
    }

    private void ResetSliders()
    {
        // Setting a slider raises ValueChanged, which restarts the timer; the Stop below cancels
        // that preview.
        BrightnessSlider.Value = 0;
        ContrastSlider.Value = 0;
        _adjustTimer.Stop();
    }

    /// <summary>
    /// True while the sliders hold values that are only previewed and not yet an op in the session.
    /// </summary>
    private bool PendingAdjust => BrightnessSlider.Value != 0 || ContrastSlider.Value != 0;

    // ----- Exportieren / Speichern ----- //

    private void Export_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Pending slider values are committed first, so the export contains what the preview
        // shows.
        if (_session is null) return;
        if (PendingAdjust) ApplyAdjust_Click(sender, e);
        // The export window receives its own copy of Current and the name suffix "bearbeitet" only
        // when the session is modified.
        var win = new ExportWindow(_session.Current.Copy(), _path, ownsSource: true,
            note: _session.IsModified ? CoreLoc.T("bearbeitet") : null)
        { Owner = this };
        win.ShowDialog();
    }

    private void SaveAs_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_session is null) return;
        // Committing before the dialog means the adjustment stays in the history even if the
        // dialog is cancelled.
        if (PendingAdjust) ApplyAdjust_Click(sender, e);
        // FilterIndex is 1-based and follows the source extension: ".JPEG" lowers to ".jpeg" and
        // selects entry 2, an unlisted extension falls back to PNG.
        var ext = Path.GetExtension(_path).ToLowerInvariant();
        var dlg = new SaveFileDialog
        {
            Title = CoreLoc.T("Als neue Datei speichern"),
            InitialDirectory = Path.GetDirectoryName(_path),
            FileName = Path.GetFileNameWithoutExtension(_path) + "_bearbeitet",
            Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg|WebP (*.webp)|*.webp|BMP (*.bmp)|*.bmp|TIFF (*.tif)|*.tif",
            FilterIndex = ext switch
            {
                ".jpg" or ".jpe" or ".jpeg" or ".jfif" => 2,
                ".webp" => 3,
                ".bmp" => 4,
                ".tif" or ".tiff" => 5,
                _ => 1,
            },
            OverwritePrompt = true,
            AddExtension = true,
        };
        if (dlg.ShowDialog(this) != true) return;
        // The status line changes only on success; Save shows its own failure message.
        if (Save(dlg.FileName))
            StatusText.Text = CoreLoc.F("Gespeichert: {0}", Path.GetFileName(dlg.FileName));
    }

    private void Overwrite_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_session is null) return;
        // Read-only formats are refused before pending slider values are committed, so a refusal
        // leaves the session untouched.
        if (!SupportedFormats.CanWrite(_path))
        {
            System.Windows.MessageBox.Show(this, CoreLoc.F("{0}-Dateien kann GalleRex nur lesen. Bitte «Speichern unter …» verwenden – das Original bleibt unverändert.",
                SupportedFormats.FormatName(_path)),
                CoreLoc.T("Original überschreiben"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        if (PendingAdjust) ApplyAdjust_Click(sender, e);
        string extra = "";
        try
        {
            // The header is read only to enrich the warning; if it fails, the confirmation is
            // shown without the extra notes.
            var header = ImageLoader.ReadHeader(_path);
            if (header.FrameCount > 1)
                extra = CoreLoc.F("\n\nAchtung: Die Datei enthält {0} Bilder/Seiten. Gespeichert wird nur das bearbeitete erste Bild.",
                    header.FrameCount);
            // The quality named here matches the JPEG quality used in Encode.
            if (header.Format == "JPEG") extra += CoreLoc.T("\n\nJPEG wird neu komprimiert (Qualität 92); EXIF-Daten werden nicht übernommen.");
        }
        catch { /* kein Problem – Hinweis optional */ }

        // The default button is No, so pressing Enter does not overwrite.
        var confirm = System.Windows.MessageBox.Show(this,
            CoreLoc.F("Die Originaldatei «{0}» wird ersetzt.{1}\n\nOriginal wirklich überschreiben?",
                Path.GetFileName(_path), extra),
            CoreLoc.T("Original überschreiben"), System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        if (Save(_path)) StatusText.Text = CoreLoc.T("Original überschrieben.");
    }

    private bool Save(string path)
    {
        if (_session is null) return false;
        try
        {
            WpfMouse.OverrideCursor = WpfCursors.Wait;
            // Encoding happens before any file is touched, so an encoding failure leaves the
            // target as it was.
            byte[] data = Encode(_session.Current, path);
            // The temporary file sits next to the target, and the move replaces the target only
            // after all bytes were written.
            string tmp = path + ".sollavo-tmp";
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path, overwrite: true);
            if (!SavedPaths.Contains(path, StringComparer.OrdinalIgnoreCase)) SavedPaths.Add(path);
            App.Previews.Invalidate(path);
            // Marks the current state as saved, so closing without further changes asks nothing.
            _savedSinceChange = true;
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, CoreLoc.F("Speichern fehlgeschlagen:\n{0}", ex.Message), CoreLoc.T("Speichern"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            WpfMouse.OverrideCursor = null;
        }
    }

    /// <summary>Kodiert das Bild passend zur Dateiendung; BMP/GIF/TIFF per WPF.</summary>
    private static byte[] Encode(SKBitmap bmp, string path)
    {
        // PNG is encoded at quality 100, JPEG at 92, and WebP lossless when the bitmap has
        // transparency, otherwise lossy at 92.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".png":
                return ImageEncoder.Encode(bmp, OutputFormat.Png, 100, true, SKColors.White);
            case ".jpg" or ".jpeg" or ".jfif" or ".jpe":
                return ImageEncoder.Encode(bmp, OutputFormat.Jpeg, 92, false, SKColors.White);
            case ".webp":
                var webp = ImageOps.HasTransparency(bmp) ? OutputFormat.WebpLossless : OutputFormat.WebpLossy;
                return ImageEncoder.Encode(bmp, webp, 92, true, SKColors.White);
        }

        // Remaining extensions go through WPF encoders: .bmp and .dib as BMP, .gif as GIF, and
        // anything else, such as .tif, as LZW-compressed TIFF.
        System.Windows.Media.Imaging.BitmapEncoder encoder;
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".bmp" or ".dib":
                encoder = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                break;
            case ".gif":
                encoder = new System.Windows.Media.Imaging.GifBitmapEncoder();
                break;
            default:
                encoder = new System.Windows.Media.Imaging.TiffBitmapEncoder
                    { Compression = System.Windows.Media.Imaging.TiffCompressOption.Lzw };
                break;
        }
        // Only one frame is written, so a multi-page source keeps just the edited image, as the
        // overwrite warning says.
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(BitmapConvert.ToBitmapSource(bmp)));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    // ----- Tastatur ----- //

    private void OnKey(object sender, WpfKeyEventArgs e)
    {
        // Ctrl separates Ctrl+S (save as) from plain S (resize); plain letter shortcuts are
        // ignored while Ctrl is held.
        bool ctrl = WpfKeyboard.Modifiers.HasFlag(WpfModifierKeys.Control);
        bool crop = CropToggle.IsChecked == true;
        switch (e.Key)
        {
            case WpfKey.Z when ctrl:
                Undo_Click(sender, e);
                break;
            case WpfKey.Y when ctrl:
                Redo_Click(sender, e);
                break;
            case WpfKey.S when ctrl:
                SaveAs_Click(sender, e);
                break;
            case WpfKey.L when !ctrl:
                RotateLeft_Click(sender, e);
                break;
            case WpfKey.R when !ctrl:
                RotateRight_Click(sender, e);
                break;
            case WpfKey.H when !ctrl:
                FlipH_Click(sender, e);
                break;
            case WpfKey.V when !ctrl:
                FlipV_Click(sender, e);
                break;
            case WpfKey.C when !ctrl:
                // StartCrop and EndCrop set the toggle themselves, so the key needs no separate
                // IsChecked update.
                if (crop) EndCrop(); else StartCrop();
                break;
            case WpfKey.X when !ctrl:
                Export_Click(sender, e);
                break;
            case WpfKey.S when !ctrl:
                Resize_Click(sender, e);
                break;
            case WpfKey.Enter when crop:
                ApplyCrop_Click(sender, e);
                break;
            case WpfKey.Escape:
                // Escape leaves crop mode first and closes the window only when no crop is active.
                if (crop) { EndCrop(); } else { Close(); }
                break;
            case WpfKey.D0 or WpfKey.NumPad0:
                Canvas.Fit();
                break;
            case WpfKey.D1 or WpfKey.NumPad1:
                Canvas.ActualSize();
                break;
            default:
                // Unlisted keys return without Handled, so they still reach the focused control.
                return;
        }
        e.Handled = true;
    }

    private void OnClosing(object? sender, WpfCancelEventArgs e)
    {
        // Asks only when edits exist that were not saved since the last change, or when slider
        // values are pending; after a failed load the session is null and closing proceeds
        // silently.
        if (_session is not null && ((_session.IsModified && !_savedSinceChange) || PendingAdjust))
        {
            var r = System.Windows.MessageBox.Show(this,
                CoreLoc.T("Die Änderungen wurden nicht gespeichert. Verwerfen?"),
                CoreLoc.T("Bearbeiten"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.No);
            // Cancelling keeps the window and its session alive; resources are released only when
            // closing goes ahead.
            if (r != System.Windows.MessageBoxResult.Yes) { e.Cancel = true; return; }
        }
        // A waiting preview would read the disposed session, so the timer is stopped first.
        _adjustTimer.Stop();
        _adjustBase?.Dispose();
        _session?.Dispose();
    }
}
