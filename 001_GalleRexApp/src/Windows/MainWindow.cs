/*
 * The gallery: the folders as a tree on the left, the pictures of one folder as cards in the middle
 * and a preview of the selected picture on the right. OpenFolderAsync lists the supported files of
 * a folder as ImageItems, ApplyView sorts and filters them into the shown cards and LoadThumbnails
 * decodes the missing thumbnails one after another. Every command stands once in the table of
 * Commands; the menu bar, the card menu, the toolbar and the shortcuts are built from it, and
 * rebuilt when the language changes. The tools open their windows on the selected pictures or the
 * shown folder, read back what those return and reload the folder when files changed.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalleRex.App.Capture;
using GalleRex.App.Controls;
using GalleRex.App.Models;
using GalleRex.App.Services;
using GalleRex.Core.Export;
using GalleRex.Core.Files;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;

namespace GalleRex.App.Windows;

/// <summary>Das Hauptfenster: Ordnerbaum, Bildkarten eines Ordners und Vorschau.</summary>
public sealed class MainWindow : Window
{
    /// <summary>A menu or toolbar command: catalog icon, text, action or submenu, shortcut.</summary>
    private sealed record Cmd(string? Key, string Text, Action? Run, string? Gesture = null, Action<MenuItem>? Fill = null);

    /// <summary>
    /// A null entry becomes a toolbar separator. Every other key must match the Key of some command
    /// in Commands, because BuildChrome looks it up with First, which throws when nothing matches.
    /// "Open" occurs twice in the table; the first one, opening a file, is the one the button runs.
    /// </summary>
    private static readonly string?[] ToolbarKeys =
        ["Open", "Up", "Refresh", null, "Fullscreen", "Slideshow", "Edit", "Export", "Compare", null,
         "RotateLeft", "RotateRight", "Label", "Delete", null, "SortDesc", "ThumbSize", "Preview", null, "Capture", "Settings"];
    /// <summary>
    /// The sizes offered in the thumbnail-size menu. An entry is shown checked when it equals
    /// App.Settings.ThumbSize exactly.
    /// </summary>
    private static readonly double[] ThumbSizes = [100, 150, 200, 300];

    /// <summary>
    /// The window keeps these controls for its whole life. BuildChrome and FillTree refill their
    /// items, but the controls themselves are never replaced.
    /// </summary>
    private readonly Menu _menu = new();
    private readonly ToolBar _toolbar = new();
    private readonly TreeView _tree = new();
    private readonly ListBox _list = new() { SelectionMode = SelectionMode.Extended };
    private readonly Image _preview = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _previewInfo = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox _search = new() { Width = 180, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { Margin = new Thickness(10, 4, 10, 4) };
    private readonly ColumnDefinition _treeCol = new();
    private readonly ColumnDefinition _previewCol = new();
    private readonly DockPanel _previewPane = new() { Margin = new Thickness(10) };
    private readonly GridSplitter _previewSplit = new() { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// The command table flattened across all menus, with null separators kept. The toolbar lookup
    /// and the shortcut handling both search this list.
    /// </summary>
    private List<Cmd?> _cmds = [];
    /// <summary>All pictures of the shown folder, and those shown: sorted and filtered.</summary>
    private List<ImageItem> _all = [];
    /// <summary>
    /// _view is what the cards show, in their order. The viewer, Delete, SelectedOrAll and the
    /// status count all read this list, not _all.
    /// </summary>
    private List<ImageItem> _view = [];
    private string? _folder;
    /// <summary>
    /// Each OpenFolderAsync call increments this counter and remembers its own number. After the
    /// folder has been read, the call applies its result only if no later call has started
    /// meanwhile.
    /// </summary>
    private int _folderRequest;
    /// <summary>
    /// Same scheme for the preview: only the latest UpdatePreview may set the full-size image.
    /// </summary>
    private int _previewRequest;
    /// <summary>
    /// The token of the running thumbnail loop. A new LoadThumbnails call cancels it, and so does
    /// closing the window.
    /// </summary>
    private CancellationTokenSource? _thumbs;

    public MainWindow(string? path)
    {
        var s = App.Settings;
        Style = (Style)Application.Current.FindResource("SollavoWindow");
        Title = "GalleRex";
        // A NaN left or top means no position was stored, so the window is centred. The stored
        // size is used in either case.
        Width = s.WindowWidth; Height = s.WindowHeight;
        if (!double.IsNaN(s.WindowLeft) && !double.IsNaN(s.WindowTop))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = s.WindowLeft; Top = s.WindowTop;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (s.WindowMaximized) WindowState = WindowState.Maximized;
        // Normalizes the recent-files list from the settings before any menu shows it.
        s.RecentImages = RecentFiles.Normalize(s.RecentImages);

        // A WrapPanel with horizontal scrolling disabled makes the cards wrap into rows at the
        // list's width instead of forming one long line.
        _list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.SetResourceReference(BackgroundProperty, "CanvasBg");
        _list.SelectionChanged += (_, _) => UpdatePreview();
        _list.MouseDoubleClick += (_, e) =>
        {
            // Opens the viewer only when the double-click hit a card. Clicks on empty list space
            // or on the scrollbar find no ListBoxItem container and are ignored.
            if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(_list, d) is ListBoxItem) OpenViewer();
        };
        _tree.SelectedItemChanged += (_, _) =>
        {
            // Only folder nodes carry a path in Tag. The favourites header and the "…" placeholder
            // have none, so selecting them opens nothing.
            if (_tree.SelectedItem is TreeViewItem { Tag: string folder }) _ = OpenFolderAsync(folder, null, false);
        };
        // Every change to the search text re-filters and re-sorts the cards at once.
        _search.TextChanged += (_, _) => ApplyView();

        // The info text is docked at the bottom and added first. The image, added last, therefore
        // fills the remaining space of the DockPanel.
        DockPanel.SetDock(_previewInfo, Dock.Bottom);
        _previewPane.Children.Add(_previewInfo);
        _previewPane.Children.Add(_preview);

        // Five columns: tree, splitter, cards, splitter, preview. The columns array below must
        // list its elements in this order, since the index i becomes the column.
        var grid = new Grid();
        _treeCol.Width = new GridLength(s.TreeWidth);
        grid.ColumnDefinitions.Add(_treeCol);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The card column takes all remaining width but never less than 200 pixels. The tree and
        // preview columns keep fixed widths that the splitters change.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 200 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(_previewCol);
        var treeSplit = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
        UIElement[] columns = [_tree, treeSplit, _list, _previewSplit, _previewPane];
        for (int i = 0; i < columns.Length; i++)
        {
            Grid.SetColumn(columns[i], i);
            grid.Children.Add(columns[i]);
        }
        treeSplit.SetResourceReference(BackgroundProperty, "BorderBrush");
        _previewSplit.SetResourceReference(BackgroundProperty, "BorderBrush");
        // Sets the preview column's width and visibility from the settings before the first
        // layout.
        ShowPreviewPane();

        var root = new DockPanel();
        DockPanel.SetDock(_menu, Dock.Top);
        _menu.SetResourceReference(FontSizeProperty, "MenuFontSize");
        DockPanel.SetDock(_toolbar, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_menu);
        root.Children.Add(_toolbar);
        root.Children.Add(_status);
        root.Children.Add(grid);
        Content = root;

        // The menus and toolbar are built after all the controls exist, because the card menu is
        // attached to _list and the search box is appended to the toolbar.
        BuildChrome();
        FillTree();
        // The subscription is removed again in Closed. Otherwise the language event would keep
        // rebuilding a closed window's menus.
        L.Changed += OnLanguageChanged;
        KeyDown += OnKey;
        Closing += (_, _) =>
        {
            // When the window is maximized or minimized, Left, Top, Width and Height do not
            // describe the normal window, so RestoreBounds supplies the size to restore next time.
            var b = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            if (!b.IsEmpty) { s.WindowLeft = b.Left; s.WindowTop = b.Top; s.WindowWidth = b.Width; s.WindowHeight = b.Height; }
            s.WindowMaximized = WindowState == WindowState.Maximized;
            s.TreeWidth = _treeCol.ActualWidth;
            // A hidden preview column has width 0. The width is stored only while the pane is
            // shown, so a hidden pane keeps its last real width.
            if (s.ShowPreview) s.PreviewWidth = _previewCol.ActualWidth;
        };
        Closed += (_, _) => { L.Changed -= OnLanguageChanged; _thumbs?.Cancel(); };
        Loaded += (_, _) =>
        {
            // A path given at start wins. Otherwise the last folder opens if it still exists, and
            // the Pictures folder if it does not.
            if (path is not null) OpenPath(path);
            else _ = OpenFolderAsync(s.LastFolder is { } last && Directory.Exists(last) ? last
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), null, false);
        };
    }

    // ——— Ordner und Bilder ———

    /// <summary>Öffnet einen Ordner, oder den Ordner einer Datei mit dieser Datei in der Vollansicht.</summary>
    public void OpenPath(string path)
    {
        // A folder path opens the folder. A file path opens its folder with that file selected and
        // shown in the viewer. Anything else only reports in the status line.
        if (Directory.Exists(path)) _ = OpenFolderAsync(path, null, false);
        else if (File.Exists(path))
        {
            var full = Path.GetFullPath(path);
            // The full path is added to the recent files so every entry has the same form
            // regardless of how the path was typed.
            RecentFiles.Add(App.Settings.RecentImages, full);
            _ = OpenFolderAsync(Path.GetDirectoryName(full)!, full, true);
        }
        else Status(L.F("«{0}» wurde nicht gefunden.", path));
    }

    /// <summary>Lädt die Bilder eines Ordners; <paramref name="select"/> wird ausgewählt und mit
    /// <paramref name="openViewer"/> in der Vollansicht geöffnet.</summary>
    public async Task OpenFolderAsync(string folder, string? select, bool openViewer)
    {
        int req = ++_folderRequest;
        List<ImageItem> items;
        try
        {
            // Lists only the folder's top-level files, on a worker thread, keeping those
            // SupportedFormats accepts. Subfolders are not searched.
            items = await Task.Run(() => Directory.EnumerateFiles(folder)
                .Where(SupportedFormats.IsSupported).Select(p => new ImageItem(p)).ToList());
        }
        catch (Exception ex)
        {
            // A folder that cannot be read leaves the shown folder and its cards as they were and
            // only reports the error.
            Status(L.F("Ordner kann nicht gelesen werden: {0}", ex.Message));
            return;
        }
        // A folder opened meanwhile wins.
        if (req != _folderRequest) return;
        _folder = folder;
        App.Settings.LastFolder = folder;
        // The title is the folder's own name. For a drive root such as C:\ the trimmed name is
        // empty, so the whole path is shown instead.
        Title = $"{(Path.GetFileName(folder.TrimEnd('\\')) is { Length: > 0 } n ? n : folder)} – GalleRex";
        _all = items;
        ApplyView(select);
        // The viewer opens only when the selected card is really the requested file. If the search
        // filter hides that file, nothing is selected and no viewer opens.
        if (openViewer && Current is { } shown && select is not null && FileNaming.SamePath(shown.Path, select)) OpenViewer();
    }

    /// <summary>Die gezeigten Bilder in der gezeigten Reihenfolge.</summary>
    public List<ImageItem> ViewItems() => [.. _view];

    /// <summary>
    /// Reloads the shown folder from disk. Before any folder has opened there is nothing to reload.
    /// </summary>
    private Task Refresh(string? select = null) => _folder is null ? Task.CompletedTask : OpenFolderAsync(_folder, select, false);

    /// <summary>Sorts and filters the folder into cards; keeps the selection, or selects
    /// <paramref name="select"/>.</summary>
    private void ApplyView(string? select = null)
    {
        // The selection is captured before ItemsSource is replaced, because new rows start
        // unselected. An explicit select path replaces the old selection instead of adding to it.
        // Paths compare case-insensitively.
        var keep = new HashSet<string>(select is not null ? [Path.GetFullPath(select)] : Selected().Select(i => i.Path),
            StringComparer.OrdinalIgnoreCase);
        var q = _search.Text.Trim();
        // An empty query shows all pictures. Otherwise a picture is shown when its name or any of
        // its keywords contains the query, ignoring case.
        var shown = _all.Where(i => q.Length == 0 || i.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || i.Keywords.Any(k => k.Contains(q, StringComparison.OrdinalIgnoreCase)));
        // OrderBy is stable, so pictures with equal date or size keep their order from the folder
        // listing. Type sorts by format first and by name within each format.
        var sorted = App.Settings.Sort switch
        {
            SortMode.Date => shown.OrderBy(i => i.Modified),
            SortMode.Size => shown.OrderBy(i => i.FileSize),
            SortMode.Type => shown.OrderBy(i => i.Format, StringComparer.CurrentCultureIgnoreCase).ThenBy(i => i.Name, NaturalComparer.Instance),
            _ => shown.OrderBy(i => i.Name, NaturalComparer.Instance),
        };
        // Descending reverses the finished order, ties included. For Type that also reverses the
        // names within each format.
        _view = App.Settings.SortDescending ? sorted.Reverse().ToList() : sorted.ToList();
        // Each row carries its ImageItem in Tag. Selected, Current and the selection restore below
        // read the item back from there.
        var rows = _view.Select(i => new ListBoxItem { Content = Card(i), Tag = i }).ToList();
        _list.ItemsSource = rows;
        foreach (var r in rows.Where(r => keep.Contains(((ImageItem)r.Tag).Path)))
            _list.SelectedItems.Add(r);
        // Scrolls the first restored selection into view, for example a picture the viewer ended
        // on.
        if (_list.SelectedItem is { } first) _list.ScrollIntoView(first);
        // Only cards whose thumbnail state is None are decoded. Thumbnails already loaded stay.
        LoadThumbnails(false);
        Status();
    }

    /// <summary>Decodes the thumbnails of the shown pictures in their order, one at a time; a newer
    /// call cancels the older.</summary>
    private async void LoadThumbnails(bool all)
    {
        // The previous loop stops at its next check. Each loop tests only its own local token, so
        // a newer run never stops itself.
        _thumbs?.Cancel();
        var cts = _thumbs = new CancellationTokenSource();
        int size = (int)App.Settings.ThumbSize;
        // The list is copied, so a later ApplyView that replaces _view cannot disturb this loop.
        // With all set to true, loaded thumbnails are decoded again, as after a change of size.
        foreach (var it in _view.Where(i => all || i.State == ThumbState.None).ToList())
        {
            if (cts.IsCancellationRequested) return;
            // Awaiting each load means one thumbnail is decoded at a time, in card order, from the
            // top of the view down.
            await it.LoadThumbnailAsync(size);
        }
    }

    private FrameworkElement Card(ImageItem it)
    {
        double size = App.Settings.ThumbSize;
        var image = new Image { Width = size, Height = size, Stretch = Stretch.Uniform };
        // The thumbnail, label dot, flag and stars are bound to the item rather than copied, with
        // the item as the explicit Source.
        image.SetBinding(Image.SourceProperty, new Binding(nameof(ImageItem.Thumbnail)) { Source = it });
        var dot = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 5, 0) };
        dot.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding(nameof(ImageItem.Label))
            { Source = it, Converter = new Conv(v => LibraryActions.LabelBrush((ColorLabel)v!)) });
        var mark = new TextBlock { Text = "⚑", Margin = new Thickness(0, 0, 5, 0) };
        // The flag is visible only while Marked is true; otherwise it is collapsed and takes no
        // space.
        mark.SetBinding(VisibilityProperty, new Binding(nameof(ImageItem.Marked)) { Source = it, Converter = new BooleanToVisibilityConverter() });
        var stars = new TextBlock { FontSize = 11 };
        stars.SetResourceReference(TextBlock.ForegroundProperty, "SubText");
        stars.SetBinding(TextBlock.TextProperty, new Binding(nameof(ImageItem.Stars)) { Source = it });
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(dot);
        line.Children.Add(mark);
        line.Children.Add(stars);
        // The card is as wide as the thumbnail. Long names are cut with an ellipsis, so the
        // tooltip carries the full name.
        var card = new StackPanel { Width = size, Margin = new Thickness(4), ToolTip = it.Name };
        card.Children.Add(image);
        card.Children.Add(new TextBlock { Text = it.Name, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) });
        card.Children.Add(line);
        return card;
    }

    /// <summary>
    /// Returns the selected pictures in card order, not in the order they were clicked. Delete
    /// relies on this when it picks the next picture from the first selected one.
    /// </summary>
    private List<ImageItem> Selected() =>
        _list.Items.Cast<ListBoxItem>().Where(r => r.IsSelected).Select(r => (ImageItem)r.Tag).ToList();

    private List<string> SelectedPaths() => Selected().Select(i => i.Path).ToList();

    /// <summary>The selection, or every shown picture when nothing is selected.</summary>
    private List<string> SelectedOrAll() => Selected() is { Count: > 0 } sel ? sel.Select(i => i.Path).ToList() : _view.Select(i => i.Path).ToList();

    /// <summary>
    /// The first selected card. With several selected, single-picture commands act only on this
    /// one.
    /// </summary>
    private ImageItem? Current => _list.SelectedItem is ListBoxItem { Tag: ImageItem it } ? it : null;

    /// <summary>
    /// Shows the card's thumbnail and details at once. After a short pause it swaps in the full
    /// preview if this call is still the latest one.
    /// </summary>
    private async void UpdatePreview()
    {
        int req = ++_previewRequest;
        var it = Current;
        Status();
        _preview.Source = it?.Thumbnail;
        _previewInfo.Text = it is null ? ""
            : $"{it.Name}\n{it.Dimensions}   {it.FileSizeText}\n{it.Modified:g}\n{it.KeywordText}";
        // With the preview pane hidden, no full image is decoded.
        if (it is null || !App.Settings.ShowPreview) return;
        // Waits a moment, so paging through the cards decodes only where it stops.
        await Task.Delay(150);
        if (req != _previewRequest) return;
        try
        {
            var full = await App.Previews.GetAsync(it.Path);
            // Checked again after the load, because another selection may have started while
            // App.Previews was decoding.
            if (req == _previewRequest) _preview.Source = full;
        }
        catch { /* die Miniatur bleibt stehen */ }
    }

    /// <summary>
    /// Without a given text, the status line shows the folder, the number of shown cards and the
    /// number selected.
    /// </summary>
    private void Status(string? text = null) => _status.Text = text
        ?? (_folder is null ? "" : L.F("{0}    {1} Bilder, {2} ausgewählt", _folder, _view.Count, _list.SelectedItems.Count));

    private void FillTree()
    {
        _tree.Items.Clear();
        var favorites = new TreeViewItem { Header = L.T("Favoriten"), IsExpanded = true };
        foreach (var f in App.Settings.FavoriteFolders) favorites.Items.Add(Node(f, f));
        _tree.Items.Add(favorites);
        // Drives that are not ready are left out, so the tree lists no drive it cannot read.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
            _tree.Items.Add(Node(d.Name, d.RootDirectory.FullName));
    }

    /// <summary>A folder node; its subfolders are listed when it is first expanded.</summary>
    private static TreeViewItem Node(string header, string path)
    {
        var node = new TreeViewItem { Header = header, Tag = path };
        // A placeholder string gives the node an expander arrow before its subfolders are known.
        node.Items.Add("…");
        node.Expanded += (_, e) =>
        {
            // Expanded bubbles up from child nodes, so only the node's own event counts. The
            // placeholder check makes the listing run once. A folder without subfolders ends with
            // zero items and is not listed again.
            if (e.OriginalSource != node || node.Items.Count != 1 || node.Items[0] is not string) return;
            node.Items.Clear();
            try
            {
                // Hidden and system folders are left out. The rest are ordered by NaturalComparer.
                // Each child node lists its own subfolders only when it is expanded in turn.
                foreach (var d in Directory.EnumerateDirectories(path)
                    .Where(d => (File.GetAttributes(d) & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                    .Order(NaturalComparer.Instance))
                    node.Items.Add(Node(Path.GetFileName(d), d));
            }
            catch { /* kein Zugriff: der Knoten bleibt leer */ }
        };
        return node;
    }

    // ——— Befehle ———

    /// <summary>The commands by menu; the second menu is also the card menu.</summary>
    private (string Title, Cmd?[] Items)[] Commands() =>
    [
        (L.T("_Datei"),
        [
            new("Open", L.T("Datei öffnen …"), OpenFile, "Ctrl+O"),
            new("Open", L.T("Ordner öffnen …"), OpenFolderDialog, "Ctrl+Shift+O"),
            new("Recent", L.T("Zuletzt geöffnet"), null, Fill: FillRecent),
            null,
            new("Import", L.T("Fotos importieren …"), Import),
            new("Capture", L.T("Bildschirmaufnahme"), () => CaptureService.Start()),
            new("Pdf", L.T("Bilder zu PDF …"), () => PdfDialog.ChooseAndShow(this)),
            new("Join", L.T("Bilder zusammenfügen …"), () => JoinDialog.ChooseAndShow(this)),
            null,
            new("Profiles", L.T("Exportprofile …"), () => new ProfileEditorWindow { Owner = this }.ShowDialog()),
            new("Settings", L.T("Einstellungen …"), () => new SettingsWindow { Owner = this }.ShowDialog()),
        ]),
        (L.T("_Bild"),
        [
            new("Fullscreen", L.T("Vollansicht"), () => OpenViewer(), "Return"),
            new("Comic", L.T("Als Comic lesen"), () => OpenViewer(comic: L.T("Comic"))),
            new("Slideshow", L.T("Diashow …"), Slideshow, "S"),
            new("Edit", L.T("Bearbeiten …"), () => OnCurrent(OpenEditor), "E"),
            new("Annotate", L.T("Beschriften …"), () => OnCurrent(CaptureEditorWindow.OpenPath)),
            new("Export", L.T("Exportieren …"), () => OnCurrent(p => ExportWindow.ShowFor(this, p)), "X"),
            new("BatchExport", L.T("Stapelexport …"), BatchExport),
            new("Compare", L.T("Vergleichen"), Compare),
            null,
            new("Label", L.T("Farbetikett"), null, Fill: m => LibraryActions.FillLabelMenu(m, Selected, l => Status(LibraryActions.LabelName(l)))),
            new("Mark", L.T("Markieren"), ToggleMark, "M"),
            new("ClearRating", L.T("Bewertung entfernen"), ClearRating),
            new("Keywords", L.T("Stichwörter …"), () => { if (LibraryActions.EditKeywords(this, Selected())) ApplyView(); }, "T"),
            new("Rotate", L.T("Verlustfrei drehen"), null, Fill: m => LibraryActions.FillRotateMenu(m, Rotate)),
            new("RotateLeft", L.T("Links drehen"), () => Rotate(LosslessOp.RotateLeft), "L"),
            new("RotateRight", L.T("Rechts drehen"), () => Rotate(LosslessOp.RotateRight), "R"),
            null,
            new("Rename", L.T("Umbenennen …"), Rename, "F2"),
            new("CopyTo", L.T("Kopieren nach …"), () => CopyOrMove(false)),
            new("MoveTo", L.T("Verschieben nach …"), () => CopyOrMove(true)),
            new("Delete", L.T("Löschen"), Delete, "Delete"),
            new("Explorer", L.T("Im Explorer zeigen"), () => OnCurrent(CaptureService.ShowInExplorer)),
            null,
            new("Ocr", L.T("Text erkennen"), () => OnCurrent(p => _ = LibraryActions.RecognizeTextAsync(this, p)), "O"),
            new("Wallpaper", L.T("Als Hintergrundbild"), null, Fill: m => LibraryActions.FillWallpaperMenu(m, () => Current?.Path, this, t => Status(t))),
            new("ClipboardPixels", L.T("Bild kopieren"), () => OnCurrent(p => _ = LibraryActions.CopyPixelsAsync(this, p, t => Status(t))), "Ctrl+Alt+C"),
            new("ClipboardFiles", L.T("Dateien kopieren"), CopyFiles, "Ctrl+C"),
            new(null, L.T("Bild aus der Zwischenablage einfügen"), Paste, "Ctrl+V"),
        ]),
        (L.T("_Werkzeuge"),
        [
            new("DateTools", L.T("Datumswerkzeuge …"), RunDateTools),
            new("Convert", L.T("Konvertieren …"), ConvertFiles),
            new("ContactSheet", L.T("Kontaktabzug …"), () => Guard(SelectedOrAll(), f => new ContactSheetWindow(f, _folder) { Owner = this }.ShowDialog())),
            new("Duplicates", L.T("Duplikate suchen …"), Duplicates),
        ]),
        (L.T("_Ansicht"),
        [
            new("Up", L.T("Übergeordneter Ordner"), Up, "Back"),
            new("Refresh", L.T("Aktualisieren"), () => _ = Refresh(), "F5"),
            null,
            new("SortDesc", L.T("Sortieren"), null, Fill: FillSort),
            new("ThumbSize", L.T("Miniaturgrösse"), null, Fill: FillThumbSize),
            new("Preview", L.T("Vorschau ein/aus"), TogglePreview),
            new("Search", L.T("Suchen"), () => _search.Focus(), "Ctrl+F"),
            new(null, L.T("Ordner als Favorit merken/entfernen"), ToggleFavorite),
        ]),
        (L.T("_Hilfe"),
        [
            new("Help", L.T("Über GalleRex"), () => new AboutWindow { Owner = this }.ShowDialog(), "F1"),
        ]),
    ];

    /// <summary>Menu bar, card menu and toolbar from the command table.</summary>
    private void BuildChrome()
    {
        // Commands is called anew on each build, so every text follows the current language.
        var groups = Commands();
        _cmds = groups.SelectMany(g => g.Items).ToList();
        _menu.Items.Clear();
        foreach (var (title, items) in groups)
        {
            var top = new MenuItem { Header = title };
            foreach (var c in items) top.Items.Add(c is null ? new Separator() : Item(c));
            _menu.Items.Add(top);
        }
        var cardMenu = new ContextMenu();
        cardMenu.SetResourceReference(FontSizeProperty, "MenuFontSize");
        // groups[1], the picture menu, doubles as the card menu. Reordering the table changes
        // which menu the cards show.
        foreach (var c in groups[1].Items) cardMenu.Items.Add(c is null ? new Separator() : Item(c));
        _list.ContextMenu = cardMenu;

        _toolbar.Items.Clear();
        foreach (var key in ToolbarKeys)
        {
            if (key is null) { _toolbar.Items.Add(new Separator()); continue; }
            var c = _cmds.First(x => x?.Key == key)!;
            var b = new Button { Content = new GlyphIcon { Key = key }, ToolTip = c.Text, Style = (Style)FindResource("ToolButton") };
            // A command with a Fill opens its submenu as a drop-down under the button. Every other
            // command runs its action directly.
            b.Click += (_, _) => { if (c.Fill is null) c.Run!(); else DropDown(b, c.Fill); };
            _toolbar.Items.Add(b);
        }
        // The search box is appended after the table-driven buttons, behind a separator and a
        // search icon.
        _toolbar.Items.Add(new Separator());
        _toolbar.Items.Add(new GlyphIcon { Key = "Search", Margin = new Thickness(6, 0, 4, 0) });
        _search.ToolTip = L.T("Name oder Stichwort");
        _toolbar.Items.Add(_search);
    }

    private MenuItem Item(Cmd c)
    {
        // Only the displayed shortcut text is localized, for example "Ctrl+Shift+O" with "Ctrl"
        // translated. OnKey still parses the untranslated Gesture.
        var mi = new MenuItem { Header = c.Text, InputGestureText = c.Gesture?.Replace("Ctrl", L.T("Strg")) ?? "" };
        if (c.Key is not null) GlyphIcon.SetMenuKey(mi, c.Key);
        if (c.Fill is { } fill)
        {
            // Filled once at build time so the item shows a submenu arrow. It is refilled on each
            // opening. The OriginalSource check ignores SubmenuOpened bubbling up from nested
            // submenus.
            fill(mi);
            // Refilled on opening, so checks and recent files are current.
            mi.SubmenuOpened += (_, e) => { if (e.OriginalSource == mi) fill(mi); };
        }
        else mi.Click += (_, _) => c.Run!();
        return mi;
    }

    /// <summary>
    /// Reuses a submenu's fill method for a toolbar button. The items are removed from the
    /// temporary host before being added, because a menu item can have only one logical parent.
    /// </summary>
    private static void DropDown(Button b, Action<MenuItem> fill)
    {
        var host = new MenuItem();
        fill(host);
        var menu = new ContextMenu { PlacementTarget = b, Placement = PlacementMode.Bottom };
        menu.SetResourceReference(FontSizeProperty, "MenuFontSize");
        foreach (var x in host.Items.Cast<object>().ToList()) { host.Items.Remove(x); menu.Items.Add(x); }
        menu.IsOpen = true;
    }

    /// <summary>Shortcuts of the table: "Ctrl+Shift+O", "F2", "R", and the label keys 6–9; none while
    /// typing, plain keys not in the folder tree.</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        // && binds tighter than ||. Every key typed in a TextBox is ignored, and keys without
        // modifiers are ignored in the folder tree so its own navigation keeps working.
        if (e.OriginalSource is TextBox || mods == ModifierKeys.None && e.OriginalSource is TreeViewItem) return;
        // The label keys that the label menu shows: 6–9 for Red, Yellow, Green, Blue.
        if (mods == ModifierKeys.None && key is >= Key.D6 and <= Key.D9)
        {
            e.Handled = true;
            // D6 to D9 are consecutive Key values, so key minus D6 gives index 0 to 3 into
            // LibraryActions.Labels.
            Status(LibraryActions.LabelName(LibraryActions.ApplyLabel(Selected(), LibraryActions.Labels[key - Key.D6])));
            return;
        }
        foreach (var c in _cmds)
        {
            // Submenu commands and commands without a shortcut are skipped.
            if (c?.Gesture is not { } g || c.Run is null) continue;
            var parts = g.Split('+');
            // "Ctrl+Shift+O" splits into ["Ctrl","Shift","O"], giving Control|Shift and Key.O.
            // "Ctrl" is mapped by hand; other modifier names and the key must be exact enum names
            // such as "Return", "Back" or "F2".
            var want = parts[..^1].Aggregate(ModifierKeys.None, (m, p) => m | (p == "Ctrl" ? ModifierKeys.Control : Enum.Parse<ModifierKeys>(p)));
            // Modifiers must match exactly, so "S" does not fire while Shift is held, and "Ctrl+C"
            // does not fire for Ctrl+Alt+C.
            if (want != mods || Enum.Parse<Key>(parts[^1]) != key) continue;
            e.Handled = true;
            // The first matching command in table order runs, and the search stops.
            c.Run();
            return;
        }
    }

    private void OnLanguageChanged()
    {
        // Menus, toolbar, the favourites header and the status text all carry localized texts, so
        // all of them are rebuilt.
        BuildChrome();
        FillTree();
        Status();
    }

    private void OnCurrent(Action<string> action)
    {
        // Single-file commands act only on Current, the first selected card. With nothing selected
        // they do nothing.
        if (Current is { } it) action(it.Path);
    }

    private static void Guard(List<string> files, Action<List<string>> action)
    {
        // Multi-file tools are not opened on an empty list.
        if (files.Count > 0) action(files);
    }

    // ——— Öffnen ———

    private void OpenFile()
    {
        // The dialog starts in the shown folder. A chosen file goes through OpenPath and so opens
        // in the viewer.
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = MultiImageDialog.ImageFilter, InitialDirectory = _folder ?? "" };
        if (dlg.ShowDialog(this) == true) OpenPath(dlg.FileName);
    }

    private void OpenFolderDialog()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = _folder ?? "" };
        if (dlg.ShowDialog(this) == true) _ = OpenFolderAsync(dlg.FolderName, null, false);
    }

    private void FillRecent(MenuItem m)
    {
        // Rebuilt on every opening from App.Settings.RecentImages, in that list's order. A
        // disabled "(keine)" entry stands in when the list is empty.
        m.Items.Clear();
        foreach (var p in App.Settings.RecentImages)
        {
            var item = new MenuItem { Header = p };
            item.Click += (_, _) => OpenPath(p);
            m.Items.Add(item);
        }
        if (m.Items.Count == 0) m.Items.Add(new MenuItem { Header = L.T("(keine)"), IsEnabled = false });
    }

    private void Up()
    {
        // The trailing separator is trimmed first, so a folder given as "C:\Fotos\" goes up to
        // C:\. A drive root has no parent, so nothing happens.
        if (_folder is not null && Directory.GetParent(Path.TrimEndingDirectorySeparator(_folder)) is { } parent)
            _ = OpenFolderAsync(parent.FullName, null, false);
    }

    private async void Import()
    {
        var dlg = new ImportWindow { Owner = this };
        dlg.ShowDialog();
        // ImportWindow may name a folder, for instance where it put the files; that folder then
        // opens.
        if (dlg.OpenFolderAfter is { } folder) await OpenFolderAsync(folder, null, false);
    }

    // ——— Ansehen ———

    private void OpenViewer(bool slideshow = false, string? comic = null)
    {
        var items = ViewItems();
        if (items.Count == 0) return;
        // Current always comes from _view, so its index in the copy is found. Without a selection
        // the viewer starts at the first picture.
        int index = Current is { } c ? items.IndexOf(c) : 0;
        if (Current is { } shown) RecentFiles.Add(App.Settings.RecentImages, shown.Path);
        // The viewer is modeless and gets the copied list. Changes to _view while it is open do
        // not reach it.
        var viewer = new ViewerWindow(items, index, this, slideshow, comic) { Owner = this };
        // The viewer may have deleted, rotated or moved on to another folder.
        viewer.Closed += (_, _) =>
        {
            // Pictures whose files no longer exist leave _all. The cards are then rebuilt with the
            // viewer's last picture selected.
            _all.RemoveAll(i => !File.Exists(i.Path));
            ApplyView(viewer.CurrentPath);
            _list.Focus();
        };
        viewer.Show();
    }

    private void Slideshow()
    {
        // The slideshow starts only when the settings dialog is confirmed and there is at least
        // one card.
        if (_view.Count > 0 && new SlideshowDialog(_view.Count) { Owner = this }.ShowDialog() == true)
            OpenViewer(slideshow: true);
    }

    /// <summary>Öffnet den Editor modal; danach zeigen Vorschau und Karte, was er gespeichert hat.</summary>
    public void OpenEditor(string path)
    {
        // The editor is owned by whichever window is active, for example the viewer when it was
        // called from there, so it opens above the window that asked for it.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? this;
        var editor = new EditorWindow(path) { Owner = owner };
        editor.ShowDialog();
        foreach (var p in editor.SavedPaths)
        {
            // Every saved path drops its cached preview, and a matching card reloads its item.
            App.Previews.Invalidate(p);
            _all.FirstOrDefault(i => FileNaming.SamePath(i.Path, p))?.Reload();
        }
        // A picture saved under a new name joins the folder.
        if (editor.SavedPaths.Any(p => !_all.Any(i => FileNaming.SamePath(i.Path, p)))) _ = Refresh();
        else LoadThumbnails(false);
        UpdatePreview();
    }

    private void Compare()
    {
        var sel = SelectedPaths();
        // Exactly two selected pictures are required; any other count only shows a hint.
        if (sel.Count == 2) new CompareWindow(sel[0], sel[1]) { Owner = this }.Show();
        else Status(L.T("Zum Vergleichen genau zwei Bilder auswählen."));
    }

    private void BatchExport() => Guard(SelectedOrAll(), f => new BatchExportWindow(f) { Owner = this }.ShowDialog());

    // ——— Bildaktionen ———

    private void ToggleMark()
    {
        var sel = Selected();
        // If every selected picture is marked, all are unmarked; otherwise all are marked. With
        // three selected and one marked, all three end up marked.
        bool mark = !sel.All(i => i.Marked);
        foreach (var it in sel) { it.Marked = mark; App.Metadata.SetMarked(it.Path, mark); }
        App.Metadata.Save();
    }

    private void ClearRating()
    {
        // Rating 0 clears the stars on the card and in the stored metadata. Metadata is saved once
        // after the loop.
        foreach (var it in Selected()) { it.Rating = 0; App.Metadata.SetRating(it.Path, 0); }
        App.Metadata.Save();
    }

    private async void Rotate(LosslessOp? op)
    {
        // After the rotation, thumbnails and the preview are refreshed.
        await LibraryActions.RotateLosslessAsync(this, Selected(), op);
        LoadThumbnails(false);
        UpdatePreview();
    }

    private void CopyFiles() => Guard(SelectedPaths(), f =>
    {
        // The selected paths are placed on the clipboard as a file list, not as image data.
        var list = new StringCollection();
        list.AddRange(f.ToArray());
        Clipboard.SetFileDropList(list);
        Status(L.F("{0} Datei(en) in der Zwischenablage", f.Count));
    });

    private async void Paste()
    {
        // Does nothing when no folder is open or the clipboard holds no image.
        if (_folder is null || LibraryActions.ClipboardImage() is not { } image) return;
        // The name carries the date and time to the second, and UniquePath picks a free variant if
        // that name is taken.
        var path = FileNaming.UniquePath(Path.Combine(_folder, L.F("Eingefügt {0:yyyy-MM-dd HHmmss}.png", DateTime.Now)));
        try
        {
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(image));
            // The using block closes the file before the refresh reads the folder.
            using (var stream = File.Create(path)) png.Save(stream);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.F("Einfügen fehlgeschlagen:\n{0}", ex.Message), "GalleRex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The reload selects the pasted picture.
        await Refresh(path);
    }

    private async void Rename()
    {
        var files = SelectedPaths();
        if (files.Count == 0) return;
        var dlg = new RenameWindow(files) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        App.Metadata.Save();
        Report(L.T("Umbenennen"), dlg.Results);
        // Selects the first successfully renamed file. If none succeeded, nothing is named to
        // select.
        await Refresh(dlg.Results.FirstOrDefault(r => r.Status == FileOpStatus.Done)?.Target);
    }

    private async void CopyOrMove(bool move)
    {
        var files = SelectedPaths();
        if (files.Count == 0) return;
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = move ? L.T("Verschieben nach") : L.T("Kopieren nach"),
            InitialDirectory = App.Settings.LastCopyTarget ?? "",
        };
        if (dlg.ShowDialog(this) != true) return;
        var target = dlg.FolderName;
        // The chosen folder is remembered as the start of the next copy or move.
        App.Settings.LastCopyTarget = target;
        // Runs on a worker thread. Each file is wrapped in Try, so one failure does not stop the
        // rest. UniquePath keeps existing files from being overwritten, and metadata follows each
        // file.
        var results = await Busy(() => files.Select(f => Try(f, () =>
        {
            var to = FileNaming.UniquePath(Path.Combine(target, Path.GetFileName(f)));
            if (move) { File.Move(f, to); App.Metadata.Move(f, to); }
            else { File.Copy(f, to); App.Metadata.Copy(f, to); }
            return to;
        })).ToList());
        App.Metadata.Save();
        Report(move ? L.T("Verschieben") : L.T("Kopieren"), results);
        // Only a move reloads the shown folder.
        if (move) await Refresh();
    }

    private void Delete()
    {
        var sel = Selected();
        if (sel.Count == 0 || !DeleteFiles(this, sel.Select(i => i.Path).ToList())) return;
        var rest = _view.Except(sel).ToList();
        // The next selection is the picture that moves into the first deleted picture's place.
        // With cards [a,b,c,d] and b,c deleted, the rest is [a,d] and index 1 gives d. Deleting
        // only d gives no index 3, so c, the last, is chosen.
        var next = rest.ElementAtOrDefault(_view.IndexOf(sel[0])) ?? rest.LastOrDefault();
        // The deleted items are removed from _all, so no folder reload is needed.
        _all.RemoveAll(sel.Contains);
        ApplyView(next?.Path);
    }

    /// <summary>Verschiebt Dateien in den Papierkorb, nach Rückfrage, wenn eingestellt; <c>true</c>,
    /// wenn gelöscht wurde. Die Metadaten bleiben stehen, damit Wiederherstellen sie zurückbringt.</summary>
    public static bool DeleteFiles(Window owner, IReadOnlyList<string> paths)
    {
        // An empty list returns false without asking.
        if (paths.Count == 0) return false;
        // Asks only when ConfirmDelete is set. Any answer other than Yes cancels and returns
        // false.
        if (App.Settings.ConfirmDelete && MessageBox.Show(owner,
                paths.Count == 1 ? L.F("«{0}» in den Papierkorb verschieben?", Path.GetFileName(paths[0]))
                                 : L.F("{0} Dateien in den Papierkorb verschieben?", paths.Count),
                L.T("Löschen"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;
        try
        {
            // A failure is reported in a message and returns false, so callers keep their cards.
            RecycleBin.Delete(paths);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, L.F("Löschen fehlgeschlagen:\n{0}", ex.Message), L.T("Löschen"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    // ——— Werkzeuge ———

    private async void RunDateTools()
    {
        var files = SelectedPaths();
        if (files.Count == 0) return;
        // The dialog is given the file count and the taken date of the first selected file.
        var dlg = new DateToolsDialog(files.Count, DateTools.Taken(files[0])) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // Renaming by date plans and runs one batch rename. The other two modes run per file, and
        // a false result becomes Skipped, with the message that no taken date was found.
        var results = await Busy(() => dlg.Mode == DateToolMode.RenameByDate
            ? BatchRename.Execute(DateTools.PlanRename(files, dlg.NameStyle, dlg.KeepName), true, App.Metadata)
            : files.Select(f => Try(f, () => (dlg.Mode == DateToolMode.SetFileDate
                ? DateTools.SetFileDateToTaken(f, dlg.AlsoCreated)
                : DateTools.ShiftFile(f, dlg.Delta, dlg.ShiftFileDate)) ? f : null)).ToList());
        App.Metadata.Save();
        // Cached previews are dropped for every original path, whatever the mode did.
        foreach (var f in files) App.Previews.Invalidate(f);
        Report(L.T("Datumswerkzeuge"), results);
        await Refresh();
    }

    private async void ConvertFiles()
    {
        var files = SelectedPaths();
        // Nothing runs without a selection or when the dialog is cancelled. On OK the dialog has
        // already stored and saved the options.
        if (files.Count == 0 || new ConvertDialog(files.Count) { Owner = this }.ShowDialog() != true) return;
        var s = App.Settings.Convert;
        var options = new ConvertOptions
        {
            Format = s.Format, Quality = s.Quality, MaxEdge = s.Resize ? s.MaxEdge : 0,
            TargetFolder = s.SameFolder ? null : s.Target, Conflict = s.Conflict,
        };
        // A new set is created for each run and the same set is passed to every ConvertFile call
        // of that run.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Report(L.T("Konvertieren"), await Busy(() => files.Select(f => ImageConverter.ConvertFile(f, options, reserved)).ToList()));
        await Refresh();
    }

    private async void Duplicates()
    {
        if (_folder is null) return;
        var dlg = new DuplicatesWindow(_folder) { Owner = this };
        dlg.ShowDialog();
        // The folder reloads only when the duplicates window reports deleted files.
        if (dlg.DeletedAny) await Refresh();
    }

    /// <summary>Runs file work off the UI thread behind a wait cursor.</summary>
    private async Task<T> Busy<T>(Func<T> work)
    {
        // Await returns to the UI thread, and finally resets the cursor even when the work throws.
        Cursor = Cursors.Wait;
        try { return await Task.Run(work); }
        finally { Cursor = null; }
    }

    /// <summary>One file operation as a result: the target it returns, null when there was nothing to do.</summary>
    private static FileOpResult Try(string file, Func<string?> op)
    {
        try
        {
            // A non-null result is the target and counts as Done. Null counts as Skipped with a
            // fixed message about a missing taken date. An exception becomes Failed with its
            // message.
            return op() is { } target ? new FileOpResult(file, target, FileOpStatus.Done)
                : new FileOpResult(file, null, FileOpStatus.Skipped, L.T("Kein Aufnahmedatum gefunden"));
        }
        catch (Exception ex) { return new FileOpResult(file, null, FileOpStatus.Failed, ex.Message); }
    }

    /// <summary>Counts the results in the status line; failures are listed in a message.</summary>
    private void Report(string title, IReadOnlyCollection<FileOpResult> results)
    {
        var text = L.F("{0}: {1} erledigt, {2} übersprungen, {3} fehlgeschlagen", title,
            results.Count(r => r.Status == FileOpStatus.Done), results.Count(r => r.Status == FileOpStatus.Skipped),
            results.Count(r => r.Status == FileOpStatus.Failed));
        Status(text);
        // At most 15 failures are listed, and an ellipsis follows when there are more. With 20
        // failures, 15 lines and "…" are shown.
        var failed = results.Where(r => r.Status == FileOpStatus.Failed).Select(r => $"{Path.GetFileName(r.Source)}: {r.Message}").ToList();
        if (failed.Count > 0)
            MessageBox.Show(this, text + "\n\n" + string.Join("\n", failed.Take(15)) + (failed.Count > 15 ? "\n…" : ""),
                title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ——— Ansicht ———

    private void FillSort(MenuItem m)
    {
        m.Items.Clear();
        // The current sort mode is shown checked. Each item sets its mode and re-sorts at once.
        foreach (var (mode, text) in new[] { (SortMode.Name, L.T("Name")), (SortMode.Date, L.T("Datum")), (SortMode.Size, L.T("Grösse")), (SortMode.Type, L.T("Typ")) })
            m.Items.Add(Check(text, App.Settings.Sort == mode, () => App.Settings.Sort = mode));
        m.Items.Add(new Separator());
        // The descending item flips the direction on each click.
        m.Items.Add(Check(L.T("Absteigend"), App.Settings.SortDescending, () => App.Settings.SortDescending = !App.Settings.SortDescending));

        MenuItem Check(string text, bool on, Action set)
        {
            var item = new MenuItem { Header = text, IsChecked = on };
            item.Click += (_, _) => { set(); ApplyView(); };
            return item;
        }
    }

    private void FillThumbSize(MenuItem m)
    {
        m.Items.Clear();
        foreach (var size in ThumbSizes)
        {
            // The current size is checked only on an exact match with the setting.
            var item = new MenuItem { Header = L.F("{0} Pixel", size), IsChecked = App.Settings.ThumbSize == size };
            item.Click += (_, _) =>
            {
                App.Settings.ThumbSize = size;
                ApplyView();
                // ApplyView rebuilds the cards at the new size. Its own loading run is then
                // cancelled by this call, which decodes every thumbnail again at the new size.
                LoadThumbnails(true);
            };
            m.Items.Add(item);
        }
    }

    private void TogglePreview()
    {
        // The width is stored before hiding, so showing the pane again restores it.
        if (App.Settings.ShowPreview) App.Settings.PreviewWidth = _previewCol.ActualWidth;
        App.Settings.ShowPreview = !App.Settings.ShowPreview;
        ShowPreviewPane();
        UpdatePreview();
    }

    private void ShowPreviewPane()
    {
        bool show = App.Settings.ShowPreview;
        // A hidden preview gets a column of width 0, and its splitter collapses with the pane.
        _previewCol.Width = new GridLength(show ? App.Settings.PreviewWidth : 0);
        _previewPane.Visibility = _previewSplit.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ToggleFavorite()
    {
        if (_folder is null) return;
        var favorites = App.Settings.FavoriteFolders;
        // RemoveAll returns how many entries it removed. If none matched, the folder was not a
        // favourite and is added. The tree is rebuilt to show the change.
        if (favorites.RemoveAll(f => FileNaming.SamePath(f, _folder)) == 0) favorites.Add(_folder);
        FillTree();
    }

    /// <summary>A one-way converter from a function.</summary>
    private sealed class Conv(Func<object?, object?> convert) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => convert(value);
        /// <summary>
        /// Converting back throws, so Conv serves only one-way bindings such as the label dot's
        /// Fill.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
