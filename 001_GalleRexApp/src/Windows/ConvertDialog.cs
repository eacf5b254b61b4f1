/*
 * Collects the choices of a batch conversion into App.Settings.Convert and changes no file itself:
 * target format and quality, the target folder (the pictures' own or a chosen one), an optional
 * limit of the longest edge and what happens when a target name exists. "Konvertieren" checks the
 * entries, stores and saves them and closes with true; the caller then converts.
 */
using System.Windows;
using System.Windows.Controls;
using GalleRex.Core.Export;
using L = GalleRex.Core.Localization.L;

namespace GalleRex.App.Windows;

/// <summary>Dialog der Massenkonvertierung.</summary>
public sealed class ConvertDialog : SmallDialog
{
    /// <summary>
    /// Reads its start values from App.Settings.Convert and writes them back to that same object
    /// only when "Konvertieren" passes its checks. Cancelling leaves the settings untouched. The
    /// count only appears in the heading.
    /// </summary>
    public ConvertDialog(int count) : base(L.T("Konvertieren"))
    {
        var s = App.Settings.Convert;
        var panel = new StackPanel { Margin = new Thickness(18), MinWidth = 420 };
        panel.Children.Add(new TextBlock { Text = L.F("{0} Bild(er) konvertieren", count), FontWeight = FontWeights.SemiBold, FontSize = 14 });

        var format = new ComboBox { MinWidth = 160 };
        foreach (var f in Enum.GetValues<ConvertFormat>())
            format.Items.Add(new ComboBoxItem { Content = FormatName(f), Tag = f });
        // The combo items are added in Enum.GetValues order, so the stored format's position in
        // that array is also its item index. A stored value not in the array gives -1, which
        // leaves nothing selected. Saving then falls back to the enum's default.
        format.SelectedIndex = Array.IndexOf(Enum.GetValues<ConvertFormat>(), s.Format);
        // The slider covers 10 to 100 and snaps to steps of 5 when moved. The text block beside it
        // shows the current value without decimals.
        var quality = new Slider { Minimum = 10, Maximum = 100, Value = s.Quality, Width = 160, TickFrequency = 5, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
        var qualityText = new TextBlock { Width = 40, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Row(L.T("Format"), format));
        panel.Children.Add(Row(L.T("Qualität"), quality, qualityText));

        var sameFolder = new CheckBox { Content = L.T("Im Ordner der Bilder speichern"), IsChecked = s.SameFolder, Margin = new Thickness(0, 12, 0, 0) };
        var target = new TextBox { Text = s.Target ?? "", Width = 300 };
        var browse = new Button { Content = "…", MinWidth = 32, Margin = new Thickness(4, 0, 0, 0), ToolTip = L.T("Ordner wählen") };
        // The folder picker starts in whatever the text box holds. A chosen folder replaces the
        // text; a cancelled picker keeps it.
        browse.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = target.Text };
            if (dialog.ShowDialog(this) == true) target.Text = dialog.FolderName;
        };
        panel.Children.Add(sameFolder);
        panel.Children.Add(Row(L.T("Zielordner"), target, browse));

        var resize = new CheckBox { Content = L.T("Verkleinern auf längste Kante (Pixel)"), IsChecked = s.Resize, VerticalAlignment = VerticalAlignment.Center };
        // The edge stays editable only while the resize box is checked. The confirm handler still
        // parses it either way.
        var maxEdge = new TextBox { Text = s.MaxEdge.ToString(), Width = 70, Margin = new Thickness(8, 0, 0, 0) };
        var resizeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        resizeRow.Children.Add(resize);
        resizeRow.Children.Add(maxEdge);
        panel.Children.Add(resizeRow);

        // Only two conflict modes are offered: checked means Skip, unchecked means NewName. Any
        // other stored value shows unchecked and is saved back as NewName.
        var skip = new CheckBox { Content = L.T("Vorhandene Dateien überspringen (sonst neuer Name)"), IsChecked = s.Conflict == ConvertConflict.Skip, Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(skip);

        // Only the options that apply are enabled.
        void Refresh()
        {
            // Quality is enabled only when a format is selected and ImageConverter.UsesQuality
            // accepts it. With no selection the pattern fails and the slider is disabled.
            quality.IsEnabled = format.SelectedItem is ComboBoxItem { Tag: ConvertFormat f } && ImageConverter.UsesQuality(f);
            qualityText.Text = $"{quality.Value:0}";
            target.IsEnabled = browse.IsEnabled = sameFolder.IsChecked != true;
            maxEdge.IsEnabled = resize.IsChecked == true;
        }
        format.SelectionChanged += (_, _) => Refresh();
        quality.ValueChanged += (_, _) => Refresh();
        sameFolder.Click += (_, _) => Refresh();
        resize.Click += (_, _) => Refresh();
        // This first call sets the enabled states and the quality text from the loaded values
        // before the dialog is shown.
        Refresh();

        panel.Children.Add(ButtonRow(
            MakeButton(L.T("Konvertieren"), (_, _) =>
            {
                // A missing edge or folder keeps the dialog open on that field.
                if (!int.TryParse(maxEdge.Text, out var edge) || edge < 1) { maxEdge.Focus(); return; }
                // The edge must parse to a whole number of at least 1 even when resizing is off. A
                // target folder is required only when the pictures' own folder is not used.
                if (sameFolder.IsChecked != true && target.Text.Trim().Length == 0) { target.Focus(); return; }
                // Falls back to the enum's default when no item is selected.
                s.Format = format.SelectedItem is ComboBoxItem { Tag: ConvertFormat f } ? f : default;
                s.Quality = (int)quality.Value;
                s.SameFolder = sameFolder.IsChecked == true;
                // A blank or whitespace-only target is stored as null rather than as an empty
                // string.
                s.Target = target.Text.Trim().Length > 0 ? target.Text.Trim() : null;
                s.Resize = resize.IsChecked == true;
                s.MaxEdge = edge;
                s.Conflict = skip.IsChecked == true ? ConvertConflict.Skip : ConvertConflict.NewName;
                App.Settings.Save();
                DialogResult = true;
            }, accent: true, isDefault: true),
            MakeButton(L.T("Abbrechen"), (_, _) => Close(), isCancel: true)));

        Content = panel;
    }

    /// <summary>
    /// Any value not listed, including a format added later to the enum, is labelled TIFF.
    /// </summary>
    private static string FormatName(ConvertFormat f) => f switch
    {
        ConvertFormat.Jpeg => "JPEG",
        ConvertFormat.Png => "PNG",
        ConvertFormat.Webp => "WebP",
        ConvertFormat.WebpLossless => L.T("WebP verlustfrei"),
        ConvertFormat.Bmp => "BMP",
        _ => "TIFF",
    };

    /// <summary>A label and its controls in one line.</summary>
    private static StackPanel Row(string label, params UIElement[] controls)
    {
        // Every row starts with a label of fixed width 90, so the controls of all rows begin at
        // the same horizontal position.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(new TextBlock { Text = label, Width = 90, VerticalAlignment = VerticalAlignment.Center });
        foreach (var c in controls) row.Children.Add(c);
        return row;
    }
}
