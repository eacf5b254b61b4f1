/*
 * Edits one bitmap as a base image plus a list of annotation objects. When the window is marked
 * dirty, it draws both into a WriteableBitmap once per render frame, and Compose flattens them for
 * saving, copying, printing, mailing and exporting. Toolbar buttons, the property strip and
 * keyboard shortcuts all call the same few methods: SetTool and the property getters set what the
 * EditorSurface draws next, and PushUndo must run before each change so the undo list holds a
 * snapshot of the base and a cloned annotation list. Effects and transforms flatten the
 * annotations into a new base, so base bitmaps are shared between undo states and disposed only
 * once no state refers to them. Closing checks the unsaved-close setting and may cancel.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalleRex.App.Windows;
using GalleRex.Core;
using GalleRex.Core.Capture;
using GalleRex.Core.Export;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;
using Microsoft.Win32;
using SkiaSharp;
using WMedia = System.Windows.Media;
using WInput = System.Windows.Input;

namespace GalleRex.App.Capture;

/// <summary>
/// The window builds its whole layout in code. Most of its state changes follow the same order:
/// PushUndo first, then mutate _base or _annos, then Redraw, plus CreateDisplay when the pixel size
/// changes.
/// </summary>
public sealed class CaptureEditorWindow : Window
{
    /// <summary>
    /// Changed only through SetTool, so the toggle buttons, cursor, hint text and visible
    /// properties always follow it.
    /// </summary>
    public EditorTool Tool { get; private set; } = EditorTool.Arrow;
    /// <summary>
    /// Seeded from the stored hex setting and later set only by SetColorSwatch, so the swatch
    /// background and this value never differ.
    /// </summary>
    public SKColor CurrentColor { get; private set; }
    /// <summary>
    /// Always kept between 0.05 and 16 by SetZoom.
    /// </summary>
    public double Zoom { get; private set; } = 1;
    /// <summary>
    /// These internal views let other types in the assembly, such as the surface that is built with
    /// this window, reach the current image, the live list and the display bitmap.
    /// </summary>
    internal SKBitmap BaseImage => _base;
    internal List<Annotation> Annotations => _annos;
    internal System.Windows.Media.Imaging.WriteableBitmap Display => _wb;
    /// <summary>
    /// OnRendering draws this on top of the list, but Compose ignores it, so a shape still being
    /// dragged never reaches saved or copied output.
    /// </summary>
    internal Annotation? Preview { get; set; }
    /// <summary>
    /// Cleared by SetTool for every tool except Select, and by Restore, Destructive and
    /// DeleteSelected.
    /// </summary>
    internal Annotation? Selected { get; set; }
    /// <summary>
    /// Kept in image pixels and may have negative width or height; ApplyCrop normalizes the corners
    /// and UpdateStatus shows absolute sizes.
    /// </summary>
    internal SKRect? CropRect { get; set; }

    /// <summary>
    /// Replaced rather than changed in place, because the same bitmap object may also be referenced
    /// by entries in _undo or _redo.
    /// </summary>
    private SKBitmap _base;
    private List<Annotation> _annos;
    /// <summary>
    /// The most recent snapshot is the last element of each list; _undo is capped at 50 entries in
    /// PushUndo.
    /// </summary>
    private readonly List<State> _undo = new(), _redo = new();
    private readonly string? _title, _modeName;
    /// <summary>
    /// Set by the first successful Save or SaveAs; from then on Save overwrites this file after
    /// asking, and the title shows its name.
    /// </summary>
    private string? _savedPath;
    /// <summary>
    /// Non-null when the image came from a file; Save then goes through SaveAs first so the source
    /// is not overwritten without a dialog.
    /// </summary>
    private readonly string? _sourceFile;
    /// <summary>
    /// Starts true for a fresh capture and false for an opened file; only a successful save clears
    /// it again.
    /// </summary>
    private bool _modified;
    /// <summary>
    /// _wb and _target share one pixel buffer, because _target is installed over the back buffer of
    /// _wb; CreateDisplay runs in the constructor, so both are set before first use.
    /// </summary>
    private System.Windows.Media.Imaging.WriteableBitmap _wb = null!;
    private SKBitmap _target = null!;
    /// <summary>
    /// Set by Redraw and consumed by OnRendering, so any number of Redraw calls between two frames
    /// produce one render.
    /// </summary>
    private bool _dirty;

    private readonly EditorSurface _surface;
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _status, _zoomText, _hint;
    /// <summary>
    /// Lets SetTool uncheck every other tool button, so exactly one stays checked.
    /// </summary>
    private readonly Dictionary<EditorTool, ToggleButton> _toolButtons = new();
    private readonly StackPanel _props;
    /// <summary>
    /// _width and _fontSize are editable, so their Text, not their selection, is what StrokeWidth
    /// and TextSize parse.
    /// </summary>
    private readonly ComboBox _width, _fontSize, _arrow, _strength;
    private readonly CheckBox _fill, _bold, _textBg;
    private readonly Border _colorSwatch;
    private readonly Button _applyCrop;

    public CaptureEditorWindow(SKBitmap image, string? windowTitle = null, string? modeName = null, string? sourceFile = null)
    {
        _base = image; _title = windowTitle; _modeName = modeName; _sourceFile = sourceFile;
        _annos = new List<Annotation>();
        // A new capture counts as unsaved from the start, so closing it without saving triggers
        // OnClosing's handling.
        _modified = sourceFile == null;
        var prefs = App.Settings.Capture;
        CurrentColor = ImageEncoder.ParseColor(prefs.EditorColor);
        Style = (Style)Application.Current.FindResource("SollavoWindow");
        Width = 1280; Height = 840;
        MinWidth = 820; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UpdateTitle();

        // The surface sits in a Grid with a 24-unit margin on every side; FitZoom subtracts the
        // resulting 48 from each viewport dimension.
        _surface = new EditorSurface(this);
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Grid { Children = { _surface }, Margin = new Thickness(24) },
            Focusable = false
        };
        _scroll.SetResourceReference(BackgroundProperty, "CanvasBg");

        // Werkzeugleiste
        var bar = new WrapPanel { Margin = new Thickness(6, 4, 6, 4) };
        bar.Children.Add(Ui.IconButton("\uE77F", L.T("In die Zwischenablage kopieren und Fenster schliessen (Strg+Umschalt+C)"), (_, _) => CopyAndClose(), 16, "Cap.CopyClose"));
        bar.Children.Add(Ui.IconButton("\uE8C8", L.T("In die Zwischenablage kopieren (Strg+C)"), (_, _) => CopyImage(), 16));
        bar.Children.Add(Ui.IconButton("\uE74E", L.T("Speichern im Aufnahmeordner (Strg+S)"), (_, _) => Save(), 16));
        bar.Children.Add(Ui.IconButton("\uE792", L.T("Speichern unter … PNG, JPEG, WebP oder PDF (Strg+Umschalt+S)"), (_, _) => SaveAs(), 16));
        bar.Children.Add(Ui.IconButton("\uE749", L.T("Drucken (Strg+P)"), (_, _) => PrintImage(), 16));
        bar.Children.Add(Ui.IconButton("\uE715", L.T("Per E-Mail senden"), (_, _) => EmailImage(), 16));
        bar.Children.Add(Ui.IconButton("\uEDE1", L.T("Mit Exportprofil exportieren (Web, Spiele, Cover) (X)"), (_, _) => ExportImage(), 16));
        bar.Children.Add(Ui.IconButton("\uE91B", L.T("Gespeicherte Datei in GalleRex zeigen"), (_, _) => ShowInSollavo(), 16));
        bar.Children.Add(Sep());
        bar.Children.Add(Ui.IconButton("\uE7A7", L.T("Rückgängig (Strg+Z)"), (_, _) => Undo(), 16));
        bar.Children.Add(Ui.IconButton("\uE7A6", L.T("Wiederholen (Strg+Y)"), (_, _) => Redo(), 16));
        bar.Children.Add(Ui.IconButton("\uE74D", L.T("Ausgewähltes Objekt löschen (Entf)"), (_, _) => DeleteSelected(), 16));
        bar.Children.Add(Sep());
        bar.Children.Add(Ui.IconButton("\uE740", L.T("Grösse ändern …"), (_, _) => ResizeImage(), 16, "Cap.Resize"));
        bar.Children.Add(Ui.IconButton("\uE7AD", L.T("Rechts drehen"), (_, _) => Destructive(c => ImageOps.Rotate90(c, true)), 16));
        bar.Children.Add(Ui.IconButton("\uE7AD", L.T("Links drehen"), (_, _) => Destructive(c => ImageOps.Rotate90(c, false)), 16, "Cap.RotateLeft"));
        bar.Children.Add(Ui.IconButton("\uE8AB", L.T("Horizontal spiegeln"), (_, _) => Destructive(ImageOps.FlipHorizontal), 16));
        // Declared first so the click lambda can pass the button itself as the dropdown anchor;
        // the lambda runs only on click, after fx is assigned.
        Button fx = null!;
        fx = Ui.IconButton("\uE790", L.T("Effekte: Rahmen, Schatten, Kanten, Beschriftung, Wasserzeichen"),
            (_, _) => Ui.DropDown(fx, EffectsMenu()), 16);
        bar.Children.Add(fx);
        bar.Children.Add(Sep());
        // Each step multiplies or divides by 1.25, so 100 % goes to 125 % and then 156 %; SetZoom
        // clamps the result.
        bar.Children.Add(Ui.IconButton("\uE71F", L.T("Verkleinern (Strg+−)"), (_, _) => SetZoom(Zoom / 1.25), 16));
        _zoomText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 46, TextAlignment = TextAlignment.Center };
        bar.Children.Add(_zoomText);
        bar.Children.Add(Ui.IconButton("\uE8A3", L.T("Vergrössern (Strg++)"), (_, _) => SetZoom(Zoom * 1.25), 16));
        bar.Children.Add(Ui.IconButton("\uE9A6", L.T("Einpassen (Strg+0)"), (_, _) => FitZoom(), 16));
        bar.Children.Add(Ui.IconButton("\uE71E", L.T("Originalgrösse 100 % (Strg+1)"), (_, _) => SetZoom(1), 16));
        // Stays collapsed until CropChanged sees a crop rectangle, and SetTool hides it again when
        // the crop tool is left.
        _applyCrop = new Button
        {
            Content = L.T("Zuschneiden anwenden"), Style = (Style)FindResource("AccentButton"),
            Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed
        };
        _applyCrop.Click += (_, _) => ApplyCrop();
        bar.Children.Add(_applyCrop);

        // Eigenschaften-Leiste
        _props = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 2, 8, 4) };
        _colorSwatch = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
            Margin = new Thickness(2, 0, 6, 0), Cursor = WInput.Cursors.Hand, ToolTip = L.T("Eigene Farbe wählen …")
        };
        _colorSwatch.SetResourceReference(Border.BorderBrushProperty, "Text");
        _colorSwatch.MouseLeftButtonUp += (_, _) => ChooseColor();
        _props.Children.Add(Label(L.T("Farbe")));
        _props.Children.Add(_colorSwatch);
        // Clicking a preset calls SetColor, which stores the color as the preference and also
        // recolors a selected annotation with an undo step.
        foreach (var hex in new[] { "#E53935","#FB8C00","#FFEB3B","#43A047","#1E88E5","#8E24AA","#000000","#FFFFFF" })
        {
            // The foreach variable is fresh on every pass, so each swatch's click lambda keeps its
            // own color.
            var c = SKColor.Parse(hex);
            var sw = new Border { Width = 16, Height = 16, Margin = new Thickness(1, 0, 1, 0),
                CornerRadius = new CornerRadius(3), Cursor = WInput.Cursors.Hand, BorderThickness = new Thickness(1),
                Background = new WMedia.SolidColorBrush(WMedia.Color.FromRgb(c.Red, c.Green, c.Blue)), ToolTip = hex };
            sw.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            sw.MouseLeftButtonUp += (_, _) => SetColor(c);
            _props.Children.Add(sw);
        }
        // The default index is overridden at once by the saved stroke width written without
        // decimals, so 4.0 shows as "4".
        _width = Ui.Combo(new[] { "1", "2", "3", "4", "6", "8", "12", "16" }, 3);
        _width.MinWidth = 56; _width.IsEditable = true; _width.Text = prefs.EditorStrokeWidth.ToString("0");
        _fontSize = Ui.Combo(new[] { "12", "14", "16", "18", "22", "28", "36", "48", "64" }, 4);
        _fontSize.MinWidth = 56; _fontSize.IsEditable = true; _fontSize.Text = prefs.EditorFontSize.ToString("0");
        // The entry order must match the ArrowStyle values, because the index is cast to the enum
        // in the ArrowStyle property and back in SelectionChanged.
        _arrow = Ui.Combo(new[] { L.T("Ohne Spitze"), L.T("Spitze am Ende"), L.T("Beidseitig") }, 1);
        _arrow.MinWidth = 110;
        // The three indices become strengths 6, 12 and 22 in ObscureStrength.
        _strength = Ui.Combo(new[] { L.T("Schwach"), L.T("Mittel"), L.T("Stark") }, 1);
        _strength.MinWidth = 80;
        _fill = new CheckBox { Content = L.T("Gefüllt"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        _bold = new CheckBox { Content = L.T("Fett"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        _textBg = new CheckBox { Content = L.T("Hintergrund"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        _props.Children.Add(Sep());
        _props.Children.Add(Label(L.T("Linie")));
        _props.Children.Add(_width);
        _props.Children.Add(Label(L.T("  Schrift")));
        _props.Children.Add(_fontSize);
        _props.Children.Add(Label(L.T("  Pfeil")));
        _props.Children.Add(_arrow);
        _props.Children.Add(Label(L.T("  Stärke")));
        _props.Children.Add(_strength);
        _props.Children.Add(_fill);
        _props.Children.Add(_bold);
        _props.Children.Add(_textBg);
        // A change made while a selected annotation's values are loaded is not deferred, since the
        // loading flag is cleared before the deferred call would run.
        _width.SelectionChanged += (_, _) => { if (!_loadingProps) Dispatcher.BeginInvoke(PropsChanged); };
        _width.LostFocus += (_, _) => PropsChanged();
        _fontSize.SelectionChanged += (_, _) => { if (!_loadingProps) Dispatcher.BeginInvoke(PropsChanged); };
        _fontSize.LostFocus += (_, _) => PropsChanged();
        // These handlers read SelectedIndex or IsChecked, which are already current when the event
        // fires, so they run PropsChanged at once.
        _arrow.SelectionChanged += (_, _) => PropsChanged();
        _strength.SelectionChanged += (_, _) => PropsChanged();
        _fill.Click += (_, _) => PropsChanged();
        _bold.Click += (_, _) => PropsChanged();
        _textBg.Click += (_, _) => PropsChanged();

        // The toolbar row and the property strip share one bordered panel docked at the top.
        var top = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = new StackPanel { Children = { bar, _props } } };
        top.SetResourceReference(Border.BackgroundProperty, "Panel");
        top.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        DockPanel.SetDock(top, Dock.Top);

        // Werkzeugpalette links
        var stack = new StackPanel { Margin = new Thickness(3) };
        // One toggle button per ToolList entry, in the order of that array.
        foreach (var (tool, glyph, tip) in ToolList)
        {
            var b = new ToggleButton
            {
                Content = Ui.Icon(glyph, 17, ToolKey(tool)), ToolTip = tip, Margin = new Thickness(0, 1, 0, 1), Padding = new Thickness(7, 6, 7, 6)
            };
            // A click toggles IsChecked by itself, but SetTool then sets every button again, so
            // clicking the active tool leaves it checked.
            b.Click += (_, _) => SetTool(tool);
            _toolButtons[tool] = b;
            stack.Children.Add(b);
        }
        var left = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        left.SetResourceReference(Border.BackgroundProperty, "Panel");
        left.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        DockPanel.SetDock(left, Dock.Left);

        // Statusleiste
        _status = new TextBlock { Margin = new Thickness(8, 3, 8, 3) };
        _hint = new TextBlock { Margin = new Thickness(8, 3, 8, 3), HorizontalAlignment = HorizontalAlignment.Right };
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "SubText");
        var bottom = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new DockPanel { Children = { _status, _hint } }
        };
        bottom.SetResourceReference(Border.BackgroundProperty, "Panel");
        bottom.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        DockPanel.SetDock(bottom, Dock.Bottom);

        // Top and bottom are added before left so they span the full width, and _scroll is added
        // last so the DockPanel fills the remaining space with it.
        var root = new DockPanel();
        root.Children.Add(top);
        root.Children.Add(bottom);
        root.Children.Add(left);
        root.Children.Add(_scroll);
        Content = root;

        // CreateDisplay must run before anything calls Redraw, because OnRendering writes into _wb
        // and _target. SetColor runs while nothing is selected, so it only sets the swatch and the
        // setting.
        CreateDisplay();
        SetColor(CurrentColor);
        SetTool(EditorTool.Arrow);

        PreviewKeyDown += OnKey;
        Closing += OnClosing;
        // The handler leaves the static Rendering event before disposing, so no later frame
        // renders into a disposed _target and the event no longer refers to the window.
        Closed += (_, _) =>
        {
            WMedia.CompositionTarget.Rendering -= OnRendering;
            DisposeAll();
        };
        // Rendering fires once per composition frame; OnRendering returns at once when nothing is
        // dirty.
        WMedia.CompositionTarget.Rendering += OnRendering;
        _scroll.PreviewMouseWheel += OnWheel;
        // The viewport has its size only after loading, so fitting happens here; onlyShrink keeps
        // small images at 100 % and shrinks only those larger than the view.
        Loaded += (_, _) => { FitZoom(true); Activate(); };
    }

    /// <summary>
    /// Returns a string key for three tools and null for the others; the constructor passes it with
    /// the glyph when it builds the palette icons.
    /// </summary>
    public static string? ToolKey(EditorTool t) => t switch
    {
        EditorTool.RoundedRectangle => "Cap.RoundRect",
        EditorTool.Marker => "Cap.Marker",
        EditorTool.Crop => "Cap.Crop",
        _ => null,
    };

    /// <summary>Öffnet den aktuellen Zwischenablage-Inhalt als neuen Editor.</summary>
    public static void OpenFromClipboard()
    {
        // Every failure is shown in a message box and opens no editor.
        try
        {
            if (!Clipboard.ContainsImage())
            {
                MessageBox.Show(L.T("Die Zwischenablage enthält kein Bild."), "GalleRex");
                return;
            }
            // GetImage can still return nothing even after ContainsImage said yes; in that case
            // the method ends silently.
            if (Clipboard.GetImage() is not { } src) return;
            // Converting to Bgra32 gives the byte order of SKColorType.Bgra8888, so the pixels can
            // be copied straight into the Skia bitmap.
            var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(src, WMedia.PixelFormats.Bgra32, null, 0);
            var bmp = new SKBitmap(new SKImageInfo(conv.PixelWidth, conv.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            // Int32Rect.Empty copies the whole image, and the buffer size is the row stride times
            // the height of the target bitmap.
            conv.CopyPixels(System.Windows.Int32Rect.Empty, bmp.GetPixels(), bmp.RowBytes * bmp.Height, bmp.RowBytes);
            // A bitmap whose alpha bytes are all zero would show as fully transparent, so in that
            // case the alpha is forced to 255 instead.
            var final = HasAnyAlpha(bmp) ? bmp : ForceOpaque(bmp);
            // Only the mode name is set, so the editor has no source file, starts as modified and
            // saves into the capture folder.
            new CaptureEditorWindow(final, null, L.T("Zwischenablage")).Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(L.T("Das Bild konnte nicht aus der Zwischenablage gelesen werden:\n") + ex.Message, "GalleRex");
        }
    }

    /// <summary>
    /// Walks each row from its RowBytes offset, since the stride can exceed Width × 4. In a
    /// little-endian BGRA pixel read as uint, the top byte is alpha. Returns true at the first
    /// nonzero alpha, and false for an empty bitmap.
    /// </summary>
    private static unsafe bool HasAnyAlpha(SKBitmap b)
    {
        byte* p = (byte*)b.GetPixels();
        for (int y = 0; y < b.Height; y++)
        {
            uint* row = (uint*)(p + y * b.RowBytes);
            for (int x = 0; x < b.Width; x++) if (row[x] >> 24 != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Disposes the input bitmap, so the caller must use only the returned one afterwards.
    /// </summary>
    private static unsafe SKBitmap ForceOpaque(SKBitmap b)
    {
        var o = new SKBitmap(new SKImageInfo(b.Width, b.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        for (int y = 0; y < b.Height; y++)
        {
            uint* s = (uint*)((byte*)b.GetPixels() + y * b.RowBytes);
            uint* d = (uint*)((byte*)o.GetPixels() + y * o.RowBytes);
            // ORing with 0xFF000000 sets only the alpha byte to 255 and keeps blue, green and red
            // unchanged.
            for (int x = 0; x < b.Width; x++) d[x] = s[x] | 0xFF000000u;
        }
        b.Dispose();
        return o;
    }

    public static void OpenFile(Window owner)
    {
        var dlg = new OpenFileDialog
        {
            Filter = MultiImageDialog.ImageFilter,
            Title = L.T("Bild zum Bearbeiten öffnen")
        };
        // A cancelled dialog opens nothing.
        if (dlg.ShowDialog(owner) != true) return;
        OpenPath(dlg.FileName);
    }

    public static void OpenPath(string path)
    {
        try
        {
            var bmp = ImageLoader.Load(path);
            // The path is passed as the source file, so the editor starts unmodified and its first
            // Save goes through SaveAs.
            new CaptureEditorWindow(bmp, null, null, path).Show();
        }
        catch (Exception ex)
        {
            // Loading errors are reported with the file name and do not open a window.
            MessageBox.Show(L.F("«{0}» konnte nicht geöffnet werden:\n{1}", Path.GetFileName(path), ex.Message), "GalleRex");
        }
    }

    /// <summary>
    /// Must run whenever _base gets a new pixel size; Destructive, ApplyCrop and a size-changing
    /// Restore call it. It disposes the old Skia wrapper, creates a fresh WriteableBitmap, and
    /// wraps its back buffer so Skia draws directly into WPF memory.
    /// </summary>
    private void CreateDisplay()
    {
        _target?.Dispose();
        // Pbgra32 and Bgra8888 with premultiplied alpha have the same memory layout, so both views
        // read the same bytes the same way.
        _wb = new System.Windows.Media.Imaging.WriteableBitmap(_base.Width, _base.Height, 96, 96, WMedia.PixelFormats.Pbgra32, null);
        _target = new SKBitmap();
        _target.InstallPixels(new SKImageInfo(_base.Width, _base.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
            _wb.BackBuffer, _wb.BackBufferStride);
        _dirty = true;
        // The surface size depends on the image size, so its layout is measured again.
        _surface.InvalidateMeasure();
        UpdateStatus();
    }

    /// <summary>
    /// Only marks the display dirty; the actual drawing waits for the next OnRendering call.
    /// </summary>
    internal void Redraw() { _dirty = true; _surface.InvalidateVisual(); }

    /// <summary>
    /// The back buffer is locked while Skia writes, the whole image is marked dirty so WPF copies
    /// it, and Unlock sits in finally so a render error cannot leave the bitmap locked.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        if (!_dirty) return;
        _dirty = false;
        _wb.Lock();
        try
        {
            // Appending Preview last draws the shape being dragged over all finished annotations.
            var list = Preview == null ? (IEnumerable<Annotation>)_annos : _annos.Append(Preview);
            AnnotationRenderer.RenderInto(_target, _base, list);
            _wb.AddDirtyRect(new System.Windows.Int32Rect(0, 0, _base.Width, _base.Height));
        }
        finally { _wb.Unlock(); }
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// FitZoom divides pixel sizes by this scale to get device-independent sizes.
    /// </summary>
    internal double PixelScale => WindowHelper.Scale(this);

    /// <summary>
    /// Values outside the range are clamped, so asking for 20 gives 16 and asking for 0.01 gives
    /// 0.05.
    /// </summary>
    public void SetZoom(double z)
    {
        Zoom = Math.Clamp(z, 0.05, 16);
        _zoomText.Text = $"{Zoom * 100:0} %";
        // Vergrössert: scharf skalieren, verkleinert: weich
        WMedia.RenderOptions.SetBitmapScalingMode(_surface, Zoom >= 2 ? WMedia.BitmapScalingMode.NearestNeighbor : WMedia.BitmapScalingMode.Fant);
        _surface.InvalidateMeasure();
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// Example: a 2560 × 1440 image at scale 1.25 is 2048 × 1152 units. In a 1100 × 700 viewport,
    /// vw = 1052 and vh = 652, so fit is min(0.514, 0.566) = 0.514, about 51 %.
    /// </summary>
    private void FitZoom(bool onlyShrink = false)
    {
        double dpi = PixelScale;
        double vw = Math.Max(100, _scroll.ViewportWidth - 48), vh = Math.Max(100, _scroll.ViewportHeight - 48);
        // Before the first layout the viewport can report 0, so the width floors at 100; in that
        // case the control's ActualWidth is used instead, minus 60.
        if (vw <= 100 && _scroll.ActualWidth > 0) { vw = _scroll.ActualWidth - 60; }
        double fit = Math.Min(vw / (_base.Width / dpi), vh / (_base.Height / dpi));
        SetZoom(onlyShrink ? Math.Min(1, fit) : fit);
    }

    private void OnWheel(object sender, WInput.MouseWheelEventArgs e)
    {
        // Only Control on its own zooms; Control+Shift or no modifier leaves the wheel to the
        // scroll viewer.
        if (WInput.Keyboard.Modifiers != WInput.ModifierKeys.Control) return;
        SetZoom(e.Delta > 0 ? Zoom * 1.15 : Zoom / 1.15);
        // Marking the event handled stops the scroll viewer from also scrolling.
        e.Handled = true;
    }

    /// <summary>
    /// Each optional part is an empty string when its value is absent, so the format always gets
    /// six arguments; cursor coordinates are truncated to whole pixels.
    /// </summary>
    internal void UpdateStatus(SKPoint? cursor = null)
    {
        string sel = Selected != null ? L.F("  ·  Ausgewählt: {0}", Describe(Selected)) : "";
        string crop = CropRect is SKRect r ? L.F("  ·  Ausschnitt {0} × {1}", (int)Math.Abs(r.Width), (int)Math.Abs(r.Height)) : "";
        string cur = cursor is SKPoint c ? $"  ·  {(int)c.X}, {(int)c.Y}" : "";
        _status.Text = L.F("{0} × {1} px  ·  {2} Objekte{3}{4}{5}", _base.Width, _base.Height, _annos.Count, sel, crop, cur);
    }

    /// <summary>
    /// Unknown annotation types fall back to a generic name.
    /// </summary>
    private static string Describe(Annotation a) => a switch
    {
        LineAnnotation l => l.Arrow == ArrowStyle.None ? L.T("Linie") : L.T("Pfeil"),
        ShapeAnnotation s => s.Kind == ShapeKind.RoundedRectangle ? L.T("Abgerundetes Rechteck") : s.Kind == ShapeKind.Ellipse ? L.T("Ellipse") : L.T("Rechteck"),
        HighlightAnnotation => L.T("Markierung"),
        PenAnnotation p => p.Highlighter ? L.T("Textmarker") : L.T("Stift"),
        TextAnnotation => L.T("Text"),
        StepAnnotation s => L.F("Nummer {0}", s.Number),
        ObscureAnnotation o => o.Mode == ObscureMode.Blur ? L.T("Weichzeichnung") : L.T("Verpixelung"),
        SpotlightAnnotation => L.T("Spotlight"),
        _ => L.T("Objekt")
    };

    /// <summary>
    /// The file name comes from the saved path first, then the source file, then a placeholder for
    /// a new capture; a bullet prefix marks unsaved changes.
    /// </summary>
    private void UpdateTitle()
    {
        string name = _savedPath != null ? Path.GetFileName(_savedPath)
                    : _sourceFile != null ? Path.GetFileName(_sourceFile)
                    : L.T("Neue Aufnahme");
        Title = L.F("{0}{1} – GalleRex Editor", _modified ? "• " : "", name);
    }

    internal void MarkModified() { _modified = true; UpdateTitle(); }

    /// <summary>
    /// Leaving the crop tool drops any pending crop rectangle and hides the apply button, so a crop
    /// is never applied later by surprise.
    /// </summary>
    public void SetTool(EditorTool t)
    {
        if (Tool == EditorTool.Crop && t != EditorTool.Crop)
        {
            CropRect = null;
            _applyCrop.Visibility = Visibility.Collapsed;
        }
        Tool = t;
        foreach (var (tool, btn) in _toolButtons) btn.IsChecked = tool == t;
        if (t != EditorTool.Select) Selected = null;
        // Select gets the normal arrow cursor, Text gets the I-beam, and every drawing tool gets
        // the crosshair.
        _surface.Cursor = t == EditorTool.Select ? WInput.Cursors.Arrow
            : t == EditorTool.Text ? WInput.Cursors.IBeam : WInput.Cursors.Cross;
        _hint.Text = t switch
        {
            EditorTool.Select => L.T("Klicken wählt aus · Ziehen verschiebt · Griffe ändern die Grösse · Entf löscht · Pfeiltasten verschieben"),
            EditorTool.Text => L.T("Klicken setzt Text · Doppelklick auf Text bearbeitet"),
            EditorTool.Step => L.T("Klicken setzt die nächste Nummer"),
            EditorTool.Crop => L.T("Ausschnitt aufziehen · Enter oder «Zuschneiden anwenden» · Esc bricht ab"),
            _ => L.T("Ziehen zeichnet · Umschalt rastet ein · Strg+Z macht rückgängig"),
        };
        // Selected has already been cleared for non-Select tools, so the visible properties follow
        // the new tool.
        UpdatePropVisibility();
        Redraw();
        UpdateStatus();
    }

    /// <summary>
    /// A selected annotation takes precedence over the tool. With Select active and text selected,
    /// the font controls show; with Select and nothing selected, every control is hidden, because
    /// Select is in none of the lists.
    /// </summary>
    private void UpdatePropVisibility()
    {
        var t = Selected != null ? ToolFor(Selected) : Tool;
        bool line = t is EditorTool.Arrow or EditorTool.Line or EditorTool.Rectangle or EditorTool.RoundedRectangle
            or EditorTool.Ellipse or EditorTool.Pen or EditorTool.Marker;
        SetVis(_width, line);
        SetVis(_fontSize, t == EditorTool.Text);
        SetVis(_arrow, t is EditorTool.Arrow or EditorTool.Line);
        SetVis(_strength, t is EditorTool.Pixelate or EditorTool.Blur);
        _fill.Visibility = t is EditorTool.Rectangle or EditorTool.RoundedRectangle or EditorTool.Ellipse ? Visibility.Visible : Visibility.Collapsed;
        _bold.Visibility = _textBg.Visibility = t == EditorTool.Text ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each combo must be added right after its TextBlock label, because the label is found by
    /// index and given the same visibility; the check boxes have no label and are not passed here.
    /// </summary>
    private void SetVis(Control c, bool v)
    {
        c.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
        // zugehöriges vorangestelltes Label mitschalten
        int i = _props.Children.IndexOf(c);
        if (i > 0 && _props.Children[i - 1] is TextBlock lbl) lbl.Visibility = c.Visibility;
    }

    /// <summary>
    /// Uses the same kind checks as Describe, so the property strip shows the controls of the tool
    /// that would create the selected annotation.
    /// </summary>
    private static EditorTool ToolFor(Annotation a) => a switch
    {
        LineAnnotation l => l.Arrow == ArrowStyle.None ? EditorTool.Line : EditorTool.Arrow,
        ShapeAnnotation s => s.Kind == ShapeKind.RoundedRectangle ? EditorTool.RoundedRectangle
                           : s.Kind == ShapeKind.Ellipse ? EditorTool.Ellipse : EditorTool.Rectangle,
        HighlightAnnotation => EditorTool.Highlight,
        PenAnnotation p => p.Highlighter ? EditorTool.Marker : EditorTool.Pen,
        TextAnnotation => EditorTool.Text,
        StepAnnotation => EditorTool.Step,
        ObscureAnnotation o => o.Mode == ObscureMode.Blur ? EditorTool.Blur : EditorTool.Pixelate,
        SpotlightAnnotation => EditorTool.Spotlight,
        _ => EditorTool.Select
    };

    /// <summary>
    /// _loadingProps keeps the control handlers from writing the loaded values back into the
    /// annotation. SetColorSwatch is used instead of SetColor, so loading records no undo step and
    /// changes no setting.
    /// </summary>
    internal void SelectionChanged()
    {
        if (Selected != null)
        {
            _loadingProps = true;
            // For these three kinds the swatch keeps the current color.
            if (Selected is not (SpotlightAnnotation or ObscureAnnotation or HighlightAnnotation)) SetColorSwatch(Selected.Color);
            // A marker stores four times the chosen width (see ApplyProps), so the box shows the chosen one.
            _width.Text = (Selected is PenAnnotation { Highlighter: true } ? Selected.StrokeWidth / 4 : Selected.StrokeWidth).ToString("0");
            if (Selected is TextAnnotation t) { _fontSize.Text = t.FontSize.ToString("0"); _bold.IsChecked = t.Bold; _textBg.IsChecked = t.Background.HasValue; }
            if (Selected is LineAnnotation l) _arrow.SelectedIndex = (int)l.Arrow;
            if (Selected is ShapeAnnotation sh) _fill.IsChecked = sh.FillColor.HasValue;
            // Strengths of 7 or less map to the first entry, 8 to 14 to the middle one, and above
            // 14 to the last; a stored 12 selects the middle entry.
            if (Selected is ObscureAnnotation o) _strength.SelectedIndex = o.Strength <= 7 ? 0 : o.Strength <= 14 ? 1 : 2;
            _loadingProps = false;
        }
        UpdatePropVisibility();
        UpdateStatus();
        _surface.InvalidateVisual();
    }

    // --- Eigenschaften ---
    internal float StrokeWidth => float.TryParse(_width.Text, out float v) ? Math.Clamp(v, 1, 100) : 4;
    /// <summary>
    /// Falls back to 22 when the text does not parse, and otherwise clamps to 6–400.
    /// </summary>
    internal float TextSize => float.TryParse(_fontSize.Text, out float v) ? Math.Clamp(v, 6, 400) : 22;
    /// <summary>
    /// A SelectedIndex of -1 (no selection) becomes 0, the first arrow style.
    /// </summary>
    internal ArrowStyle ArrowStyle => (ArrowStyle)Math.Max(0, _arrow.SelectedIndex);
    internal float ObscureStrength => _strength.SelectedIndex == 0 ? 6 : _strength.SelectedIndex == 2 ? 22 : 12;
    internal bool Filled => _fill.IsChecked == true;
    internal bool BoldText => _bold.IsChecked == true;
    internal bool TextBackground => _textBg.IsChecked == true;

    private bool _loadingProps;
    /// <summary>
    /// Width and font size are always stored as preferences, even with nothing selected, so the
    /// next drawn annotation uses them. Only with a selection is an undo step pushed and the values
    /// applied; the annotation's color is kept.
    /// </summary>
    private void PropsChanged()
    {
        if (_loadingProps) return;
        var prefs = App.Settings.Capture;
        prefs.EditorStrokeWidth = StrokeWidth;
        prefs.EditorFontSize = TextSize;
        if (Selected == null) return;
        PushUndo();
        ApplyProps(Selected, false);
        Redraw();
    }

    /// <summary>
    /// With colorToo false, the color is kept and only the other properties change. StrokeWidth is
    /// set for every kind first, and the switch then overrides it where a kind needs its own value.
    /// </summary>
    internal void ApplyProps(Annotation a, bool colorToo = true)
    {
        if (colorToo && a is not (SpotlightAnnotation or ObscureAnnotation))
            a.Color = a is HighlightAnnotation ? (CurrentColor == SKColors.White ? new SKColor(255, 230, 0) : CurrentColor) : CurrentColor;
        a.StrokeWidth = StrokeWidth;
        switch (a)
        {
            case LineAnnotation l: l.Arrow = ArrowStyle; break;
            // The fill is the annotation's own color at alpha 96, or no fill when the check box is
            // off.
            case ShapeAnnotation s: s.FillColor = Filled ? s.Color.WithAlpha(96) : null; break;
            case TextAnnotation t:
                t.FontSize = TextSize; t.Bold = BoldText;
                // The text background is chosen for contrast: a light panel behind dark text and a
                // dark panel behind light text, both at alpha 224.
                t.Background = TextBackground ? (IsDark(t.Color) ? new SKColor(255, 255, 255, 224) : new SKColor(28, 29, 32, 224)) : null;
                break;
            // A marker stores four times the chosen width with a floor of 12, so 2 becomes 12 and
            // 4 becomes 16.
            case PenAnnotation p when p.Highlighter: p.StrokeWidth = Math.Max(12, StrokeWidth * 4); break;
            case ObscureAnnotation o: o.Strength = ObscureStrength; break;
            // The step circle radius follows the font size: 22 gives 16.5, and anything below 16
            // gives the floor of 12.
            case StepAnnotation st: st.Radius = Math.Max(12, TextSize * 0.75f); break;
        }
    }

    /// <summary>
    /// Weighted sum of the channels with luma weights; pure red scores 76.2, below 140, so it
    /// counts as dark.
    /// </summary>
    private static bool IsDark(SKColor c) => c.Red * 0.299 + c.Green * 0.587 + c.Blue * 0.114 < 140;

    /// <summary>
    /// Sets only the current color and the swatch, without an undo step or a stored setting.
    /// </summary>
    private void SetColorSwatch(SKColor c)
    {
        CurrentColor = c;
        _colorSwatch.Background = new WMedia.SolidColorBrush(WMedia.Color.FromRgb(c.Red, c.Green, c.Blue));
    }

    /// <summary>
    /// Always stores the color as the preference. When a recolorable annotation is selected, it
    /// pushes one undo step and recolors it, a shape's fill follows only if it already had one, and
    /// text goes through ApplyProps to recompute its background contrast.
    /// </summary>
    private void SetColor(SKColor c)
    {
        SetColorSwatch(c);
        App.Settings.Capture.EditorColor = $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";
        if (Selected != null && Selected is not (SpotlightAnnotation or ObscureAnnotation))
        {
            PushUndo();
            Selected.Color = c;
            if (Selected is ShapeAnnotation sh && sh.FillColor != null) sh.FillColor = c.WithAlpha(96);
            if (Selected is TextAnnotation t) ApplyProps(t, true);
            Redraw();
        }
    }

    /// <summary>
    /// The dialog has no alpha channel, so the alpha is dropped on the way in and comes back
    /// opaque; a cancelled dialog changes nothing.
    /// </summary>
    private void ChooseColor()
    {
        using var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = System.Drawing.Color.FromArgb(CurrentColor.Red, CurrentColor.Green, CurrentColor.Blue) };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            SetColor(new SKColor(dlg.Color.R, dlg.Color.G, dlg.Color.B));
    }

    // --- Rückgängig ---
    internal void PushUndo()
    {
        // The base is kept by reference, since it is not changed in place, while the annotations
        // are cloned because later edits change them directly.
        _undo.Add(new State(_base, CloneList(_annos)));
        // When the 51st entry arrives, the oldest is dropped and its bitmap disposed, unless the
        // current image or another state still uses it.
        if (_undo.Count > 50) { var old = _undo[0]; _undo.RemoveAt(0); DisposeIfUnused(old.Base); }
        // The redo list is copied and cleared before any disposal, so DisposeIfUnused no longer
        // counts those entries as users.
        var oldRedo = _redo.ToList(); _redo.Clear();
        foreach (var s in oldRedo) DisposeIfUnused(s.Base);
        // Callers need not mark the window modified themselves, because every undo step does it
        // here.
        MarkModified();
    }

    private static List<Annotation> CloneList(List<Annotation> l) => l.Select(a => a.Clone()).ToList();

    /// <summary>
    /// Compares by reference: a bitmap is disposed only if neither the current image nor any undo
    /// or redo state holds that object.
    /// </summary>
    private void DisposeIfUnused(SKBitmap b)
    {
        if (b == _base || _undo.Any(s => s.Base == b) || _redo.Any(s => s.Base == b)) return;
        b.Dispose();
    }

    /// <summary>
    /// The current state moves to redo before the last undo state is restored; nothing is disposed
    /// because both lists keep their bitmaps.
    /// </summary>
    private void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Add(new State(_base, CloneList(_annos)));
        var s = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        Restore(s);
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Add(new State(_base, CloneList(_annos)));
        var s = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        Restore(s);
    }

    /// <summary>
    /// The display is rebuilt only when the restored image has a different size; a same-size swap
    /// reuses _wb and _target. Restoring counts as a modification even when it returns to the saved
    /// state.
    /// </summary>
    private void Restore(State s)
    {
        bool sizeChanged = s.Base.Width != _base.Width || s.Base.Height != _base.Height;
        _base = s.Base; _annos = s.Annos;
        Selected = null; Preview = null;
        if (sizeChanged) CreateDisplay();
        MarkModified();
        SelectionChanged();
        Redraw();
    }

    /// <summary>
    /// Returns a new bitmap without Preview; callers dispose it, except ExportImage, which hands it
    /// to the export window.
    /// </summary>
    public SKBitmap Compose() => AnnotationRenderer.Render(_base, _annos);

    /// <summary>
    /// Flattens the image and runs op on the result. PushUndo runs only after op succeeds, so a
    /// failing op leaves everything unchanged. Undo then returns to the old base with its editable
    /// annotations. op must return a new bitmap, because the flattened input is disposed when the
    /// using block ends.
    /// </summary>
    private void Destructive(Func<SKBitmap, SKBitmap> op)
    {
        try
        {
            using var flat = Compose();
            var result = op(flat);
            PushUndo();
            // After the change all annotations are part of the pixels, so the list starts empty.
            _base = result; _annos = new List<Annotation>(); Selected = null;
            CreateDisplay(); SelectionChanged(); Redraw();
        }
        catch (Exception ex) { MessageBox.Show(this, L.T("Die Bearbeitung ist fehlgeschlagen:\n") + ex.Message, "GalleRex"); }
    }

    private void ResizeImage()
    {
        var dlg = new ResizeDialog(_base.Width, _base.Height) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // Confirming the dialog with an unchanged size records no undo step and creates no new
        // bitmap.
        if (dlg.NewWidth != _base.Width || dlg.NewHeight != _base.Height)
            Destructive(b => ImageOps.Resize(b, dlg.NewWidth, dlg.NewHeight));
    }

    /// <summary>
    /// Example: a drag from (300, 200) back to (100, 50) normalizes to left 100, top 50, right 300,
    /// bottom 200, a 200 × 150 crop. A rectangle narrower or lower than 2 px after clipping to the
    /// image is ignored, as is one lying fully outside.
    /// </summary>
    internal void ApplyCrop()
    {
        if (CropRect is not SKRect r) return;
        var rect = SKRectI.Round(new SKRect(Math.Min(r.Left, r.Right), Math.Min(r.Top, r.Bottom),
            Math.Max(r.Left, r.Right), Math.Max(r.Top, r.Bottom)));
        rect.Intersect(new SKRectI(0, 0, _base.Width, _base.Height));
        if (rect.Width < 2 || rect.Height < 2) return;
        PushUndo();
        var newBase = ImageOps.Crop(_base, rect);
        var newAnnos = CloneList(_annos);
        // Unlike Destructive, cropping keeps the annotations editable: cloned copies are shifted
        // by the crop origin so they stay over the same pixels, and the old list remains in the
        // undo state.
        foreach (var a in newAnnos) a.Offset(-rect.Left, -rect.Top);
        _base = newBase; _annos = newAnnos;
        CropRect = null;
        // Switching to Select leaves the crop tool; fitting then only shrinks the view if the new
        // image is still too large.
        CreateDisplay(); SetTool(EditorTool.Select); FitZoom(true);
    }

    internal void CropChanged()
    {
        _applyCrop.Visibility = CropRect != null ? Visibility.Visible : Visibility.Collapsed;
        UpdateStatus();
    }

    // --- Effekte-Menü ---
    private ContextMenu EffectsMenu()
    {
        var m = new ContextMenu();
        var col = CurrentColor;
        var border = new MenuItem { Header = L.T("Rahmen") };
        border.Items.Add(Ui.Item(L.T("Dünn, grau (1 px)"), () => Destructive(b => ImageEffects.Border(b, 1, new SKColor(128, 128, 128)))));
        border.Items.Add(Ui.Item(L.T("Schwarz (3 px)"), () => Destructive(b => ImageEffects.Border(b, 3, SKColors.Black))));
        border.Items.Add(Ui.Item(L.T("Weiss, breit (12 px)"), () => Destructive(b => ImageEffects.Border(b, 12, SKColors.White))));
        border.Items.Add(Ui.Item(L.F("Aktuelle Farbe ({0} px)", (int)StrokeWidth), () => Destructive(b => ImageEffects.Border(b, (int)StrokeWidth, col))));
        m.Items.Add(border);
        var shadow = new MenuItem { Header = L.T("Schatten") };
        shadow.Items.Add(Ui.Item(L.T("Weich, transparent (PNG)"), () => Destructive(b => ImageEffects.Shadow(b, 6, 10))));
        shadow.Items.Add(Ui.Item(L.T("Weich, weisser Hintergrund"), () => Destructive(b => ImageEffects.Shadow(b, 6, 10, null, SKColors.White))));
        shadow.Items.Add(Ui.Item(L.T("Kräftig, transparent"), () => Destructive(b => ImageEffects.Shadow(b, 10, 16, new SKColor(0, 0, 0, 160)))));
        m.Items.Add(shadow);
        // The corner radius is 1/40 of the shorter side with a minimum of 6, so a 1920 × 1080
        // image gets 27.
        m.Items.Add(Ui.Item(L.T("Abgerundete Ecken"), () => Destructive(b => ImageEffects.RoundCorners(b, Math.Max(6f, Math.Min(b.Width, b.Height) / 40f)))));
        var tear = new MenuItem { Header = L.T("Abgerissene Kante") };
        // Environment.TickCount is passed as the seed, so repeated applications give different
        // edges.
        tear.Items.Add(Ui.Item(L.T("Unten"), () => Destructive(b => ImageEffects.TornEdges(b, EdgeSides.Bottom, 10, Environment.TickCount))));
        tear.Items.Add(Ui.Item(L.T("Oben und unten"), () => Destructive(b => ImageEffects.TornEdges(b, EdgeSides.Top | EdgeSides.Bottom, 10, Environment.TickCount))));
        tear.Items.Add(Ui.Item(L.T("Rechts"), () => Destructive(b => ImageEffects.TornEdges(b, EdgeSides.Right, 10, Environment.TickCount))));
        tear.Items.Add(Ui.Item(L.T("Alle Seiten"), () => Destructive(b => ImageEffects.TornEdges(b, EdgeSides.All, 8, Environment.TickCount))));
        m.Items.Add(tear);
        m.Items.Add(new Separator());
        m.Items.Add(Ui.Item(L.T("Beschriftung unten …"), () => Caption(false)));
        m.Items.Add(Ui.Item(L.T("Beschriftung oben …"), () => Caption(true)));
        m.Items.Add(Ui.Item(L.T("Text-Wasserzeichen …"), TextWatermark));
        m.Items.Add(Ui.Item(L.T("Bild-Wasserzeichen …"), ImageWatermark));
        return m;
    }

    /// <summary>
    /// The prompt starts with the window title when one was given, and blank input cancels.
    /// </summary>
    private void Caption(bool top)
    {
        var txt = InputDialog.Ask(this, L.T("Beschriftung"), L.T("Text der Beschriftung:"), _title ?? "");
        if (string.IsNullOrWhiteSpace(txt)) return;
        // The text size scales with width, at least 14, so a 1920-pixel-wide image gets 32.
        Destructive(b => ImageEffects.Caption(b, txt, top, Math.Max(14, b.Width / 60f)));
    }

    private void TextWatermark()
    {
        var txt = InputDialog.Ask(this, "Text-Wasserzeichen", L.T("Text (unten rechts, halbtransparent):"), "© " + DateTime.Now.Year);
        if (string.IsNullOrWhiteSpace(txt)) return;
        Destructive(b => ImageEffects.TextWatermark(b, txt));
    }

    private void ImageWatermark()
    {
        var dlg = new OpenFileDialog { Filter = MultiImageDialog.ImageFilter, Title = L.T("Bild für das Wasserzeichen (z. B. Logo als PNG)") };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Destructive runs op synchronously, so the watermark bitmap is still alive when it is
            // used and is disposed only afterwards.
            using var mark = ImageLoader.Load(dlg.FileName);
            Destructive(b => ImageEffects.ImageWatermark(b, mark));
        }
        catch (Exception ex) { MessageBox.Show(this, L.T("Das Wasserzeichen-Bild konnte nicht geladen werden:\n") + ex.Message, "GalleRex"); }
    }

    /// <summary>
    /// With nothing selected, no undo step is pushed.
    /// </summary>
    internal void DeleteSelected()
    {
        if (Selected == null) return;
        PushUndo();
        _annos.Remove(Selected);
        Selected = null;
        SelectionChanged();
        Redraw();
    }

    /// <summary>
    /// Takes the highest existing number plus one, or 1 when there are none; numbers 1, 2 and 5
    /// give 6, and deleting a step does not renumber the others.
    /// </summary>
    internal int NextStepNumber() => _annos.OfType<StepAnnotation>().Select(s => s.Number).DefaultIfEmpty(0).Max() + 1;

    internal string? AskText(string initial) => TextInputDialog.Ask(this, initial);

    // --- Ausgabe ---
    private string SuggestedName() =>
        CaptureNaming.Sanitize(_sourceFile != null ? Path.GetFileNameWithoutExtension(_sourceFile) + L.T(" bearbeitet") :
            CaptureNaming.Format(App.Settings.Capture.NameTemplate, DateTime.Now, App.Settings.Capture.Counter, _title, _modeName));

    /// <summary>
    /// For an opened file with no saved path, the first save goes to SaveAs. A fresh capture saves
    /// automatically into the capture folder, and later saves overwrite that file only after a yes.
    /// Answering no or failing leaves _modified true, which OnClosing relies on.
    /// </summary>
    private void Save()
    {
        if (_sourceFile != null && _savedPath == null) { SaveAs(); return; }
        try
        {
            using var final = Compose();
            if (_savedPath == null)
            {
                _savedPath = CaptureService.SaveAuto(final, _title, _modeName);
            }
            else
            {
                if (MessageBox.Show(this, L.F("«{0}» mit dem aktuellen Stand ersetzen?", Path.GetFileName(_savedPath)), L.T("Speichern"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The format comes from the file extension, with the configured format as
                // fallback.
                var fmt = CaptureOutputs.FormatFromExtension(_savedPath, App.Settings.Capture.Format);
                CaptureOutputs.SaveImage(final, _savedPath, fmt, App.Settings.Capture.Quality, overwrite: true);
            }
            _modified = false; UpdateTitle();
            _hint.Text = L.T("Gespeichert: ") + _savedPath;
        }
        catch (Exception ex) { MessageBox.Show(this, L.T("Speichern fehlgeschlagen:\n") + ex.Message, "GalleRex"); }
    }

    /// <summary>
    /// FilterIndex is 1-based: JPEG selects 2, both WebP kinds select 3, and everything else
    /// selects PNG, so PDF is never preselected. A source file suggests its own folder, otherwise
    /// the capture folder is used only if it exists.
    /// </summary>
    private void SaveAs()
    {
        var prefs = App.Settings.Capture;
        var dlg = new SaveFileDialog
        {
            Filter = "PNG|*.png|JPEG|*.jpg|WebP|*.webp|PDF-Dokument|*.pdf",
            FilterIndex = prefs.Format == OutputFormat.Jpeg ? 2 : prefs.Format is OutputFormat.WebpLossy or OutputFormat.WebpLossless ? 3 : 1,
            FileName = SuggestedName(),
            InitialDirectory = _sourceFile != null ? Path.GetDirectoryName(_sourceFile) : (Directory.Exists(prefs.SaveFolder) ? prefs.SaveFolder : null),
            OverwritePrompt = true
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            using var final = Compose();
            // A .pdf extension writes a single page sized to the image; every other extension is
            // saved as an image whose format comes from the extension.
            if (Path.GetExtension(dlg.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                CaptureOutputs.SavePdf(new[] { final }, dlg.FileName, PdfPageSize.ImageSize, overwrite: true, title: Path.GetFileNameWithoutExtension(dlg.FileName));
            else CaptureOutputs.SaveImage(final, dlg.FileName, CaptureOutputs.FormatFromExtension(dlg.FileName, prefs.Format), prefs.Quality, overwrite: true);
            // Later plain saves now overwrite this file after confirmation.
            _savedPath = dlg.FileName; _modified = false; UpdateTitle();
            _hint.Text = L.T("Gespeichert: ") + _savedPath;
        }
        catch (Exception ex) { MessageBox.Show(this, L.T("Speichern fehlgeschlagen:\n") + ex.Message, "GalleRex"); }
    }

    private void CopyImage()
    {
        try { using var final = Compose(); CaptureOutputs.CopyToClipboard(final); _hint.Text = L.T("In die Zwischenablage kopiert."); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "GalleRex"); }
    }

    /// <summary>
    /// When true, OnClosing skips all unsaved-change handling.
    /// </summary>
    internal bool DiscardOnClose { get; set; }

    /// <summary>
    /// When copying fails, the error is shown and the window stays open.
    /// </summary>
    private void CopyAndClose()
    {
        try { using var final = Compose(); CaptureOutputs.CopyToClipboard(final); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "GalleRex"); return; }
        DiscardOnClose = true;
        Close();
    }

    private void PrintImage()
    {
        // The window title is passed along with the image.
        try { using var final = Compose(); CaptureOutputs.Print(final, Title); }
        catch (Exception ex) { MessageBox.Show(this, L.T("Drucken fehlgeschlagen:\n") + ex.Message, "GalleRex"); }
    }

    /// <summary>
    /// The image is written as a temporary attachment under the suggested name; a returned message
    /// is shown as information rather than as an error.
    /// </summary>
    private void EmailImage()
    {
        try
        {
            using var final = Compose();
            var err = CaptureOutputs.Email(new[] { CaptureOutputs.TempAttachment(final, SuggestedName()) }, L.T(""), WindowHelper.Handle(this));
            if (err != null) MessageBox.Show(this, err, "GalleRex", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "GalleRex"); }
    }

    private void ExportImage()
    {
        // Not disposed here, because the export window receives it with ownsSource set and the
        // dialog is modal.
        var composed = Compose();
        // Without any path, a name in the capture folder with a .png extension is used.
        string name = _savedPath ?? _sourceFile ?? Path.Combine(App.Settings.Capture.SaveFolder, SuggestedName() + ".png");
        new GalleRex.App.Windows.ExportWindow(composed, name, ownsSource: true, note: L.T("Aufnahme")) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// With nothing saved yet, the user is asked first, unless the close setting is Save; the
    /// method then saves and continues only if a path now exists.
    /// </summary>
    private void ShowInSollavo()
    {
        string? path = _savedPath ?? _sourceFile;
        if (path == null)
        {
            if (App.Settings.Capture.EditorUnsavedClose != UnsavedCloseAction.Save &&
                MessageBox.Show(this, L.T("Die Aufnahme ist noch nicht gespeichert. Jetzt im Aufnahmeordner speichern?"),
                    "GalleRex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            Save();
            path = _savedPath;
            if (path == null) return;
        }
        CaptureService.ShowMainWindow(path);
    }

    /// <summary>
    /// Runs as PreviewKeyDown on the window, so shortcuts act before the focused control sees the
    /// key. Keys typed into a TextBox, which includes the editable combo fields, are left alone.
    /// </summary>
    private void OnKey(object sender, WInput.KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox) return;
        var mods = WInput.Keyboard.Modifiers;
        // Control+Shift+C is checked before the Control-only switch, because that switch compares
        // modifiers for equality and never matches Control+Shift.
        if (mods == (WInput.ModifierKeys.Control | WInput.ModifierKeys.Shift) && e.Key == WInput.Key.C)
        { CopyAndClose(); e.Handled = true; return; }
        if (mods == WInput.ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case WInput.Key.Z: Undo(); break;
                case WInput.Key.Y: Redo(); break;
                case WInput.Key.S: Save(); break;
                case WInput.Key.C: CopyImage(); break;
                case WInput.Key.P: PrintImage(); break;
                case WInput.Key.Add: case WInput.Key.OemPlus: SetZoom(Zoom * 1.25); break;
                case WInput.Key.Subtract: case WInput.Key.OemMinus: SetZoom(Zoom / 1.25); break;
                case WInput.Key.D0: case WInput.Key.NumPad0: FitZoom(); break;
                case WInput.Key.D1: case WInput.Key.NumPad1: SetZoom(1); break;
                case WInput.Key.D:
                    // Ctrl+D duplicates the selection 12 pixels down and right and selects the
                    // copy, with one undo step.
                    if (Selected != null) { PushUndo(); var d = Selected.Clone(); d.Offset(12, 12); _annos.Add(d); Selected = d; SelectionChanged(); Redraw(); }
                    break;
                // Other Control combinations return without Handled, so controls still receive
                // them.
                default: return;
            }
            e.Handled = true;
            return;
        }
        if (mods == (WInput.ModifierKeys.Control | WInput.ModifierKeys.Shift) && e.Key == WInput.Key.S)
        { SaveAs(); e.Handled = true; return; }
        if (mods == (WInput.ModifierKeys.Control | WInput.ModifierKeys.Shift) && e.Key == WInput.Key.Z)
        { Redo(); e.Handled = true; return; }

        // Shift multiplies the nudge by ten. Shift with a letter switches tools just as the plain
        // letter does, except Shift+X, which exports.
        if (mods == WInput.ModifierKeys.None || mods == WInput.ModifierKeys.Shift)
        {
            int nudge = mods == WInput.ModifierKeys.Shift ? 10 : 1;
            switch (e.Key)
            {
                // Both keys are marked handled even when nothing is selected.
                case WInput.Key.Back: case WInput.Key.Delete: DeleteSelected(); break;
                // Escape undoes one level at a time: first it drops a pending crop rectangle, then
                // the selection, and only then switches to the Select tool.
                case WInput.Key.Escape:
                    if (Tool == EditorTool.Crop && CropRect is { } r) { CropRect = null; CropChanged(); _surface.InvalidateVisual(); }
                    else if (Selected != null) { Selected = null; SelectionChanged(); }
                    else SetTool(EditorTool.Select);
                    break;
                case WInput.Key.Return:
                    // Outside the crop tool, Enter is not handled, so a focused button can still
                    // react to it.
                    if (Tool != EditorTool.Crop) return;
                    ApplyCrop();
                    break;
                case WInput.Key.Left: case WInput.Key.Right: case WInput.Key.Up: case WInput.Key.Down:
                    // Arrow keys with nothing selected are not handled and pass on to other
                    // controls.
                    if (Selected == null) return;
                    // Every nudge pushes its own undo step.
                    PushUndo(); Selected.Offset(e.Key == WInput.Key.Left ? -nudge : e.Key == WInput.Key.Right ? nudge : 0, e.Key == WInput.Key.Up ? -nudge : e.Key == WInput.Key.Down ? nudge : 0); Redraw();
                    break;
                // Werkzeug-Tasten
                case WInput.Key.V: SetTool(EditorTool.Select); break;
                case WInput.Key.A: SetTool(EditorTool.Arrow); break;
                case WInput.Key.L: SetTool(EditorTool.Line); break;
                case WInput.Key.R: SetTool(EditorTool.Rectangle); break;
                case WInput.Key.U: SetTool(EditorTool.RoundedRectangle); break;
                case WInput.Key.E: SetTool(EditorTool.Ellipse); break;
                case WInput.Key.H: SetTool(EditorTool.Highlight); break;
                case WInput.Key.P: SetTool(EditorTool.Pen); break;
                case WInput.Key.M: SetTool(EditorTool.Marker); break;
                case WInput.Key.T: SetTool(EditorTool.Text); break;
                case WInput.Key.N: SetTool(EditorTool.Step); break;
                case WInput.Key.X: if (mods == WInput.ModifierKeys.Shift) ExportImage(); else SetTool(EditorTool.Pixelate); break;
                case WInput.Key.B: SetTool(EditorTool.Blur); break;
                case WInput.Key.S: SetTool(EditorTool.Spotlight); break;
                case WInput.Key.C: SetTool(EditorTool.Crop); break;
                default: return;
            }
            e.Handled = true;
        }
    }

    // --- Schliessen ---
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_modified || DiscardOnClose) return;
        var mode = App.Settings.Capture.EditorUnsavedClose;
        if (mode == UnsavedCloseAction.Discard) return;
        if (mode == UnsavedCloseAction.Save) { Save(); if (_modified) e.Cancel = true; return; }
        var r = MessageBox.Show(this, L.T("Die Aufnahme bzw. die Änderungen sind noch nicht gespeichert.\n\nJetzt im Aufnahmeordner speichern?"),
            "GalleRex Editor", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.Cancel) e.Cancel = true;
        else if (r == MessageBoxResult.Yes) { Save(); if (_modified) e.Cancel = true; }
    }

    /// <summary>
    /// The set removes duplicates, so a bitmap shared by several states and the current image is
    /// disposed once; the WriteableBitmap is left to WPF.
    /// </summary>
    private void DisposeAll()
    {
        var all = new HashSet<SKBitmap>(_undo.Select(s => s.Base).Concat(_redo.Select(s => s.Base))) { _base };
        foreach (var b in all) b.Dispose();
        _undo.Clear(); _redo.Clear();
        _target?.Dispose();
    }

    // --- UI-Helfer ---
    private static Border Sep()
    {
        // A one-unit-wide border that serves as a vertical divider.
        var b = new Border { Width = 1, Margin = new Thickness(6, 4, 6, 4) };
        b.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
        return b;
    }
    /// <summary>
    /// The trailing space separates the text from its control; SetVis shows or hides the label
    /// together with its control.
    /// </summary>
    private static TextBlock Label(string s) => new() { Text = s + " ", VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// The array order sets the palette order, and each key letter shown in a tooltip matches the
    /// plain-key switch in OnKey.
    /// </summary>
    public static readonly (EditorTool tool, string glyph, string tip)[] ToolList =
    {
        (EditorTool.Select, "\uE8B0", L.T("Auswählen und verschieben (V) – Doppelklick bearbeitet Text")),
        (EditorTool.Arrow, "\uE72A", L.T("Pfeil (A) – Umschalt: 45°-Schritte")),
        (EditorTool.Line, "\uE738", L.T("Linie (L)")),
        (EditorTool.Rectangle, "\uE739", L.T("Rechteck (R) – Umschalt: Quadrat")),
        (EditorTool.RoundedRectangle, "\uE71A", L.T("Abgerundetes Rechteck (U)")),
        (EditorTool.Ellipse, "\uEA3A", L.T("Ellipse (E) – Umschalt: Kreis")),
        (EditorTool.Highlight, "\uE7E6", L.T("Bereich markieren (H)")),
        (EditorTool.Pen, "\uEE56", L.T("Stift (P)")),
        (EditorTool.Marker, "\uE76D", L.T("Textmarker (M)")),
        (EditorTool.Text, "\uE8D2", L.T("Text (T)")),
        (EditorTool.Step, "\uE8EF", L.T("Nummer / Schritt (N)")),
        (EditorTool.Pixelate, "\uE80A", L.T("Verpixeln (X)")),
        (EditorTool.Blur, "\uE727", L.T("Weichzeichnen (B)")),
        (EditorTool.Spotlight, "\uE781", L.T("Spotlight – Umgebung abdunkeln (S)")),
        (EditorTool.Crop, "\uE7A8", L.T("Zuschneiden (C) – Enter wendet an")),
    };

    /// <summary>
    /// The record holds the base bitmap by reference, shared with other states and possibly the
    /// current image, and owns its own cloned annotation list.
    /// </summary>
    private sealed record State(SKBitmap Base, List<Annotation> Annos);
}
