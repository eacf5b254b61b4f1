/*
 * Scans a folder on a background task for groups of duplicate files, shows each group as a row of
 * cards with thumbnails and check boxes, and deletes the files that are checked. Search reads the
 * controls and stores them in App.Settings. It then clears earlier results, runs
 * DuplicateFinder.CollectFiles and Find off the UI thread, and passes at most 200 groups to
 * ShowGroups. ShowGroups fills _entries, the shared list that Suggest, UpdateSelection,
 * DeleteChecked and GroupCount all read, and starts LoadThumbnails with a fresh token. Two
 * cancellation sources coexist: _cts exists only while a search runs and also marks the search
 * button's state, while _thumbCts belongs to the thumbnail batch currently shown.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalleRex.App.Services;
using GalleRex.Core.Export;
using GalleRex.Core.Files;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;

using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;

namespace GalleRex.App.Windows;

/// <summary>
/// Duplikatsuche: identische Dateien (Byte-Vergleich) und ähnliche Bilder (Wahrnehmungs-Hash).
/// Ergebnisse erscheinen als Gruppen mit Vorschau; gelöscht wird nur, was angekreuzt ist – und das
/// geht in den Papierkorb. Das automatische Löschen wäre bei unscharfen Erkennungsschwellen zu riskant.
/// </summary>
public sealed class DuplicatesWindow : Window
{
    /// <summary>
    /// Caps how many groups become cards, while the status text still reports totals over every
    /// group found.
    /// </summary>
    private const int MaxGroupsShown = 200;

    private readonly TextBox _folder;
    private readonly CheckBox _recursive;
    private readonly RadioButton _identical;
    private readonly RadioButton _similar;
    private readonly ComboBox _level;
    private readonly Button _search;
    private readonly ProgressBar _progress;
    private readonly TextBlock _status;
    private readonly StackPanel _groups;
    private readonly TextBlock _selection;
    private readonly Button _delete;

    /// <summary>
    /// Holds one Entry per file card currently on screen, so files in groups beyond the display cap
    /// never appear here.
    /// </summary>
    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Non-null only between the start of Search and its finally block; the search button and
    /// IsSearching test it to tell a running search from an idle one.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Token for the thumbnail batch on screen; each ShowGroups replaces it, and the next Search or
    /// closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _thumbCts;

    /// <summary>
    /// Becomes true after the first successful deletion and is never reset, so a caller can read it
    /// after the window closes.
    /// </summary>
    public bool DeletedAny { get; private set; }

    public DuplicatesWindow(string folder)
    {
        Style = (Style)Application.Current.FindResource("SollavoWindow");
        Title = L.T("Duplikate suchen");
        Width = 1000;
        Height = 720;
        MinWidth = 760;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // The saved options seed the controls here, and Search writes the current choices back
        // before each run.
        var settings = App.Settings.Duplicates;

        _folder = new TextBox { IsReadOnly = true, MinWidth = 280, Text = folder };
        _recursive = new CheckBox { Content = L.T("Unterordner einbeziehen"), IsChecked = settings.Recursive,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

        _identical = new RadioButton { Content = L.T("Identische Dateien"), GroupName = "dupmode", VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L.T("Byte für Byte gleiche Dateien (auch mit anderem Namen)") };
        _similar = new RadioButton { Content = L.T("Ähnliche Bilder"), GroupName = "dupmode", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            ToolTip = L.T("Gleiches Motiv, auch in anderer Grösse, anderem Format oder leicht bearbeitet") };
        (settings.Similar ? _similar : _identical).IsChecked = true;

        _level = new ComboBox { MinWidth = 130, Margin = new Thickness(8, 0, 0, 0) };
        // The Tag holds the level that Search reads back from the selected item and passes to
        // DuplicateFinder.Find.
        _level.Items.Add(new ComboBoxItem { Content = L.T("Streng"), Tag = 6 });
        _level.Items.Add(new ComboBoxItem { Content = L.T("Normal"), Tag = 12 });
        _level.Items.Add(new ComboBoxItem { Content = L.T("Grosszügig"), Tag = 20 });
        // Maps any stored level to one of the three items: 6 or less selects Streng, 20 or more
        // selects Grosszügig, anything between, such as 10, selects Normal.
        _level.SelectedIndex = settings.Level <= 6 ? 0 : settings.Level >= 20 ? 2 : 1;
        _level.ToolTip = L.T("Wie ähnlich Bilder sein müssen, um als Duplikat zu gelten");
        _similar.Checked += (_, _) => _level.IsEnabled = true;
        _identical.Checked += (_, _) => _level.IsEnabled = false;
        // The Checked handlers fire only on later changes, so the starting enabled state has to be
        // set by hand.
        _level.IsEnabled = settings.Similar;

        var browse = new Button { Content = "…", MinWidth = 32, Margin = new Thickness(4, 0, 0, 0), ToolTip = L.T("Ordner wählen") };
        browse.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = _folder.Text };
            if (dialog.ShowDialog(this) == true) _folder.Text = dialog.FolderName;
        };

        _search = new Button { Content = L.T("Suchen"), MinWidth = 100, Margin = new Thickness(16, 0, 0, 0),
            Style = (Style)Application.Current.FindResource("AccentButton"), IsDefault = true };
        // The same button starts and cancels: while _cts exists, a click only requests
        // cancellation, and the finally block in Search restores the label; the returned task is
        // discarded.
        _search.Click += (_, _) => { if (_cts is not null) _cts.Cancel(); else _ = Search(); };

        // --- Suchleiste ---
        var searchRow = new StackPanel { Orientation = Orientation.Horizontal };
        searchRow.Children.Add(new TextBlock { Text = L.T("Ordner"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        searchRow.Children.Add(_folder);
        searchRow.Children.Add(browse);
        searchRow.Children.Add(_recursive);

        var optionsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        optionsRow.Children.Add(_identical);
        optionsRow.Children.Add(_similar);
        optionsRow.Children.Add(_level);
        optionsRow.Children.Add(_search);

        var top = new StackPanel { Margin = new Thickness(16, 14, 16, 8) };
        top.Children.Add(searchRow);
        top.Children.Add(optionsRow);

        _progress = new ProgressBar { Height = 4, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Hidden };
        _status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        _status.SetResourceReference(ForegroundProperty, "SubText");
        _status.Text = L.T("Gefundene Gruppen erscheinen hier. Gelöscht wird nur, was Sie ankreuzen – in den Papierkorb.");
        top.Children.Add(_progress);
        top.Children.Add(_status);

        // --- Ergebnisse ---
        _groups = new StackPanel();
        var scroll = new ScrollViewer
        {
            Content = _groups,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(16, 4, 16, 8),
        };

        // --- Aktionsleiste ---
        _selection = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var autoPick = new Button { Content = L.T("Vorschlagen: alle bis auf eine …"), Margin = new Thickness(0, 0, 6, 0),
            ToolTip = L.T("Je Gruppe bleibt das Bild mit der höchsten Auflösung (bei Gleichstand die grössere, dann die ältere Datei); die anderen werden angekreuzt.") };
        autoPick.Click += (_, _) => Suggest();
        var pickNone = new Button { Content = L.T("Auswahl aufheben"), Margin = new Thickness(0, 0, 12, 0) };
        pickNone.Click += (_, _) => { foreach (var e in _entries) e.Box.IsChecked = false; };

        _delete = new Button { Content = L.T("In den Papierkorb"), MinWidth = 120, Margin = new Thickness(6, 0, 0, 0), IsEnabled = false };
        _delete.Click += (_, _) => DeleteChecked();
        var close = new Button { Content = L.T("Schliessen"), MinWidth = 90, Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
        close.Click += (_, _) => Close();

        var bottom = new DockPanel { Margin = new Thickness(16, 8, 16, 12), LastChildFill = true };
        var rightButtons = new StackPanel { Orientation = Orientation.Horizontal };
        rightButtons.Children.Add(_delete);
        rightButtons.Children.Add(close);
        DockPanel.SetDock(rightButtons, Dock.Right);
        bottom.Children.Add(rightButtons);

        var leftButtons = new StackPanel { Orientation = Orientation.Horizontal };
        leftButtons.Children.Add(autoPick);
        leftButtons.Children.Add(pickNone);
        leftButtons.Children.Add(_selection);
        bottom.Children.Add(leftButtons);

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var footerBorder = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = bottom };
        footerBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        DockPanel.SetDock(footerBorder, Dock.Bottom);
        root.Children.Add(footerBorder);
        root.Children.Add(scroll);

        Content = root;
        // Cancelling both sources stops a running scan and pending thumbnail loads once they next
        // observe their tokens.
        Closed += (_, _) =>
        {
            _cts?.Cancel();
            _thumbCts?.Cancel();
        };

        // With _entries still empty, this leaves the selection text blank and the delete button
        // disabled.
        UpdateSelection();
    }

    /// <summary>Anzahl gefundener Gruppen.</summary>
    internal int GroupCount => _entries.Select(e => e.Group).Distinct().Count();

    internal bool IsSearching => _cts is not null;

    /// <summary>
    /// Lets other code await the same search path that the button starts.
    /// </summary>
    internal Task SearchAsync() => Search();

    private async Task Search()
    {
        string folder = _folder.Text;
        bool recursive = _recursive.IsChecked == true;
        bool similar = _similar.IsChecked == true;
        // Falls back to 12 when no item is selected or its Tag is not an int.
        int level = (_level.SelectedItem as ComboBoxItem)?.Tag is int n ? n : 12;

        var settings = App.Settings.Duplicates;
        settings.Recursive = recursive;
        settings.Similar = similar;
        settings.Level = level;
        App.Settings.Save();

        // Cancels the old thumbnail loads before their cards are removed, so they stop decoding
        // images that can no longer be shown.
        _thumbCts?.Cancel();
        _entries.Clear();
        _groups.Children.Clear();
        UpdateSelection();

        // The local copy matters because the finally block sets _cts to null, while the progress
        // callback and the checks after the await still need this search's token.
        var cts = _cts = new CancellationTokenSource();
        _search.Content = L.T("Abbrechen");
        _progress.Visibility = Visibility.Visible;
        _progress.IsIndeterminate = true;
        _status.Text = L.T("Dateien werden gesammelt …");

        // Progress<T> created on the UI thread posts its reports back to that thread, so controls
        // can be set directly; reports that arrive after a cancel are dropped. Example: a report
        // of (37, 120) gives a bar maximum of 120 and a value of 37, and the maximum never falls
        // below 1.
        var progress = new Progress<(int done, int total)>(p =>
        {
            if (cts.IsCancellationRequested) return;
            _progress.IsIndeterminate = false;
            _progress.Maximum = Math.Max(1, p.total);
            _progress.Value = p.done;
            _status.Text = L.F("{0} von {1} Dateien geprüft …", p.done, p.total);
        });

        List<DuplicateGroup>? groups = null;
        int fileCount = 0;
        try
        {
            // fileCount is written inside the task and read only after the await, once the task
            // has finished.
            groups = await Task.Run(() =>
            {
                var files = DuplicateFinder.CollectFiles(folder, recursive, cts.Token);
                fileCount = files.Count;
                return DuplicateFinder.Find(files,
                    similar ? DuplicateMode.Similar : DuplicateMode.Identical,
                    level, progress, cts.Token);
            }, cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _status.Text = L.F("Suche fehlgeschlagen: {0}", ex.Message); }
        finally
        {
            _cts = null;
            _search.Content = L.T("Suchen");
            _progress.Visibility = Visibility.Hidden;
        }

        if (cts.IsCancellationRequested) { _status.Text = L.T("Suche abgebrochen."); return; }
        if (groups is null) return;

        if (groups.Count == 0)
        {
            _status.Text = L.F("{0} Dateien geprüft – keine Duplikate gefunden.", fileCount);
            return;
        }

        // Counts every file except one per group. Example: a group of three files adds 2.
        int extra = groups.Sum(g => g.Files.Count - 1);
        // Assumes the largest file of each group is kept. Example: sizes of 3 MB, 2 MB and 2 MB
        // sum to 7 MB, and minus the 3 MB maximum that frees up to 4 MB.
        long reclaim = groups.Sum(g => g.Files.Sum(f => f.Size) - g.Files.Max(f => f.Size));
        _status.Text = L.F("{0} Dateien geprüft – {1} Gruppen, {2} überzählige Dateien (bis {3}).",
            fileCount, groups.Count, extra, ExportResult.FormatBytes(reclaim))
            + (groups.Count > MaxGroupsShown ? " " + L.F("Angezeigt werden die ersten {0} Gruppen; nach dem Löschen erneut suchen.", MaxGroupsShown) : "");

        // The search folder is passed on as the root against which each card shows its subfolder.
        ShowGroups(groups.Take(MaxGroupsShown).ToList(), folder);
    }

    private void ShowGroups(List<DuplicateGroup> groups, string root)
    {
        // Kept in a local because the field may be replaced by a later search before this batch
        // ends.
        var cts = _thumbCts = new CancellationTokenSource();
        var thumbnails = new List<(string Path, Image Image)>();

        for (int gi = 0; gi < groups.Count; gi++)
        {
            var group = groups[gi];
            var header = new TextBlock
            {
                Text = L.F("Gruppe {0} · {1} Dateien · {2}", gi + 1, group.Files.Count,
                           ExportResult.FormatBytes(group.Files.Sum(f => f.Size))),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, gi == 0 ? 4 : 16, 0, 6),
            };
            _groups.Children.Add(header);

            var row = new WrapPanel();
            foreach (var file in group.Files)
            {
                var (card, box, image) = Card(file, root);
                // Group holds the index within the displayed list; Suggest, DeleteChecked and
                // GroupCount regroup entries by this number.
                _entries.Add(new Entry { File = file, Group = gi, Box = box, Card = card });
                thumbnails.Add((file.Path, image));
                row.Children.Add(card);
            }
            _groups.Children.Add(row);
        }

        // Thumbnails start loading only after every card exists, taking the files in the order the
        // cards were built.
        LoadThumbnails(thumbnails, cts.Token);
    }

    private (Border Card, CheckBox Box, Image Image) Card(DuplicateFile f, string root)
    {
        var image = new Image { Width = 150, Height = 110, Stretch = System.Windows.Media.Stretch.Uniform };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        var box = new CheckBox { Content = L.T("löschen"), Margin = new Thickness(0, 6, 0, 0) };
        box.Checked += (_, _) => UpdateSelection();
        box.Unchecked += (_, _) => UpdateSelection();

        // Gives the file's folder relative to the search root. Example: root\B\x.jpg yields "B",
        // while a file directly in root yields ".", and the caption then omits that line.
        string subfolder = Path.GetRelativePath(root, Path.GetDirectoryName(f.Path) ?? root);
        var caption = new TextBlock
        {
            Text = $"{Path.GetFileName(f.Path)}\n{(f.Width > 0 ? $"{f.Width} × {f.Height} · " : "")}{ExportResult.FormatBytes(f.Size)}\n{f.Modified:dd.MM.yyyy HH:mm}"
                   + (subfolder != "." ? "\n" + subfolder : ""),
            TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0), Width = 150,
        };

        var stack = new StackPanel();
        stack.Children.Add(image);
        stack.Children.Add(caption);
        stack.Children.Add(box);

        var card = new Border
        {
            Child = stack,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 8, 8),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(2),
            ToolTip = f.Path,
            Cursor = Cursors.Hand,
        };
        card.SetResourceReference(Border.BackgroundProperty, "Panel");
        // Stays transparent until the first check box change, because UpdateSelection is what sets
        // the "Error" or "Panel" border resources.
        card.BorderBrush = System.Windows.Media.Brushes.Transparent;

        card.MouseLeftButtonUp += (_, e) =>
        {
            // Klick auf die Checkbox selbst nicht abfangen – sie kümmert sich um sich.
            if (e.OriginalSource is DependencyObject src && IsInside(src, box)) return;
            // A null IsChecked counts as unchecked, so the click sets it to true.
            box.IsChecked = box.IsChecked != true;
        };
        // Opens Explorer with the file selected; the path is quoted so that spaces in it survive.
        card.MouseRightButtonUp += (_, _) =>
            Process.Start("explorer.exe", "/select,\"" + f.Path + "\"");

        return (card, box, image);
    }

    /// <summary>
    /// Walks up the visual tree and falls back to the logical parent where there is no visual one,
    /// so click sources outside the visual tree still reach the check box.
    /// </summary>
    private static bool IsInside(DependencyObject d, DependencyObject parent)
    {
        for (DependencyObject? current = d; current is not null;
             current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
            if (ReferenceEquals(current, parent)) return true;
        return false;
    }

    private void LoadThumbnails(List<(string Path, Image Image)> queue, CancellationToken ct)
    {
        _ = Task.Run(() =>
        {
            try
            {
                // Decodes at most four files at once; the token stops new items from starting and
                // surfaces as the OperationCanceledException caught below.
                Parallel.ForEach(queue, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, q =>
                {
                    BitmapSource? source = null;
                    try
                    {
                        using var bitmap = ImageLoader.Load(q.Path, 300, ct);
                        source = BitmapConvert.ToBitmapSource(bitmap);
                    }
                    catch { /* nicht lesbar – als Platzhalter bleiben, trotzdem löschbar */ }

                    if (source is not null)
                        Dispatcher.BeginInvoke(() => q.Image.Source = source);
                });
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    /// <summary>Kreuzt je Gruppe alles außer der besten Datei an.</summary>
    private void Suggest()
    {
        // Rebuilds each group from the entries that remain, so after deletions the suggestion only
        // weighs files still on screen.
        foreach (var group in _entries.GroupBy(e => e.Group))
        {
            var remove = DuplicateFinder.SuggestRemoval(
                new DuplicateGroup(group.Select(e => e.File).ToList()));
            // Paths match case-insensitively, and every entry in the group is set to true or
            // false, so earlier manual choices are overwritten.
            var removePaths = remove.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var e in group)
                e.Box.IsChecked = removePaths.Contains(e.File.Path);
        }
    }

    private void UpdateSelection()
    {
        var checkedFiles = _entries.Where(e => e.Box.IsChecked == true).ToList();
        // Every toggle repaints all card borders and recounts every entry, so the selection text,
        // border colours and delete button always agree.
        foreach (var e in _entries)
            e.Card.SetResourceReference(Border.BorderBrushProperty, e.Box.IsChecked == true ? "Error" : "Panel");

        _selection.Text = checkedFiles.Count == 0 ? "" :
            L.F("{0} Dateien ausgewählt ({1})", checkedFiles.Count,
                ExportResult.FormatBytes(checkedFiles.Sum(e => e.File.Size)));
        _delete.IsEnabled = checkedFiles.Count > 0;
    }

    private void DeleteChecked()
    {
        var files = _entries.Where(e => e.Box.IsChecked == true).ToList();
        if (files.Count == 0) return;

        // Wird eine Gruppe komplett geleert, bleibt von ihr gar nichts übrig – davor warnen.
        int emptied = _entries.GroupBy(e => e.Group)
                              .Count(g => g.All(e => e.Box.IsChecked == true));
        // The default answer is No, so pressing Enter keeps the files.
        if (emptied > 0 && MessageBox.Show(this,
            L.F("In {0} Gruppe(n) sind alle Dateien angekreuzt – davon bliebe keine Datei übrig.\n\nTrotzdem löschen?", emptied),
            L.T("Duplikate löschen"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // If DeleteFiles reports failure, the list, the cards and the check marks all stay as they
        // were.
        if (!MainWindow.DeleteFiles(this, files.Select(e => e.File.Path).ToList())) return;

        DeletedAny = true;
        foreach (var e in files)
        {
            _entries.Remove(e);
            // Only the card leaves its WrapPanel; the group header and the row stay in place even
            // when the row ends up empty.
            if (e.Card.Parent is Panel p) p.Children.Remove(e.Card);
        }
        _status.Text = L.F("{0} Dateien in den Papierkorb verschoben.", files.Count);
        UpdateSelection();
    }

    /// <summary>
    /// Ties a listed file to its group index, its check box and its card, so a check mark can be
    /// traced back to the file and its on-screen card.
    /// </summary>
    private sealed class Entry
    {
        public required DuplicateFile File;
        public required int Group;
        public required CheckBox Box;
        public required Border Card;
    }
}
