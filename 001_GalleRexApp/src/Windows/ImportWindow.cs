/*
 * Imports photos, and videos when the checkbox is set, from a chosen or detected source folder
 * into a target library folder. Loading starts card detection and a source scan at the same time.
 * Rescan reads capture data in the background and caches it under a source-and-videos key. Replan
 * then turns that cached list and the current folder and name choices into an import plan, so
 * changing target or scheme never rereads the source. Run copies the new items with progress and
 * cancel. A shared request counter discards results from any scan or plan that a newer one has
 * replaced.
 */
using System.Windows;
using System.Windows.Controls;
using GalleRex.App.Controls;
using GalleRex.App.Services;
using GalleRex.Core.Export;
using GalleRex.Core.Files;
using Microsoft.Win32;
using static GalleRex.Core.Localization.L;

namespace GalleRex.App.Windows;

public sealed class ImportWindow : SmallDialog
{
    private readonly TextBox _source = new();
    private readonly ComboBox _cards = new();
    private readonly StackPanel _cardsRow;
    private readonly TextBox _target = new();
    private readonly ComboBox _folders = new();
    private readonly ComboBox _names = new();
    private readonly CheckBox _videos;
    private readonly TextBlock _summary;
    private readonly TextBlock _example;
    private readonly ProgressBar _progress;
    private readonly Button _import;
    private readonly Button _close;

    /// <summary>
    /// Capture data read from the current source; null until a scan finishes, and cleared whenever
    /// the source must be read again.
    /// </summary>
    private List<(string Source, DateTime Written, bool IsVideo, long Size, DateTime Taken)>? _described;
    /// <summary>
    /// Cache key for _described in the form source plus "|" plus the videos flag, for example
    /// "D:\DCIM|True".
    /// </summary>
    private string? _describedKey;
    private List<ImportItem>? _plan;
    /// <summary>The choices _plan was made with, so Run can tell when they were changed since.</summary>
    private ImportOptions? _planOptions;
    /// <summary>
    /// The token of the active scan; a new scan or closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Non-null exactly while an import is copying, which is what IsImporting, Cancel and OnClosing
    /// check.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Generation counter shared by Rescan and Replan; each call takes the next number and drops
    /// its result if the counter has moved on.
    /// </summary>
    private int _scanRequest;

    /// <summary>
    /// Returns -1 when no plan exists yet, so callers can tell "not planned" apart from "nothing
    /// new".
    /// </summary>
    internal int PlannedNew => _plan?.Count(i => i.Status == ImportStatus.Planned) ?? -1;
    internal int ImportedCount { get; private set; }
    internal bool IsImporting => _runCts != null;
    internal void StartImport() => Run();

    /// <summary>Ordner, der nach dem Import geöffnet wird, oder leer.</summary>
    public string? OpenFolderAfter { get; private set; }

    private string? SourcePath
    {
        get
        {
            // Strips spaces and then surrounding quotes, so a pasted "D:\DCIM" becomes D:\DCIM; an
            // empty result becomes null.
            string s = (_source.Text ?? "").Trim().Trim('"');
            return s.Length == 0 ? null : s;
        }
    }

    /// <summary>The source and the videos choice that the scan data belong to.</summary>
    private string ScanKey => SourcePath + "|" + (_videos.IsChecked == true);

    private static StackPanel Row(string label, FrameworkElement control, Button? extra, double top)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, top, 0, 0) };
        row.Children.Add(new TextBlock { Text = label, Width = 90, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(control);
        if (extra != null) row.Children.Add(extra);
        return row;
    }

    private static void AddChoice(ComboBox box, string text, object tag)
        => box.Items.Add(new ComboBoxItem { Content = text, Tag = tag });

    private static void Select(ComboBox box, object tag)
    {
        foreach (ComboBoxItem item in box.Items)
            if (Equals(item.Tag, tag)) { box.SelectedItem = item; return; }
        // Falls back to the first entry when no item carries the stored tag.
        box.SelectedIndex = 0;
    }

    /// <summary>A path box of fixed width that takes a folder dropped from Explorer.</summary>
    private static FrameworkElement PathBox(TextBox box, string automationId, string toolTip, Action<string> onDrop)
    {
        box.Width = 360;
        box.ToolTip = toolTip;
        System.Windows.Automation.AutomationProperties.SetAutomationId(box, automationId);
        box.AllowDrop = true;
        // The text box handles text drags itself, so file drops are taken in the preview events.
        box.PreviewDragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        box.PreviewDrop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
                onDrop(Directory.Exists(paths[0]) ? paths[0] : Path.GetDirectoryName(paths[0]) ?? paths[0]);
            e.Handled = true;
        };
        return box;
    }

    private static Button SmallButton(string text, RoutedEventHandler click, string automationId, string toolTip)
    {
        var b = new Button { Content = text, ToolTip = toolTip, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 0) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(b, automationId);
        b.Click += click;
        return b;
    }

    private Button MakeButton(string text, RoutedEventHandler click, string? automationId = null, bool isAccent = false)
    {
        var b = MakeButton(text, click, accent: isAccent);
        if (automationId != null) System.Windows.Automation.AutomationProperties.SetAutomationId(b, automationId);
        return b;
    }

    /// <summary>The content above the row of buttons; Run adds its button to that row.</summary>
    private void SetContent(string title, UIElement content, params Button[] buttons)
    {
        Title = title;
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(content);
        panel.Children.Add(ButtonRow(buttons));
        Content = panel;
    }

    private static string FolderLabel(ImportFolders f) => f switch
    {
        ImportFolders.Year => T("Jahr (2024)"),
        ImportFolders.Month => T("Jahr\\Monat (2024\\2024-05)"),
        ImportFolders.Day => T("Jahr\\Tag (2024\\2024-05-17)"),
        _ => T("Keine Unterordner"),
    };

    private static string NameLabel(ImportNames n) => n switch
    {
        ImportNames.DateOnly => T("Aufnahmedatum (2024-05-17_143000.jpg)"),
        ImportNames.DatePrefix => T("Datum + Originalname (2024-05-17_143000_IMG_0001.jpg)"),
        _ => T("Originalname behalten"),
    };

    private async void FindCards()
    {
        // Die Suche nach Karten läuft in einer Hintergrundaufgabe; erst danach
        // werden die Treffer in die Steuerelemente geschrieben.
        List<(string Root, string Name)> cards;
        // Any failure during detection is swallowed and leaves the cards row hidden.
        try { cards = await Task.Run(PhotoImporter.FindCards); }
        catch { return; }
        // Das Fenster kann bis zur Rückkehr geschlossen sein.
        if (!IsLoaded) return;

        foreach ((string root, string name) in cards)
            _cards.Items.Add(new ComboBoxItem { Content = name + " – " + root, Tag = root });

        _cardsRow.Visibility = cards.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Eine vorhandene Quelle wird nicht durch eine erkannte Karte ersetzt.
        string? current = SourcePath;
        // A source counts as missing when it is empty or names a folder that does not exist.
        bool needsSource = current == null || !Directory.Exists(current);

        if (cards.Count > 0 && needsSource)
            _cards.SelectedIndex = 0;
        else if (cards.Count == 0 && string.IsNullOrWhiteSpace(_source.Text))
            _summary.Text = T("Keine Speicherkarte gefunden. Karte einstecken oder einen Quellordner wählen.");
    }

    private async void Rescan()
    {
        string? source = SourcePath;
        bool videos = _videos.IsChecked == true;
        // Toggling videos changes the key, so the source is read again rather than reused.
        string key = ScanKey;

        // Same source and videos setting: only the plan is rebuilt from the cached capture data.
        if (key == _describedKey && _described != null) { Replan(); return; }

        // Clearing the cache and plan before starting keeps Replan and Run from acting on data
        // from the previous source while this one loads.
        _scanCts?.Cancel();
        _described = null;
        _describedKey = null;
        _plan = null;
        _import.IsEnabled = false;
        _example.Text = "";

        if (source == null)
        {
            // A new request number makes a scan of the old source ignore itself, so its bar is
            // hidden here.
            _scanRequest++;
            _progress.Visibility = Visibility.Hidden;
            _summary.Text = T("Bitte eine Quelle wählen.");
            return;
        }

        CancellationTokenSource cts = _scanCts = new CancellationTokenSource();
        // Claiming a new request number here makes the progress, result and finally steps of any
        // older scan ignore themselves.
        int req = ++_scanRequest;
        _summary.Text = T("Quelle wird gelesen …");
        _progress.Visibility = Visibility.Visible;
        _progress.IsIndeterminate = true;
        try
        {
            // Progress<T> is created on the UI thread, so its reports are posted back there and
            // may set controls directly.
            var prog = new Progress<(int Done, int Total)>(p =>
            {
                if (req != _scanRequest) return;
                _progress.IsIndeterminate = false;
                // Max with 1 keeps the bar's maximum above zero when the source holds no files.
                _progress.Maximum = Math.Max(1, p.Total);
                _progress.Value = p.Done;
                _summary.Text = F("Aufnahmedaten werden gelesen … {0}/{1}", p.Done, p.Total);
            });
            // Beschreiben liest die Aufnahmezeit jeder Datei. Im Hintergrund bleibt
            // die Oberfläche während des Lesens beweglich.
            var result = await Task.Run(() =>
            {
                // Null here, not an exception, marks a missing folder so the summary can name the
                // path.
                if (!Directory.Exists(source)) return null;
                return PhotoImporter.Describe(PhotoImporter.Scan(source, videos, cts.Token), prog, cts.Token);
            }, cts.Token);
            // Replan at the end of this method takes a newer request number, so the finally block
            // below then leaves hiding the bar to Replan.
            if (req != _scanRequest) return;     // inzwischen wurde erneut gelesen
            if (result == null)
            {
                _summary.Text = F("Quelle nicht gefunden: {0}", source);
                return;
            }
            _described = result;
            _describedKey = key;
            Replan();
        }
        catch (OperationCanceledException) { /* Auftrag wurde ersetzt */ }
        catch (Exception ex)
        {
            if (req == _scanRequest) _summary.Text = F("Quelle kann nicht gelesen werden: {0}", ex.Message);
        }
        finally
        {
            if (req == _scanRequest) _progress.Visibility = Visibility.Hidden;
        }
    }

    private ImportOptions Options()
    {
        string target = _target.Text.Trim().Trim('"');
        // Without a selection, folders fall back to Year and names to Keep.
        ImportFolders folders = ((_folders.SelectedItem as ComboBoxItem)?.Tag as ImportFolders?) ?? ImportFolders.Year;
        ImportNames names = ((_names.SelectedItem as ComboBoxItem)?.Tag as ImportNames?) ?? ImportNames.Keep;
        return new ImportOptions(target, folders, names);
    }

    private async void Replan()
    {
        // Does nothing without scan data or while an import is copying, so the plan being copied
        // is never replaced mid-run.
        if (_described == null || _runCts != null) return;

        List<(string Source, DateTime Written, bool IsVideo, long Size, DateTime Taken)> described = _described;
        var options = Options();
        // Taking a request number also silences progress reports of the scan that triggered this
        // plan.
        int req = ++_scanRequest;
        _import.IsEnabled = false;
        _progress.Visibility = Visibility.Hidden;

        // A relative target such as "Fotos" is rejected, as is an empty one; the plan for the old
        // target is dropped with it.
        if (options.Target.Length == 0 || !Path.IsPathRooted(options.Target))
        {
            _plan = null;
            _example.Text = "";
            _summary.Text = T("Bitte einen Zielordner wählen.");
            return;
        }

        List<ImportItem> plan;
        try
        {
            plan = await Task.Run(() => PhotoImporter.Plan(
                described, options, PhotoImporter.ExistingOnDisk));
        }
        catch (Exception ex) { if (req == _scanRequest) _summary.Text = ex.Message; return; }
        if (req != _scanRequest) return;        // inzwischen wurde erneut geplant
        _plan = plan;
        _planOptions = options;
        // Only Planned items are counted, sized and copied; AlreadyThere items are reported as already
        // imported.
        var fresh = plan.Where(i => i.Status == ImportStatus.Planned).ToList();
        int dup = plan.Count(i => i.Status == ImportStatus.AlreadyThere);
        _summary.Text = plan.Count == 0
            ? T("In der Quelle wurden keine Fotos gefunden.")
            : F("{0} Dateien gefunden: {1} neu ({2}), {3} bereits importiert.",
                plan.Count, fresh.Count, ExportResult.FormatBytes(fresh.Sum(i => i.Size)), dup);
        // The first new item serves as a preview of where the chosen schemes will place files.
        _example.Text = fresh.Count > 0
            ? F("Beispiel: {0} → {1}", Path.GetFileName(fresh[0].Source), fresh[0].Destination)
            : "";
        _import.IsEnabled = fresh.Count > 0;
    }

    private async void Run()
    {
        if (_plan == null || _runCts != null) return;
        // Copies only Planned items; with none the method returns before saving anything.
        List<ImportItem> todo = _plan.Where(i => i.Status == ImportStatus.Planned).ToList();
        if (todo.Count == 0) return;
        var options = Options();
        // A source or target typed since the plan is read and planned first; the import then
        // waits for the next press.
        if (ScanKey != _describedKey || options != _planOptions) { Rescan(); return; }

        // The choices are saved before copying starts, so they are kept even if the import is
        // cancelled or fails.
        var s = App.Settings.Import;
        s.Source = SourcePath;
        s.Target = options.Target;
        s.Folders = options.Folders;
        s.Names = options.Names;
        s.Videos = _videos.IsChecked == true;
        App.Settings.Save();

        CancellationTokenSource cts = _runCts = new CancellationTokenSource();
        _import.IsEnabled = false;
        // While copying, the close button cancels instead, since Cancel checks _runCts.
        _close.Content = T("Abbrechen");
        _progress.Visibility = Visibility.Visible;
        _progress.IsIndeterminate = false;
        _progress.Maximum = todo.Count;
        var prog = new Progress<(int Done, int Total)>(p =>
        {
            _progress.Value = p.Done;
            _summary.Text = F("Kopiere … {0}/{1}", p.Done, p.Total);
        });
        bool canceled = false;
        string? error = null;
        // Cancellation is recorded for the summary; other errors add their message to it, and both
        // fall through to the cleanup below.
        try { await Task.Run(() => PhotoImporter.Run(todo, prog, cts.Token)); }
        catch (OperationCanceledException) { canceled = true; }
        catch (Exception ex) { error = ex.Message; }
        // Cleared only after the await, so the window stays in the importing state until copying
        // has stopped.
        _runCts = null;

        _close.Content = T("Schliessen");
        _progress.Visibility = Visibility.Hidden;
        // Counts come from the Status of each item after the copy, so a cancelled run reports only
        // the files it finished.
        int done = todo.Count(i => i.Status == ImportStatus.Done);
        ImportedCount = done;
        var failed = todo.Where(i => i.Status == ImportStatus.Failed).ToList();
        int dup = _plan.Count(i => i.Status == ImportStatus.AlreadyThere);
        _summary.Text = (canceled ? T("Abgebrochen. ") : "")
            + F("{0} Dateien importiert, {1} bereits vorhanden, {2} Fehler.", done, dup, failed.Count)
            + (error is null ? "" : "\n" + error);
        // Lists at most eight failed files with their messages.
        _example.Text = string.Join("\n", failed.Take(8).Select(f => Path.GetFileName(f.Source) + ": " + f.Message));

        if (done > 0)
        {
            // Zielordner des letzten Laufes anbieten; ein einziger gemeinsamer Ordner
            // wird dabei direkt angeboten, sonst das übergeordnete Ziel.
            List<string> dirs = todo.Where(i => i.Status == ImportStatus.Done)
                .Select(i => Path.GetDirectoryName(i.Destination)!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // If every copied file ended up in one folder, that folder is offered; files spread
            // over 2024\05 and 2024\06, for example, offer the target root.
            string openDir = dirs.Count == 1 ? dirs[0] : options.Target;
            Button open = MakeButton(T("Ordner öffnen"),
                (_, _) => { OpenFolderAfter = openDir; Close(); }, isAccent: true);
            // The button is added only when the content is a StackPanel whose last child is a
            // StackPanel; otherwise it is created and focused but not shown.
            if (Content is StackPanel content && content.Children[^1] is StackPanel buttons)
                buttons.Children.Insert(0, open);
            open.Focus();
        }
        // Dropping the cached capture data makes the next Rescan read the source again instead of
        // reusing data from before the copy.
        _described = null;
        _describedKey = null;
    }

    private void Pick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = T("Quelle wählen"), InitialDirectory = SourcePath ?? "" };
        if (dlg.ShowDialog(this) == true)
        {
            _source.Text = dlg.FolderName;
            Rescan();
        }
    }

    private void Rescan(object sender, RoutedEventArgs e) => Rescan();
    private void Enter(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) { Rescan(); e.Handled = true; }
    }
    private void Card(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a selection equal to the current source, so setting the text elsewhere does not
        // start a second scan.
        if (_cards.SelectedItem is ComboBoxItem { Tag: string root } && root != SourcePath)
        {
            _source.Text = root;
            Rescan();
        }
    }
    private void PickTarget(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = T("Zielordner wählen"), InitialDirectory = _target.Text };
        if (dlg.ShowDialog(this) == true)
        {
            _target.Text = dlg.FolderName;
            Replan();
        }
    }
    private void Option(object sender, RoutedEventArgs e) => Replan();
    private void FoldersChanged(object sender, SelectionChangedEventArgs e) => Replan();
    private void NamesChanged(object sender, SelectionChangedEventArgs e) => Replan();

    private void Reload(object sender, RoutedEventArgs e) => Rescan();

    private void Run(object sender, RoutedEventArgs e) => Run();
    /// <summary>
    /// Cancels a running import; otherwise it closes the window.
    /// </summary>
    private void Cancel(object sender, RoutedEventArgs e)
    {
        if (_runCts != null) _runCts.Cancel();
        else Close();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        FindCards();
        Rescan();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing during an import only cancels it and keeps the window open; after the copy
        // stops, closing works normally.
        if (_runCts != null) { _runCts.Cancel(); e.Cancel = true; }
    }

    // Eine bereits laufende Lesewelle wird beim Schließen abgebrochen, statt
    // den Hintergrundarbeiter unkontrolliert weiterlaufen zu lassen.
    private void OnClosed(object? sender, EventArgs e) => _scanCts?.Cancel();

    public ImportWindow()
    {
        ImportSettings previous = App.Settings.Import;

        var content = new StackPanel();

        var source = Row(T("Quelle"), PathBox(_source, "ImportSource", T("Pfad zum Ordner auf der Speicherkarte"), b => _source.Text = b),
            SmallButton("…", Pick, "PickImportSource", T("Quelle wählen")), 0);
        content.Children.Add(source);
        // Every field starts from the saved import settings.
        _source.Text = previous.Source ?? "";
        _source.KeyDown += Enter;

        _cardsRow = Row(T("Erkannt"), _cards, null, 6);
        _cards.MinWidth = 360;
        _cardsRow.Visibility = Visibility.Collapsed;
        _cards.SelectionChanged += Card;
        content.Children.Add(_cardsRow);

        var target = Row(T("Ziel"), PathBox(_target, "ImportTarget", T("Zielordner für die importierten Fotos"), b => { _target.Text = b; Replan(); }),
            SmallButton("…", PickTarget, "PickImportTarget", T("Zielordner wählen")), 12);
        content.Children.Add(target);
        // Without a saved target, the export output directory is used.
        _target.Text = !string.IsNullOrWhiteSpace(previous.Target)
            ? previous.Target! : App.Settings.LastExportFolder ?? "";
        // A typed target is planned when the box is left or on Enter.
        _target.LostFocus += Option;
        _target.KeyDown += (s, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) { Option(s, e); e.Handled = true; }
        };

        foreach (ImportFolders f in new[] { ImportFolders.Year, ImportFolders.Month,
                                            ImportFolders.Day, ImportFolders.None })
            AddChoice(_folders, FolderLabel(f), f);
        Select(_folders, previous.Folders);
        _folders.SelectionChanged += FoldersChanged;
        content.Children.Add(Row(T("Unterordner"), _folders, null, 6));

        foreach (ImportNames n in new[] { ImportNames.Keep, ImportNames.DateOnly,
                                          ImportNames.DatePrefix })
            AddChoice(_names, NameLabel(n), n);
        Select(_names, previous.Names);
        _names.SelectionChanged += NamesChanged;
        content.Children.Add(Row(T("Dateinamen"), _names, null, 6));

        _videos = new CheckBox { Content = T("Filme mit importieren"), IsChecked = previous.Videos,
            Margin = new Thickness(0, 12, 0, 0) };
        // Both events go to the handler overload, which calls Rescan, where the key check decides
        // whether reading is needed.
        _videos.Checked += Rescan;
        _videos.Unchecked += Rescan;
        content.Children.Add(_videos);

        _summary = new TextBlock { Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap, Text = T("Quelle wird gelesen …") };
        content.Children.Add(_summary);

        _progress = new ProgressBar { Height = 6, Margin = new Thickness(0, 6, 0, 0), IsIndeterminate = true, Visibility = Visibility.Collapsed };
        content.Children.Add(_progress);

        _example = new TextBlock { Margin = new Thickness(0, 4, 0, 0), Opacity = .7, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        content.Children.Add(_example);

        DockPanel.SetDock(content.Children[content.Children.Count - 1], Dock.Bottom);

        _import = MakeButton(T("Importieren"), Run, "ImportConfirm", isAccent: true);
        _import.IsEnabled = false;
        _close = MakeButton(T("Schliessen"), Cancel, "ImportCancel");

        // The import button stays disabled until Replan finds at least one new file.
        SetContent(T("Fotos importieren"), content, _import, _close, MakeButton(T("Erneut lesen"), Reload, "ImportScan"));
        // Handlers are attached after the content is built, so OnLoaded only runs once every
        // control it uses exists.
        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += OnClosed;
    }
}
