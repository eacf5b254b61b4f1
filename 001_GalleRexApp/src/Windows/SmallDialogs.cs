/*
 * Three modal dialogs, each built entirely in code on the shared SmallDialog base, with all
 * controls assembled in the constructor. KeywordsDialog reads the current keywords of the chosen
 * pictures and the app-wide keyword list, and shows one checkbox per keyword. On Apply it writes
 * each picture's edited list back through App.Metadata. LosslessRotateDialog only gathers the
 * user's choices and exposes them as properties for the caller to read after the dialog closes.
 * SlideshowDialog edits App.Settings.Slideshow in place and saves only when the show is started.
 */
using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;



using GalleRex.App.Services;
using GalleRex.App.Models;

using GalleRex.Core.Files;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;

namespace GalleRex.App.Windows;

// Kleinere Dialoge:
//   - KeywordsDialog      – Stichwörter vergeben
//   - SlideshowDialog     – Diashow konfigurieren
//   - LosslessRotateDialog– Rückfrage vor verlustfreiem JPEG-Drehen (mit
//                            Randbeschnitt-Hinweis, falls nötig)

// ---------------------------------------------------------------------------
// Stichwörter
// ---------------------------------------------------------------------------
public sealed class KeywordsDialog : SmallDialog
{
    /// <summary>
    /// The pictures being edited; a checkbox's state is always computed against this whole set.
    /// </summary>
    private readonly IReadOnlyList<ImageItem> _items;
    private readonly TextBox _add;
    private readonly WrapPanel _wrap;
    /// <summary>
    /// Every keyword checkbox in display order, with its keyword in Tag, so Apply can read the
    /// final choices without walking the WrapPanel.
    /// </summary>
    private readonly List<CheckBox> _boxes = new();

    public KeywordsDialog(IReadOnlyList<ImageItem> items) : base(L.T("Stichwörter"))
    {
        _items = items;
        MinWidth = 460;
        var panel = new StackPanel { Margin = new Thickness(18) };

        panel.Children.Add(new TextBlock
        {
            Text = items.Count == 1
                ? L.F("Stichwörter für «{0}»", items[0].Name)
                : L.F("Stichwörter für {0} Bilder", items.Count),
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        panel.Children.Add(Text(L.T("Stichwörter werden in GalleRex gespeichert (nicht in den Bilddateien) und lassen sich über das Suchfeld finden."),
            small: true));

        _wrap = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };

        // Alle bereits vorhandenen (auch in den Auswahl-Bildern) plus ein neues Eingabefeld.
        var existing = App.Metadata.AllKeywords()
            .Concat(items.SelectMany(i => i.Keywords))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase);
        // Each known keyword gets one box, whose starting state is derived from how many of the
        // selected pictures already carry it.
        foreach (var k in existing)
            AddBox(k, State(k));

        panel.Children.Add(new ScrollViewer
        {
            Content = _wrap,
            MaxHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        // _boxes is only empty when neither the store nor the selected pictures hold any keyword.
        if (_boxes.Count == 0)
            panel.Children.Add(Text(L.T("Noch keine Stichwörter vergeben."), small: true, top: 8));

        panel.Children.Add(Text(L.T("Neue Stichwörter (mit Komma getrennt):"), top: 12));
        _add = new TextBox { Margin = new Thickness(0, 4, 0, 0) };
        _add.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return) return;
            // Return with an empty field applies the dialog, while Return with text only turns the
            // typed keywords into boxes so the user can keep editing; marking the key handled
            // stops it from being processed further.
            if (_add.Text.Trim().Length == 0) Apply(); else AddTyped();
            e.Handled = true;
        };
        panel.Children.Add(_add);

        panel.Children.Add(ButtonRow(
            MakeButton(L.T("Übernehmen"), (_, _) => Apply(), accent: true),
            MakeButton(L.T("Abbrechen"), (_, _) => Close(), isCancel: true)));

        Content = panel;
        Loaded += (_, _) => _add.Focus();
    }

    // Allen Bildern gemeinsam (alle Bilder haben es) / teilweise / keinem.
    private bool? State(string keyword)
    {
        // For example, with 3 pictures where 2 carry "Urlaub" in any casing, n is 2 and the result
        // is null (mixed). With 0 it is false and with 3 it is true. An empty selection always
        // yields false.
        int n = _items.Count(i => i.Keywords.Contains(keyword, StringComparer.OrdinalIgnoreCase));
        return n == 0 ? false : n == _items.Count ? true : null;
    }

    private void AddBox(string keyword, bool? state)
    {
        // Only a mixed box is three-state, so a box that starts checked or unchecked can never be
        // clicked into the "leave unchanged" state.
        var box = new CheckBox
        {
            Content = keyword,
            IsChecked = state,
            IsThreeState = state == null,
            Margin = new Thickness(0, 4, 14, 0),
            Tag = keyword
        };
        // Gemischt: der erste Klick aktiviert und beendet den Dreifachzustand.
        box.Click += (_, _) =>
        {
            // Whatever state the toggle produced, the first click on a mixed box forces it to
            // checked and leaves two-state mode, so the indeterminate state cannot be reached
            // again.
            if (box.IsThreeState)
            {
                box.IsThreeState = false;
                box.IsChecked = true;
            }
        };
        _boxes.Add(box);
        _wrap.Children.Add(box);
    }

    private void AddTyped()
    {
        foreach (var k in MetadataStore.ParseKeywords(_add.Text))
        {
            // The match ignores case, so typing "urlaub" next to an existing "Urlaub" re-checks
            // that box instead of adding a duplicate.
            var existing = _boxes.FirstOrDefault(b => string.Equals((string)b.Tag, k, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.IsThreeState = false;
                existing.IsChecked = true;
            }
            else
            {
                AddBox(k, true);
            }
        }
        // Clearing the field stops a later Apply, which calls this method again, from processing
        // the same text twice.
        _add.Clear();
    }

    private void Apply()
    {
        // Text still in the field counts as well, so pressing the apply button without Return
        // first does not lose it.
        AddTyped();
        foreach (var item in _items)
        {
            // Works on a copy so the item's own list is replaced only by the normalized result.
            var kws = new List<string>(item.Keywords);
            foreach (var box in _boxes)
            {
                string k = (string)box.Tag;
                // Checked adds the keyword once, and unchecked removes every casing of it. A null
                // box leaves that picture's current state as it was, so mixed keywords survive on
                // the pictures that had them.
                if (box.IsChecked == true)
                {
                    if (!kws.Contains(k, StringComparer.OrdinalIgnoreCase)) kws.Add(k);
                }
                else if (box.IsChecked == false)
                {
                    kws.RemoveAll(s => string.Equals(s, k, StringComparison.OrdinalIgnoreCase));
                }
                // null = unverändert
            }
            var normalized = MetadataStore.NormalizeKeywords(kws);
            // The store and the in-memory item get the same normalized list, so searching and the
            // visible item agree without a reload.
            App.Metadata.SetKeywords(item.Path, normalized);
            item.Keywords = normalized;
        }
        // Everything is saved once after all pictures are updated; setting DialogResult then
        // closes the dialog as accepted.
        App.Metadata.Save();
        DialogResult = true;
    }
}


// ---------------------------------------------------------------------------
// Verlustfrei drehen
// ---------------------------------------------------------------------------
public sealed class LosslessRotateDialog : SmallDialog
{
    /// <summary>
    /// Both boxes stay null when their section is not shown, and the properties below then report
    /// false.
    /// </summary>
    private readonly CheckBox? _trim;
    private readonly CheckBox? _dontAsk;
    public bool AllowTrim => _trim?.IsChecked == true;
    public bool DontAskAgain => _dontAsk?.IsChecked == true;

    /// <summary>
    /// trim lists only the files whose size does not fit the JPEG block grid; an empty list means
    /// no trimming question is asked.
    /// </summary>
    public LosslessRotateDialog(LosslessOp? op, int count, IReadOnlyList<(string Path, LosslessCheck Check)> trim)
        : base(LibraryActions.OpName(op))
    {
        MinWidth = 480;
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = count == 1 ? L.T("1 JPEG-Datei verlustfrei drehen") : L.F("{0} JPEG-Dateien verlustfrei drehen", count),
            FontWeight = FontWeights.SemiBold,
            FontSize = 14
        });
        panel.Children.Add(Text(L.T("Die Datei wird ersetzt. Die Bilddaten werden nicht neu komprimiert – die Qualität bleibt exakt erhalten. Die EXIF-Ausrichtung wird dabei eingerechnet und zurückgesetzt."),
            top: 6));

        if (trim.Count > 0)
        {
            // Only the first entry is read. Its file name, trimmed pixel count and resulting size
            // are shown only when it is the sole affected file, and a general note covers the
            // plural case.
            var (path, check) = trim[0];
            panel.Children.Add(Text(trim.Count == 1
                ? L.F("Die Grösse von «{0}» passt nicht zum Blockraster von JPEG. Verlustfrei geht es nur, wenn am Rand {1} Pixel abgeschnitten werden (Ergebnis {2} × {3}).",
                    Path.GetFileName(path), check.TrimmedPixels, check.NewWidth, check.NewHeight)
                : L.F("Bei {0} Bildern passt die Grösse nicht zum Blockraster von JPEG. Verlustfrei geht es nur, wenn am Rand höchstens 15 Pixel abgeschnitten werden.", trim.Count),
                top: 10));
            // Trimming is preselected, so confirming right away trims the affected pictures.
            _trim = new CheckBox
            {
                Content = L.T("Randpixel abschneiden (sonst werden diese Bilder ausgelassen)"),
                IsChecked = true,
                Margin = new Thickness(0, 8, 0, 0)
            };
            panel.Children.Add(_trim);
        }

        // The "don't ask again" box appears only while the confirmation setting is on; this dialog
        // itself never changes that setting.
        if (App.Settings.ConfirmLosslessRotate)
        {
            _dontAsk = new CheckBox
            {
                Content = L.T("Nicht mehr fragen (nur noch beim Randbeschnitt)"),
                Margin = new Thickness(0, 10, 0, 0)
            };
            panel.Children.Add(_dontAsk);
        }

        panel.Children.Add(ButtonRow(
            MakeButton(L.T("Drehen"), (_, _) => DialogResult = true, accent: true, isDefault: true),
            MakeButton(L.T("Abbrechen"), (_, _) => Close(), isCancel: true)));

        Content = panel;
    }
}

// ---------------------------------------------------------------------------
// Diashow konfigurieren
// ---------------------------------------------------------------------------
public sealed class SlideshowDialog : SmallDialog
{
    /// <summary>
    /// Must stay sorted ascending, because the preselection below takes the first entry that is at
    /// least the stored value.
    /// </summary>
    private static readonly double[] Intervals = { 1, 2, 3, 4, 5, 8, 10, 15, 30, 60 };

    public SlideshowDialog(int count) : base(L.T("Diashow"))
    {
        var settings = App.Settings.Slideshow;
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = L.F("Diashow mit {0} Bildern", count),
            FontWeight = FontWeights.SemiBold,
            FontSize = 14
        });

        var interval = new ComboBox { MinWidth = 110, Margin = new Thickness(0) };
        foreach (var s in Intervals)
            interval.Items.Add(new ComboBoxItem { Content = L.F("{0} Sekunden", s), Tag = s });
        // For example, a stored 6 selects index 5 (8 seconds), and a stored 4 selects 4 exactly. A
        // stored value above 60 makes FindIndex return -1, which Math.Max turns into index 0 (1
        // second).
        interval.SelectedIndex = Math.Max(0, Array.FindIndex(Intervals, v => v >= settings.IntervalSeconds));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(new TextBlock { Text = L.T("Anzeigedauer je Bild"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
        row.Children.Add(interval);
        panel.Children.Add(row);

        var random = new CheckBox { Content = L.T("Zufällige Reihenfolge"), IsChecked = settings.Random, Margin = new Thickness(0, 10, 0, 0) };
        var loop = new CheckBox { Content = L.T("Endlos wiederholen"), IsChecked = settings.Loop, Margin = new Thickness(0, 6, 0, 0) };
        var fade = new CheckBox { Content = L.T("Weich überblenden"), IsChecked = settings.Fade, Margin = new Thickness(0, 6, 0, 0) };
        var info = new CheckBox { Content = L.T("Dateiname und Aufnahmedaten einblenden"), IsChecked = settings.ShowInfo, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(random);
        panel.Children.Add(loop);
        panel.Children.Add(fade);
        panel.Children.Add(info);

        // Die Steuerung der laufenden Show – nur als Hinweistext.
        panel.Children.Add(Text(L.T("Während der Diashow: Leertaste Pause, ← → blättern, Esc beendet."),
            small: true, top: 10));

        panel.Children.Add(ButtonRow(
            MakeButton(L.T("Starten"), (_, _) =>
            {
                // The Tag holds the array's double, and 4 seconds is used when nothing is
                // selected.
                settings.IntervalSeconds = interval.SelectedItem is ComboBoxItem { Tag: double s } ? s : 4;
                settings.Random = random.IsChecked == true;
                settings.Loop = loop.IsChecked == true;
                settings.Fade = fade.IsChecked == true;
                settings.ShowInfo = info.IsChecked == true;
                // The settings object is changed and saved only on Start; cancelling leaves the
                // stored slideshow options untouched.
                App.Settings.Save();
                DialogResult = true;
            }, accent: true, isDefault: true),
            MakeButton(L.T("Abbrechen"), (_, _) => Close(), isCancel: true)));

        Content = panel;
    }
}
