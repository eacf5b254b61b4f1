/*
 * Builds a modal dialog that offers three mutually exclusive date operations for the selected
 * files and changes nothing on disk itself. When "Ausführen" succeeds, it copies the chosen mode
 * and options into read-only properties for the caller to act on. The local functions Offset and
 * Refresh share the controls created in the constructor. Every radio, spin-box or sign change
 * calls Refresh, which enables only the active option's controls and redraws the shift preview
 * from the sample time. When no sample is passed, a fixed built-in time is used, only for the
 * examples.
 */
using System.Windows;
using System.Windows.Controls;
using GalleRex.Core.Files;
using L = GalleRex.Core.Localization.L;

namespace GalleRex.App.Windows;

/// <summary>Dialog für die Datumswerkzeuge mit einer Datei oder einer Auswahl: Umbenennen nach dem Aufnahmedatum, Dateidatum setzen oder die Aufnahmezeit verschieben.</summary>
public sealed class DateToolsDialog : SmallDialog
{
    /// <summary>
    /// These values are set only when "Ausführen" succeeds. Every option is recorded whatever the
    /// mode, so the caller should read only the ones that belong to Mode.
    /// </summary>
    public DateToolMode Mode { get; private set; }
    public DateNameStyle NameStyle { get; private set; }
    public bool KeepName { get; private set; }
    public bool AlsoCreated { get; private set; }
    /// <summary>
    /// Delta is assigned only in Shift mode and is never zero there; in the other modes it keeps
    /// its default of TimeSpan.Zero.
    /// </summary>
    public TimeSpan Delta { get; private set; }
    /// <summary>Ob beim Verschieben der Aufnahmezeit auch das Dateidatum verschoben wird.</summary>
    public bool ShiftFileDate { get; private set; }

    /// <summary>
    /// The count only appears in the heading, while the sample drives both the file name examples
    /// and the shift preview.
    /// </summary>
    public DateToolsDialog(int count, DateTime? sample = null) : base(L.T("Datumswerkzeuge"))
    {
        var example = sample ?? new DateTime(2026, 7, 14, 15, 30, 45);

        var panel = new StackPanel { Margin = new Thickness(18), MinWidth = 440 };
        panel.Children.Add(new TextBlock { Text = L.F("{0} ausgewählte Datei(en)", count), FontWeight = FontWeights.SemiBold, FontSize = 14 });

        var rename = new RadioButton { Content = L.T("Nach Aufnahmedatum umbenennen"), GroupName = "dt", IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
        var style = new ComboBox { MinWidth = 200 };
        // Adds one item per DateNameStyle value, showing the sample in that style plus ".jpg" and
        // carrying the enum value in Tag, which the execute handler reads back.
        foreach (DateNameStyle nameStyle in Enum.GetValues<DateNameStyle>())
            style.Items.Add(new ComboBoxItem { Content = DateTools.Stamp(example, nameStyle) + ".jpg", Tag = nameStyle });
        style.SelectedIndex = 0;
        var keep = new CheckBox { Content = L.T("Bisherigen Namen anhängen"), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var renameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(26, 6, 0, 0) };
        renameRow.Children.Add(style);
        renameRow.Children.Add(keep);

        panel.Children.Add(rename);
        panel.Children.Add(renameRow);
        panel.Children.Add(Indent(Text(L.T("Bilder ohne Aufnahmedatum bleiben unverändert; gleiche Zeitpunkte erhalten «(2)», «(3)» …"), small: true, top: 4)));

        var fileDate = new RadioButton { Content = L.T("Dateidatum auf Aufnahmedatum setzen"), GroupName = "dt", Margin = new Thickness(0, 14, 0, 0) };
        var created = new CheckBox { Content = L.T("Auch das Erstelldatum setzen"), IsChecked = true, Margin = new Thickness(26, 6, 0, 0) };
        panel.Children.Add(fileDate);
        panel.Children.Add(created);

        var shift = new RadioButton { Content = L.T("Aufnahmezeit verschieben (nur JPEG)"), GroupName = "dt", Margin = new Thickness(0, 14, 0, 0) };
        var sign = new ComboBox { Width = 54 };
        sign.Items.Add("+");
        sign.Items.Add("−");
        sign.SelectedIndex = 0;
        // Each box starts at "0", so the initial offset is zero and the preview shows the sample
        // unchanged.
        TextBox days = Spin(), hours = Spin(), minutes = Spin(), seconds = Spin();
        var shiftRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(26, 6, 0, 0) };
        shiftRow.Children.Add(sign);
        foreach ((TextBox box, string unit) in new[] { (days, L.T("Tage")), (hours, L.T("Std.")), (minutes, L.T("Min.")), (seconds, L.T("Sek.")) })
        {
            shiftRow.Children.Add(box);
            shiftRow.Children.Add(new TextBlock { Text = unit, VerticalAlignment = VerticalAlignment.Center });
        }
        // Starts empty; Refresh fills in its text.
        Border preview = Indent(Text("", small: true, top: 4));

        var moveFileDate = new CheckBox { Content = L.T("Dateidatum ebenfalls verschieben"), Margin = new Thickness(26, 6, 0, 0) };

        // Returns null if any of the four trimmed boxes is not an integer in 0..100000. Otherwise
        // TimeSpan normalizes overflowing units, so 0 days, 30 hours and 90 minutes give
        // 1.07:30:00, and the "−" entry negates the whole span.
        TimeSpan? Offset()
        {
            if (!int.TryParse(days.Text.Trim(), out int d) || d is < 0 or > 100_000 ||
                !int.TryParse(hours.Text.Trim(), out int h) || h is < 0 or > 100_000 ||
                !int.TryParse(minutes.Text.Trim(), out int m) || m is < 0 or > 100_000 ||
                !int.TryParse(seconds.Text.Trim(), out int s) || s is < 0 or > 100_000)
                return null;
            var span = new TimeSpan(d, h, m, s);
            return sign.SelectedIndex == 1 ? -span : span;
        }

        // Only Checked is subscribed, which is enough: checking one radio in group "dt" unchecks
        // the others, and Refresh re-reads all three states.
        void Refresh()
        {
            renameRow.IsEnabled = rename.IsChecked == true;
            created.IsEnabled = fileDate.IsChecked == true;
            // The chained assignment offers moving the file date only together with the shift row,
            // that is only while shifting is selected.
            shiftRow.IsEnabled = moveFileDate.IsEnabled = shift.IsChecked == true;
            // Invalid input shows the prompt for whole numbers, and a result outside the DateTime
            // range shows "–" through SafeAdd.
            TimeSpan? off = Offset();
            ((TextBlock)preview.Child).Text = off is { } o
                ? L.F("Beispiel: {0} → {1}", example.ToString("G", L.Culture), SafeAdd(example, o)?.ToString("G", L.Culture) ?? "–")
                : L.T("Bitte ganze Zahlen eingeben.");
        }

        foreach (RadioButton radio in new[] { rename, fileDate, shift })
            radio.Checked += (_, _) => Refresh();
        foreach (TextBox box in new[] { days, hours, minutes, seconds })
            box.TextChanged += (_, _) => Refresh();
        sign.SelectionChanged += (_, _) => Refresh();

        panel.Children.Add(shift);
        panel.Children.Add(shiftRow);
        panel.Children.Add(preview);
        panel.Children.Add(moveFileDate);
        panel.Children.Add(Indent(Text(L.T("Geändert werden nur die Datumsfelder im EXIF-Block; die Bilddaten bleiben unverändert."), small: true, top: 2)));
        // This call sets the initial enabled states and preview text, because the handlers were
        // attached after rename was checked and fire only on later changes.
        Refresh();

        panel.Children.Add(ButtonRow(
            MakeButton(L.T("Ausführen"), (_, _) =>
            {
                // Falls through to Shift when neither of the other two radios is checked.
                Mode = rename.IsChecked == true ? DateToolMode.RenameByDate : fileDate.IsChecked == true ? DateToolMode.SetFileDate : DateToolMode.Shift;
                // Falls back to the enum's default value when no styled item is selected.
                NameStyle = style.SelectedItem is ComboBoxItem { Tag: DateNameStyle chosen } ? chosen : default;
                KeepName = keep.IsChecked == true;
                AlsoCreated = created.IsChecked == true;
                ShiftFileDate = moveFileDate.IsChecked == true;
                if (Mode == DateToolMode.Shift)
                {
                    // An invalid or zero offset keeps the dialog open and moves focus to the days
                    // box.
                    if (Offset() is not { } offset || offset == TimeSpan.Zero)
                    {
                        days.Focus();
                        return;
                    }
                    Delta = offset;
                }
                // Setting DialogResult closes the dialog and makes ShowDialog return true.
                DialogResult = true;
            }, accent: true, isDefault: true),
            MakeButton(L.T("Abbrechen"), (_, _) => Close(), isCancel: true)));

        Content = panel;
    }

    /// <summary>Addiert die Zeitspanne zum Datum; liegt das Ergebnis außerhalb des Bereichs von <see cref="DateTime"/>, ergibt sich <c>null</c>.</summary>
    private static DateTime? SafeAdd(DateTime d, TimeSpan t)
    {
        // For example, adding one day to DateTime.MaxValue throws, which gives null here.
        try { return d + t; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static Border Indent(TextBlock t) => new() { Child = t, Margin = new Thickness(26, 0, 0, 0) };
    /// <summary>
    /// Creates a narrow, right-aligned box that starts at "0".
    /// </summary>
    internal static TextBox Spin() => new() { Width = 44, Text = "0", Margin = new Thickness(8, 0, 4, 0), HorizontalContentAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Applies the same 0..100000 rule as Offset to a single box, returning null otherwise.
    /// </summary>
    internal static int? SpinValue(TextBox b) => int.TryParse(b.Text.Trim(), out var v) && v is >= 0 and <= 100_000 ? v : null;
}

/// <summary>Which of the three date tools the dialog chose.</summary>
public enum DateToolMode { RenameByDate, SetFileDate, Shift }
