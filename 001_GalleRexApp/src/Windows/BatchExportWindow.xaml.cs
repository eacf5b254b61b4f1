/*
 * Exports every selected image through every variant of the chosen profile, with one grid row per
 * file-and-variant pair. Choosing a profile rebuilds the rows. Start clones the profile and resets
 * the rows, then a background task loads each source once, renders each of its variants, settles
 * name clashes by the conflict combo's index and writes the file. Every row update goes back to
 * the UI thread through Dispatcher.Invoke, and the glyph code each row ends with is what the final
 * summary counts. A shared CancellationTokenSource lets Cancel and Close stop the loop between
 * rows.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using GalleRex.Core.Export;
using GalleRex.Core.Files;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;
using Microsoft.Win32;
using SkiaSharp;

namespace GalleRex.App.Windows;

/// <summary>Batch export for many images.</summary>
public partial class BatchExportWindow : Window
{
    /// <summary>
    /// One grid row for one source file and one variant. Its display properties have plain setters,
    /// so the grid only sees changes when Set raises notifications for all of them together.
    /// </summary>
    public sealed class Row : INotifyPropertyChanged
    {
        public required string Path { get; init; }
        public required ExportVariant VariantRef { get; init; }
        public string Source => System.IO.Path.GetFileName(Path);
        public string Variant => VariantRef.Name;
        public string Output { get; set; } = "";
        public string Size { get; set; } = "";
        public string Message { get; set; } = "wartet";
        /// <summary>
        /// A row still holding this starting glyph, or the in-progress glyph, at the end of a run
        /// is counted and relabelled as cancelled.
        /// </summary>
        public string Glyph { get; set; } = "\uE823";
        public Brush Brush { get; set; } = (Brush)Application.Current.FindResource("SubText");
        public bool Success { get; set; }

        public void Set(string glyph, string brush, string message)
        {
            Glyph = glyph;
            Brush = (Brush)Application.Current.FindResource(brush);
            Message = message;
            // Output and Size are in this list because the worker assigns them directly just
            // before calling Set; without it they would stay blank in the grid.
            foreach (var p in new[] { nameof(Glyph), nameof(Brush), nameof(Message), nameof(Output), nameof(Size) })
                OnChanged(p);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    private readonly List<string> _files;
    private ObservableCollection<Row> _rows = new();
    private CancellationTokenSource? _cts;

    public BatchExportWindow(List<string> files, ExportProfile? preselect = null)
    {
        InitializeComponent();
        _files = files;
        Title = L.F("Stapelexport – {0} Bild(er)", files.Count);
        ProfileCombo.ItemsSource = App.Profiles;
        // A preselected profile wins, then the last used one, then the first; with no profiles the
        // combo stays empty and no rows are built.
        ProfileCombo.SelectedItem = preselect ?? App.Profiles.FirstOrDefault(p => p.Id == App.Settings.LastProfileId)
                                    ?? App.Profiles.FirstOrDefault();
        if (App.Profiles.Count == 0)
            ProfileInfo.Text = L.T("Noch keine Exportprofile – bitte zuerst unter «Profile» eines anlegen.");
        FolderBox.Text = App.Settings.LastExportFolder ?? "";
    }

    private ExportProfile? Profile => ProfileCombo.SelectedItem as ExportProfile;

    private void ProfileCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var p = Profile;
        if (p == null) return;
        ProfileInfo.Text = string.Join("   |   ", p.Variants.Select(v => v.Name + ": " + v.Summary()))
            + (string.IsNullOrWhiteSpace(p.TargetFolder) ? "" : L.F("   ·   Profil-Zielordner: {0}", p.TargetFolder));
        BuildRows();
    }

    private void BuildRows()
    {
        var p = Profile;
        if (p == null) return;
        // Every file is crossed with every variant, file by file. For example, 3 files and a
        // 2-variant profile give 6 rows. A new collection replaces the old one, which clears all
        // earlier statuses.
        _rows = new ObservableCollection<Row>(_files.SelectMany(f => p.Variants.Select(v => new Row { Path = f, VariantRef = v })));
        Grid.ItemsSource = _rows;
        Summary.Text = L.F("{0} Ausgabedatei(en) aus {1} Bild(ern)", _rows.Count, _files.Count);
        Progress.Value = 0;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = L.T("Zielordner"), InitialDirectory = FolderBox.Text };
        if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // The clone is what the worker renders from. Rows still point at the original variants, so
        // the matching step below pairs them by name and suffix.
        var profile = Profile?.Clone();
        if (profile == null) return;
        // The index follows the combo order in the window: 0 renames, 1 skips and 2 overwrites.
        // Overwrite needs a confirmation that defaults to No.
        var conflictMode = ConflictCombo.SelectedIndex;
        if (conflictMode == 2 && MessageBox.Show(this, L.T("Vorhandene Dateien mit gleichem Namen werden ersetzt. Fortfahren?"),
                L.T("Überschreiben"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Rebuilding resets every row to waiting, so a second run never shows results left from
        // the first.
        BuildRows();
        string? folder = string.IsNullOrWhiteSpace(FolderBox.Text) ? null : FolderBox.Text.Trim();
        if (folder != null) App.Settings.LastExportFolder = folder;
        App.Settings.LastProfileId = Profile!.Id;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        StartButton.IsEnabled = false; CancelButton.IsEnabled = true;
        Progress.Maximum = _rows.Count; Progress.Value = 0;

        // The worker gets a snapshot, so rebuilding _rows during the run does not change what it
        // walks.
        var rows = _rows.ToList();
        await Task.Run(() =>
        {
            // Grouping by path loads each source bitmap once and shares it among that file's
            // variants; the finally block disposes it after the last one.
            foreach (var group in rows.GroupBy(r => r.Path))
            {
                if (ct.IsCancellationRequested) break;
                SKBitmap? img = null;
                string? loadError = null;
                // A failed load does not stop the batch. Its message is kept, and every row of
                // that file is marked unreadable with it.
                try { img = ImageLoader.Load(group.Key, ct: ct); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { loadError = ex.Message; }
                try
                {
                    foreach (var row in group)
                    {
                        if (ct.IsCancellationRequested) break;
                        Dispatcher.Invoke(() => row.Set("\uE895", "SubText", L.T("wird exportiert …")));
                        if (img == null)
                            Dispatcher.Invoke(() => { row.Set("\uE711", "Error", L.T("Nicht lesbar: ") + loadError); Progress.Value++; });
                        else
                        {
                            try
                            {
                                // First throws when no cloned variant matches, and the catch below
                                // then reports that row as an error.
                                var variant = profile.Variants.First(x => x.Name == row.VariantRef.Name && x.FileSuffix == row.VariantRef.FileSuffix);
                                var r = ExportEngine.Render(img, variant, ct: ct);
                                string path = ExportNaming.TargetPath(row.Path, profile, variant, folder);
                                bool overwrite = false;
                                string note = "";
                                if (File.Exists(path))
                                {
                                    // A skipped row still shows the rendered dimensions and
                                    // advances the progress bar, but nothing is written.
                                    if (conflictMode == 1)
                                    {
                                        row.Output = $"{r.Width} × {r.Height}";
                                        Dispatcher.Invoke(() => { row.Set("\uE7BA", "Warn", L.F("Ausgelassen: {0} existiert bereits", Path.GetFileName(path))); Progress.Value++; });
                                        continue;
                                    }
                                    // Rename writes to whatever free name FileNaming.UniquePath
                                    // returns and keeps the overwrite flag false.
                                    if (conflictMode == 0) { path = FileNaming.UniquePath(path); note = L.T(" (umbenannt)"); }
                                    else { overwrite = true; note = L.T(" (überschrieben)"); }
                                }
                                ExportNaming.Write(r.Data, path, overwrite);
                                long size = new FileInfo(path).Length;
                                row.Output = $"{r.Width} × {r.Height}";
                                row.Size = ExportResult.FormatBytes(size);
                                // The result counts as ok when there is no byte limit or the file
                                // fits it. For example, a 512000-byte file against a MaxBytes of
                                // 500000 is still saved but gets the warning glyph, and Success
                                // stays false.
                                bool ok = r.MaxBytes == null || size <= r.MaxBytes;
                                string msg = ok ? "✓ " + Path.GetFileName(path) + note + (r.Notes.Count > 0 ? " · " + string.Join(" · ", r.Notes) : "")
                                                : L.F("Gespeichert, aber {0}", r.StatusText);
                                row.Success = ok;
                                Dispatcher.Invoke(() => { row.Set(ok ? "\uE73E" : "\uE7BA", ok ? "Ok" : "Warn", msg); Progress.Value++; });
                            }
                            catch (OperationCanceledException) { break; }
                            catch (Exception ex)
                            {
                                Dispatcher.Invoke(() => { row.Set("\uE711", "Error", L.T("Fehler: ") + ex.Message); Progress.Value++; });
                            }
                        }
                    }
                }
                finally { img?.Dispose(); }
                // The check runs after the bitmap is disposed, so a cancel inside a group stops
                // before the next file is loaded.
                if (ct.IsCancellationRequested) break;
            }
        }, CancellationToken.None);

        // Success comes from the flag, while warnings and failures come from the glyph. Skipped
        // rows carry the warning glyph, so they count as warnings.
        int succeeded = rows.Count(r => r.Success), warn = rows.Count(r => r.Glyph == "\uE7BA"), fail = rows.Count(r => r.Glyph == "\uE711"), cancelled = rows.Count(r => r.Glyph is "\uE823" or "\uE895");
        Summary.Text = L.F("Fertig: {0} erfolgreich", succeeded) + (warn > 0 ? L.F(", {0} mit Hinweis", warn) : "") +
                       (fail > 0 ? L.F(", {0} fehlgeschlagen", fail) : "") + (cancelled > 0 ? L.F(", {0} abgebrochen", cancelled) : "");
        // The relabelling comes after counting, so the cancelled count above still sees these rows
        // as waiting or in progress.
        foreach (var r in rows.Where(r => r.Glyph is "\uE823" or "\uE895"))
            r.Set("\uE711", "SubText", "abgebrochen");
        StartButton.IsEnabled = true; CancelButton.IsEnabled = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();
    /// <summary>
    /// Cancelling first tells a running worker to stop at its next check.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) { _cts?.Cancel(); Close(); }
}
