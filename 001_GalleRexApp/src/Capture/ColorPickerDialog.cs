/*
 * Lets the user pick a screen color through CaptureService.PickColor and shows it in a small
 * topmost window with a swatch, the hex code, the screen point and a grid of HEX, RGB, HSL and
 * Delphi/Win32 notations. PickAndShow runs the pick and opens a dialog only when a color comes
 * back. The constructor builds the whole layout, and its local Row helper adds each notation with
 * a read-only text box and its own copy button.
 */
using System.Windows;
using System.Windows.Controls;
using SkiaSharp;
using GalleRex.Core.Localization;

namespace GalleRex.App.Capture;

/// <summary>Zeigt die unter dem Mauszeiger liegende Farbe als HEX/RGB/HSL.</summary>
public sealed class ColorPickerDialog : Windows.SmallDialog
{
    public static void PickAndShow()
    {
        var picked = CaptureService.PickColor();
        // When the pick yields null, no dialog opens.
        if (picked is { } p)
            new ColorPickerDialog(p.Color, p.X, p.Y).Show();
    }

    internal ColorPickerDialog(SKColor c, int x, int y)
        : base(L.T("Farbe"))
    {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Topmost = true;

        var panel = new StackPanel { Margin = new Thickness(18) };

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue)),
        });
        var text = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
        });
        text.Children.Add(Text(L.F("Bildschirmpunkt {0}, {1}", x, y), small: true));
        head.Children.Add(text);
        panel.Children.Add(head);

        // ToHsl fills hue, saturation and lightness, and the HSL row rounds each one to a whole
        // number with the {0:0} format.
        c.ToHsl(out float h, out float saturation, out float lightness);

        var grid = Ui.FormGrid();
        grid.Margin = new Thickness(0, 12, 0, 0);
        Row("HEX", $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}");
        Row("RGB", L.F("rgb({0}, {1}, {2})", c.Red, c.Green, c.Blue));
        Row("HSL", L.F("hsl({0:0}, {1:0}%, {2:0}%)", h, saturation, lightness));
        // Puts blue first and red last behind a dollar sign, so red 0x12, green 0x34 and blue 0x56
        // show as #123456 under HEX and as $563412 here.
        Row("Delphi/Win32", $"${c.Blue:X2}{c.Green:X2}{c.Red:X2}");
        panel.Children.Add(grid);

        panel.Children.Add(ButtonRow(
            MakeButton(L.T("Weitere Farbe …"), (_, _) => { Close(); PickAndShow(); }),
            MakeButton(L.T("Schliessen"), (_, _) => Close(), true, true, true)));

        Content = panel;

        // Row is a local function and can use grid directly. Rows appear in the order of the calls
        // above.
        void Row(string label, string value)
        {
            var cell = new DockPanel();
            var copy = new Button { Content = L.T("Kopieren"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0) };
            copy.Click += (_, _) =>
            {
                // Any clipboard exception is swallowed and the label stays on its first text. Only
                // a successful copy changes it to the copied mark.
                try { Clipboard.SetText(value); copy.Content = L.T("Kopiert ✓"); } catch { }
            };
            DockPanel.SetDock(copy, Dock.Right);
            cell.Children.Add(copy);
            cell.Children.Add(new TextBox { Text = value, IsReadOnly = true, MinWidth = 200, VerticalContentAlignment = VerticalAlignment.Center });
            Ui.Row(grid, label, cell);
        }
    }
}
