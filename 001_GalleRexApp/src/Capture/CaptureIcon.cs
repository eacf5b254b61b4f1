/*
 * Shows one icon of the capture tool, found in the Core CaptureIconCatalog by Key or else by its
 * Modern Glyph, in the icon set and size chosen in the capture settings (independent of the main
 * windows' icons). Refresh rebuilds the child whenever Glyph, Key, Size, the DPI or the capture
 * icon settings change. In the Farbig set it asks IconService for an emoji bitmap at device-pixel
 * size and falls back to the Modern glyph when none comes back; the other sets draw a TextBlock,
 * which inherits the foreground set on the icon. A glyph the catalog does not know is drawn as
 * it is in the Modern font. CaptureIcons.NotifyChanged tells every loaded icon to refresh.
 */
using System.Windows;
using System.Windows.Media;
using GalleRex.App.Services;
using GalleRex.Core.Appearance;

namespace GalleRex.App.Capture;

/// <summary>Symbol der Aufnahmeleiste, ihrer Menüs und des Editors.</summary>
public sealed class CaptureIcon : System.Windows.Controls.Decorator
{
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(CaptureIcon),
            new PropertyMetadata("", (d, _) => ((CaptureIcon) d).Refresh()));

    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.Register(nameof(Key), typeof(string), typeof(CaptureIcon),
            new PropertyMetadata(null, (d, _) => ((CaptureIcon) d).Refresh()));

    /// <summary>Grösse in DIP bei mittlerer Symbolgrösse.</summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(CaptureIcon),
            new PropertyMetadata(16.0, (d, _) => ((CaptureIcon) d).Refresh()));

    /// <summary>Modern-Glyph (Segoe Fluent/MDL2); findet den Katalogeintrag, wenn kein <see cref="Key"/> passt.</summary>
    public string Glyph { get => (string) GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public string? Key { get => (string?) GetValue(KeyProperty); set => SetValue(KeyProperty, value); }
    public double Size { get => (double) GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

    public CaptureIcon()
    {
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Center;
        Focusable = false;
        // Like GlyphIcon: listen only while loaded, so the static event never holds unloaded icons.
        Loaded += delegate
        {
            CaptureIcons.Changed += OnChanged;
            Refresh();
        };
        Unloaded += delegate
        {
            CaptureIcons.Changed -= OnChanged;
        };
    }

    private void OnChanged(object? sender, EventArgs e) => Refresh();

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Refresh();
    }

    private void Refresh()
    {
        var s = App.Settings.Capture;
        var entry = CaptureIconCatalog.Find(Glyph ?? "", Key);
        double px = Math.Max(6, Size * CaptureIconCatalog.Scale(s.IconSize));
        var set = s.IconSet;
        if (set == IconSet.Farbig && entry is not null)
        {
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            var bmp = IconService.ColorBitmap(entry, (int) Math.Ceiling(px * dpi));
            if (bmp is not null)
            {
                var image = new System.Windows.Controls.Image { Source = bmp, Width = px, Height = px, Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                Child = image;
                return;
            }
        }
        // Farbig without a bitmap and an unknown glyph both draw the Modern glyph.
        if (set == IconSet.Farbig || entry is null) set = IconSet.Modern;
        bool mirror = set == IconSet.Modern && entry is { MirrorModern: true };
        Child = new System.Windows.Controls.TextBlock
        {
            Text = entry?.For(set) ?? Glyph,
            FontFamily = new FontFamily(IconCatalog.FontFor(set)),
            FontSize = px,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            MinWidth = px,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = mirror ? new ScaleTransform(-1, 1) : Transform.Identity,
        };
    }
}

/// <summary>Meldet geänderte Symbol-Einstellungen der Aufnahme (Stil, Grösse) an alle sichtbaren Symbole.</summary>
public static class CaptureIcons
{
    public static event EventHandler? Changed;

    public static void NotifyChanged() => Changed?.Invoke(null, EventArgs.Empty);
}
