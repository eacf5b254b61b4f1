/*
 * Shows one catalog icon, chosen by Key, as a child that Refresh rebuilds from scratch whenever
 * Key, Scale, the DPI or the icon service changes. In the Colour set it asks IconService for a
 * bitmap at device-pixel size and falls back to the Modern glyph when none comes back; every other
 * set draws a TextBlock glyph. It listens to IconService.Changed only while loaded. The attached
 * MenuKey property puts a new GlyphIcon into a MenuItem's Icon, and With sets that property from
 * code.
 */
using System.Windows;
using System.Windows.Media;
using GalleRex.App.Services;
using GalleRex.Core.Appearance;

namespace GalleRex.App.Controls;

/// <summary>
/// An icon element that follows the chosen <see cref="IconSet"/> – a font glyph, or in the Colour set a real
/// coloured bitmap sized to <see cref="IconService.IconPixels"/> and the monitor DPI. Set <see cref="Key"/>; the
/// control re-renders whenever the icon service reports a change or it moves to a different DPI.
/// </summary>
public sealed class GlyphIcon : System.Windows.Controls.Decorator
{
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.Register(nameof(Key), typeof(string), typeof(GlyphIcon),
            new PropertyMetadata(null, (d, _) => ((GlyphIcon) d).Refresh()));

    /// <summary>Size multiplier relative to the measured icon size (e.g. small icons inside a tool strip).</summary>
    public static readonly DependencyProperty ScaleProperty =
        DependencyProperty.Register(nameof(Scale), typeof(double), typeof(GlyphIcon),
            new PropertyMetadata(1.0, (d, _) => ((GlyphIcon) d).Refresh()));

    /// <summary>Attached: the catalog key for a MenuItem's Icon – set in XAML with <c>ui:GlyphIcon.MenuKey="crop"</c>.</summary>
    public static readonly DependencyProperty MenuKeyProperty =
        DependencyProperty.RegisterAttached("MenuKey", typeof(string), typeof(GlyphIcon),
            new PropertyMetadata(null, OnMenuKeyChanged));

    public string? Key { get => (string?) GetValue(KeyProperty); set => SetValue(KeyProperty, value); }
    public double Scale { get => (double) GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }

    public GlyphIcon()
    {
        VerticalAlignment = VerticalAlignment.Center;
        Focusable = false;
        // Subscribing on Loaded and removing on Unloaded stops the static event from holding
        // unloaded icons, and the refresh on load picks up any change made while detached.
        Loaded += delegate
        {
            IconService.Changed += OnChanged;
            Refresh();
        };
        Unloaded += delegate
        {
            IconService.Changed -= OnChanged;
        };
    }

    private void OnChanged(object? sender, EventArgs e) => Refresh();

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Refresh();
    }

    /// <summary>The set actually drawn right now (Modern when the colour bitmap is missing).</summary>
    public IconSet ShownSet { get; private set; }

    private void Refresh()
    {
        // An unknown or null key leaves the icon empty.
        var entry = IconCatalog.Get(Key);
        if (entry is null) { Child = null; return; }
        // IconPixels 16 with Scale 0.75 gives 12; the result is never under 6, and a non-positive
        // Scale counts as 1.
        double px = Math.Max(6, IconService.IconPixels * (Scale > 0 ? Scale : 1));
        var set = IconService.Set;
        FrameworkElement? visual = null;
        if (set == IconSet.Farbig)
        {
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // The bitmap is requested in device pixels while the Image is sized in DIPs; 12 DIP at
            // 1.5 scale asks for Ceiling(18) = 18 px.
            var bmp = IconService.ColorBitmap(entry, (int) Math.Ceiling(px * dpi));
            if (bmp is not null)
            {
                var image = new System.Windows.Controls.Image { Source = bmp, Width = px, Height = px, Stretch = Stretch.Uniform, SnapsToDevicePixels = true,
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                visual = image;
            }
            else set = IconSet.Modern; // missing file: fall back to the bundled glyph
        }
        if (visual is null)
        {
            // Mirroring applies only to glyphs drawn from the Modern set, including the fallback
            // from Colour.
            bool mirror = set == IconSet.Modern && entry.MirrorModern;
            visual = new System.Windows.Controls.TextBlock
            {
                Text = entry.For(set),
                FontFamily = IconService.FontFamilyFor(set),
                FontSize = set == IconSet.Modern ? px * 1.1 : px,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                MinWidth = px,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = mirror ? new ScaleTransform(-1, 1) : Transform.Identity,
            };
        }
        // Records Modern rather than Colour when the bitmap fallback was taken.
        ShownSet = set;
        Child = visual;
    }

    /// <summary>Attached property accessors (so WPF can bind the value even though these are static members).</summary>
    public static string? GetMenuKey(DependencyObject d) => (string?) d.GetValue(MenuKeyProperty);
    public static void SetMenuKey(DependencyObject d, string? value) => d.SetValue(MenuKeyProperty, value);

    private static void OnMenuKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is System.Windows.Controls.MenuItem item)
            item.Icon = e.NewValue is string key ? new GlyphIcon { Key = key } : null;
    }

    /// <summary>A MenuItem whose icon is a catalog glyph that re-renders when the icon set changes (factory for code).</summary>
    public static System.Windows.Controls.MenuItem With(System.Windows.Controls.MenuItem item, string key)
    {
        // Sets the attached property, so its change callback creates the icon.
        SetMenuKey(item, key);
        return item;
    }
}
