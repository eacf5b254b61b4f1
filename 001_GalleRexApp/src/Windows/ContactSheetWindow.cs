/*
 * Lays out a list of image files on A4 contact sheets and shows one page at a time as a preview,
 * or sends every page to a printer or a PDF file. Each change to a control goes through
 * OptionsChanged, which stores the choices in App.Settings and redraws through RenderPreview.
 * RenderPreview draws the current page at once from cached small images, then loads any missing
 * ones in the background. Print and PDF export both call BuildAllPages, which reloads every file
 * at a size that suits the layout and feeds the results to the same BuildPage the preview uses.
 * The _busy flag, set through SetBusy, keeps the two exports from overlapping.
 */
using GalleRex.App.Services;
using GalleRex.Core.Export;
using GalleRex.Core.Imaging;
using GalleRex.Core.Imaging.Metadata;
using Microsoft.Win32;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Canvas = System.Windows.Controls.Canvas;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Localization = GalleRex.Core.Localization;
using MessageBox = System.Windows.MessageBox;
using PageOrientation = System.Printing.PageOrientation;
using RenderOptions = System.Windows.Media.RenderOptions;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using StackPanel = System.Windows.Controls.StackPanel;
using TextAlignment = System.Windows.TextAlignment;

namespace GalleRex.App.Windows;

/// <summary>
/// Kontaktabzug – Seiten mit Vorschau, Drucken und PDF-Export.
/// </summary>
public sealed class ContactSheetWindow : Window
{
    private readonly IReadOnlyList<string> _files;
    private readonly string _title;
    /// <summary>
    /// Cache of preview-sized images keyed by path, ignoring case. A file that failed to load is
    /// stored with a null value, so it is not tried again and stays an empty frame.
    /// </summary>
    private readonly Dictionary<string, SheetImage> _preview = new(StringComparer.OrdinalIgnoreCase);

    private readonly ComboBox _columns;
    private readonly ComboBox _rows;
    private readonly ComboBox _orientation;
    private readonly CheckBox _showName;
    private readonly CheckBox _showDetails;
    private readonly CheckBox _header;
    private readonly System.Windows.Controls.Border _pageHost;
    private readonly System.Windows.Controls.TextBlock _pageText;
    private readonly System.Windows.Controls.TextBlock _status;
    private readonly System.Windows.Controls.Button _print;
    private readonly System.Windows.Controls.Button _pdf;
    /// <summary>
    /// Zero-based index of the previewed page. RenderPreview clamps it to the current page count.
    /// </summary>
    private int _page;
    /// <summary>
    /// Counter raised by every RenderPreview call, so a background load can tell whether a newer
    /// render has started since it began.
    /// </summary>
    private int _previewRequest;
    /// <summary>
    /// Set while printing or PDF export runs. It blocks a second export from the async void
    /// handlers.
    /// </summary>
    private bool _busy;

    public ContactSheetWindow(IReadOnlyList<string> files, string? folder)
    {
        _files = files;
        // The sheet title is the folder's last segment. "C:\Photos\" trims to "C:\Photos" and
        // gives "Photos". A drive root such as "C:\" trims to "C:", whose file name is empty, so
        // the whole folder string is used instead.
        _title = folder is not null
            ? (Path.GetFileName(folder.TrimEnd('\\')) is { Length: > 0 } n ? n : folder)
            : Localization.L.T("Kontaktabzug");
        Style = (Style)System.Windows.Application.Current.FindResource("SollavoWindow");
        Title = Localization.L.T("Kontaktabzug");
        Width = 980; Height = 760; MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var s = App.Settings.ContactSheet;
        _columns = new ComboBox { MinWidth = 70 };
        for (var i = 1; i <= 10; i++) { _columns.Items.Add(i); }
        // The stored value is clamped to the listed 1–10, so an out-of-range setting still selects
        // an existing entry instead of leaving the box empty.
        _columns.SelectedItem = Math.Clamp(s.Columns, 1, 10);
        _rows = new ComboBox { MinWidth = 70 };
        for (var i = 1; i <= 12; i++) { _rows.Items.Add(i); }
        _rows.SelectedItem = Math.Clamp(s.Rows, 1, 12);
        _orientation = new ComboBox { MinWidth = 140 };
        _orientation.Items.Add(Localization.L.T("Hochformat"));
        _orientation.Items.Add(Localization.L.T("Querformat"));
        _orientation.SelectedIndex = s.Landscape ? 1 : 0;
        _showName = new CheckBox { Content = Localization.L.T("Dateiname"), IsChecked = s.ShowName, Margin = new Thickness(0, 10, 0, 0) };
        _showDetails = new CheckBox { Content = Localization.L.T("Abmessungen und Datum"), IsChecked = s.ShowDetails, Margin = new Thickness(0, 6, 0, 0) };
        _header = new CheckBox { Content = Localization.L.T("Kopfzeile und Seitenzahl"), IsChecked = s.Header, Margin = new Thickness(0, 6, 0, 0) };
        // The handlers are attached only after the saved values are applied, so filling the
        // controls here does not trigger a save. OptionsChanged also ignores events until the
        // window has loaded.
        foreach (var c in new[] { _columns, _rows, _orientation })
        {
            c.SelectionChanged += (_, _) => OptionsChanged();
        }
        foreach (var c in new[] { _showName, _showDetails, _header })
        {
            c.Click += (_, _) => OptionsChanged();
        }

        var left = new StackPanel { Margin = new Thickness(16, 14, 16, 14), Width = 250 };
        left.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = Localization.L.F("{0} Bilder", files.Count),
            FontWeight = FontWeights.SemiBold, FontSize = 14,
        });
        left.Children.Add(Labeled(Localization.L.T("Spalten"), _columns, 12));
        left.Children.Add(Labeled(Localization.L.T("Zeilen"), _rows, 6));
        left.Children.Add(Labeled(Localization.L.T("Seite (A4)"), _orientation, 6));
        left.Children.Add(_showName);
        left.Children.Add(_showDetails);
        left.Children.Add(_header);
        _status = new System.Windows.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 0),
        };
        _status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SubText");
        left.Children.Add(_status);
        _print = new System.Windows.Controls.Button
        {
            Content = Localization.L.T("Drucken …"),
            MinWidth = 110,
            Style = (Style)System.Windows.Application.Current.FindResource("AccentButton"),
            IsDefault = true,
        };
        _print.Click += (_, _) => Print();
        _pdf = new System.Windows.Controls.Button
        {
            Content = Localization.L.T("Als PDF speichern …"),
            MinWidth = 110,
            Margin = new Thickness(6, 0, 0, 0),
        };
        _pdf.Click += (_, _) => SavePdf();
        var closeButton = new System.Windows.Controls.Button
        {
            Content = Localization.L.T("Schliessen"),
            MinWidth = 90,
            Margin = new Thickness(6, 0, 0, 0),
            IsCancel = true,
        };
        closeButton.Click += (_, _) => Close();

        var prev = new System.Windows.Controls.Button { Content = "‹", MinWidth = 32 };
        // The pager only moves within 0..PageCount−1, and each step redraws through RenderPreview,
        // which reuses cached images.
        prev.Click += (_, _) => { if (_page > 0) { _page--; RenderPreview(); } };
        var next = new System.Windows.Controls.Button { Content = "›", MinWidth = 32 };
        next.Click += (_, _) => { if (_page + 1 < PageCount) { _page++; RenderPreview(); } };
        _pageText = new System.Windows.Controls.TextBlock
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };
        var pager = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        pager.Children.Add(prev);
        pager.Children.Add(_pageText);
        pager.Children.Add(next);

        _pageHost = new System.Windows.Controls.Border { BorderThickness = new Thickness(1) };
        _pageHost.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderBrush");
        // The Viewbox scales the fixed-size page canvas to fit the preview area, so BuildPage can
        // work in real page units.
        var preview = new System.Windows.Controls.Viewbox
        {
            Child = _pageHost,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(16),
        };
        var previewArea = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(pager, System.Windows.Controls.Dock.Bottom);
        previewArea.Children.Add(pager);
        previewArea.Children.Add(preview);
        var canvas = new System.Windows.Controls.Border
        {
            Child = previewArea,
            Padding = new Thickness(0, 0, 0, 10),
        };
        canvas.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CanvasBg");

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(16, 10, 16, 12),
        };
        actions.Children.Add(_print);
        actions.Children.Add(_pdf);
        actions.Children.Add(closeButton);
        var actionBar = new System.Windows.Controls.Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = actions,
        };
        actionBar.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderBrush");

        var outer = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(actionBar, System.Windows.Controls.Dock.Bottom);
        outer.Children.Add(actionBar);
        var lbar = new System.Windows.Controls.Border
        {
            Child = left,
            BorderThickness = new Thickness(0, 0, 1, 0),
        };
        lbar.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderBrush");
        lbar.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Panel");
        System.Windows.Controls.DockPanel.SetDock(lbar, System.Windows.Controls.Dock.Left);
        outer.Children.Add(lbar);
        outer.Children.Add(canvas);
        Content = outer;

        // The first preview is drawn on Loaded rather than in the constructor, which matches the
        // IsLoaded guard in OptionsChanged.
        Loaded += (_, _) => RenderPreview();
    }

    /// <summary>Anzahl Seiten bei den gewählten Einstellungen.</summary>
    internal int PageCount => ContactSheet.PageCount(_files.Count, Options());

    /// <summary>Die Vorschau der aktuellen Seite ist vollständig geladen.</summary>
    internal bool PreviewReady { get; private set; }

    /// <summary>Beschriftung vor einem Optionsfeld.</summary>
    private static StackPanel Labeled(string label, System.Windows.FrameworkElement control, double top)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, top, 0, 0),
        };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label,
            Width = 90,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        panel.Children.Add(control);
        return panel;
    }

    private ContactSheetOptions Options()
    {
        // Reads the controls into layout options. An empty combo box falls back to 4 columns or 5
        // rows. Page sizes are A4 in 96-per-inch units, for example 210 mm / 25.4 × 96 = 793.70
        // wide in portrait. Landscape swaps width and height. Each ticked caption box adds one
        // caption line, and the header box reserves 24 above and 16 below.
        var landscape = _orientation.SelectedIndex == 1;
        var columns = _columns.SelectedItem is int c ? c : 4;
        var rows = _rows.SelectedItem is int r ? r : 5;
        var header = _header.IsChecked == true;
        return new ContactSheetOptions
        {
            Columns = columns,
            Rows = rows,
            PageWidth = landscape ? ContactSheet.A4Height : ContactSheet.A4Width,
            PageHeight = landscape ? ContactSheet.A4Width : ContactSheet.A4Height,
            CaptionLines = (_showName.IsChecked == true ? 1 : 0) + (_showDetails.IsChecked == true ? 1 : 0),
            HeaderHeight = header ? 24 : 0,
            FooterHeight = header ? 16 : 0,
        };
    }

    private void OptionsChanged()
    {
        // Skips events raised before the window is loaded, so settings are neither saved nor
        // rendered while the window is still being built.
        if (!IsLoaded)
        {
            return;
        }
        var s = App.Settings.ContactSheet;
        s.Columns = _columns.SelectedItem is int c ? c : 4;
        s.Rows = _rows.SelectedItem is int r ? r : 5;
        s.Landscape = _orientation.SelectedIndex == 1;
        s.ShowName = _showName.IsChecked == true;
        s.ShowDetails = _showDetails.IsChecked == true;
        s.Header = _header.IsChecked == true;
        // Every change is saved at once, so the choices carry over to the next session.
        App.Settings.Save();
        // Keeps the current page valid when a denser layout shrinks the page count. For example,
        // page 5 of 5 becomes page 3 when only 3 pages remain.
        _page = Math.Min(_page, Math.Max(0, PageCount - 1));
        RenderPreview();
    }

    /// <summary>Dateien einer Seite in Raster-Reihenfolge.</summary>
    private IEnumerable<string> FilesOfPage(int page, ContactSheetOptions o) =>
        _files.Skip(page * ContactSheet.PerPage(o)).Take(ContactSheet.PerPage(o));

    /// <summary>Ein Bild auf Vorschau-Kantenlänge laden und für WPF aufbereiten.
    /// Aufruf auf einem Hintergrund-Thread; das BitmapSource ist danach eingefroren.</summary>
    private static SheetImage? LoadImage(string path, int edge)
    {
        // Any failure while decoding returns null, which callers draw as an empty frame without a
        // details line.
        try
        {
            using var bitmap = ImageLoader.Load(path, edge);
            // The image is converted here, on the background thread. Only the converted source is
            // kept, and the decoded bitmap is disposed when the method ends.
            var source = BitmapConvert.ToBitmapSource(bitmap);
            // Abmessungen und Aufnahmedatum stehen lesend im Kopf bzw. in EXIF
            var (ow, oh) = (bitmap.Width, bitmap.Height);
            try
            {
                // Original dimensions come from the file header when it can be read. If the
                // header's landscape/portrait sense differs from the decoded bitmap, the two
                // values are swapped. For example, a header of 4000 × 3000 with a decoded 270 ×
                // 360 bitmap gives 3000 × 4000. A square decoded bitmap never triggers the swap.
                var head = ImageLoader.ReadHeader(path);
                (ow, oh) = (head.Width, head.Height);
                if (ow > 0 && oh > 0 && (ow > oh) != (bitmap.Width > bitmap.Height)
                    && bitmap.Width != bitmap.Height)
                {
                    (ow, oh) = (oh, ow); // Bildformat zeigen, nicht die rohen Kachelmaße
                }
            }
            catch
            {
                // keine Größe aus dem Kopf lesbar – Vorschaugröße bleibt
            }
            // The date shown is the EXIF capture time when present, otherwise the file's last
            // write time.
            var date = ExifReader.Read(path)?.Taken ?? File.GetLastWriteTime(path);
            return new SheetImage(source, ow, oh, date);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Vorhandene Seite aktualisieren; Bilder werden leise nachgeladen.</summary>
    private async void RenderPreview()
    {
        // Works on the UI thread and runs in two passes. The page is shown at once with whatever
        // the cache holds, and missing images appear as frames. The missing ones are then loaded
        // and the page is built again. Using at least one page keeps "page 1 of 1" valid when the
        // list is empty.
        var o = Options();
        var pages = Math.Max(1, ContactSheet.PageCount(_files.Count, o));
        _page = Math.Clamp(_page, 0, pages - 1);
        _pageText.Text = Localization.L.F("Seite {0} von {1}", _page + 1, pages);
        _status.Text = Localization.L.F("{0} Seite(n) · {1} Bilder je Seite",
            pages, ContactSheet.PerPage(o));
        // Taking a fresh request number and clearing PreviewReady marks this render as the current
        // one. Only the render that still holds the latest number sets PreviewReady back to true.
        var req = ++_previewRequest;
        PreviewReady = false;
        var files = FilesOfPage(_page, o).ToList();
        _pageHost.Child = BuildPage(o, _page, pages, files, f => _preview.GetValueOrDefault(f));

        var missing = files.Where(f => !_preview.ContainsKey(f)).ToList();
        if (missing.Count > 0)
        {
            // Loads missing files at a 360-pixel edge, four at a time, off the UI thread. The
            // results, including nulls, are stored in the cache even if the user has moved on, so
            // paging back to this page needs no reload.
            foreach (var (f, info) in await Task.Run(() => missing.AsParallel().WithDegreeOfParallelism(4)
                         .Select(f => (f, LoadImage(f, 360))).ToList()))
            {
                _preview[f] = info;
            }
            // If another render started during the load, this one stops without drawing. The newer
            // call owns the page host and the PreviewReady flag.
            if (req != _previewRequest)
            {
                return; // währenddessen weitergeblättert
            }
            _pageHost.Child = BuildPage(o, _page, pages, files, f => _preview.GetValueOrDefault(f));
        }
        PreviewReady = true;
    }

    /// <summary>Abzug einer Seite als WPF-Element (für Vorschau, Druck und PDF).</summary>
    private System.Windows.FrameworkElement BuildPage(ContactSheetOptions o, int page, int pages,
        IReadOnlyList<string> files, Func<string, SheetImage?> get)
    {
        // Builds one page as a white Canvas of page size, placing every element absolutely. The
        // same output serves the preview, the printed pages and the PDF bitmaps, so a layout
        // change here affects all three.
        var white = Brushes.White;
        var black = Brushes.Black;
        var gray = new SolidColorBrush(Color.FromRgb(112, 112, 112));
        var font = new FontFamily("Segoe UI");

        var canvas = new Canvas
        {
            Width = o.PageWidth,
            Height = o.PageHeight,
            Background = white,
            ClipToBounds = true,
        };
        // Local factory for single-line captions. Text longer than the given width is cut with an
        // ellipsis rather than wrapped, so captions never grow beyond their row.
        System.Windows.Controls.TextBlock Text(string text, double size, Brush brush, double width,
            TextAlignment align = TextAlignment.Left) => new()
            {
                Text = text,
                FontFamily = font,
                FontSize = size,
                Foreground = brush,
                Width = width,
                TextAlignment = align,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
            };
        // The header and footer are drawn only when options reserve height for them. The title
        // takes 70% of the usable width and the date and image count take the right-aligned
        // remaining 30%. The page number sits 11 units above the bottom margin.
        if (o.HeaderHeight > 0)
        {
            var usable = o.PageWidth - 2 * o.Margin;
            var title = Text(_title, 12, black, usable * 0.7);
            title.FontWeight = FontWeights.SemiBold;
            Canvas.SetLeft(title, o.Margin);
            Canvas.SetTop(title, o.Margin);
            canvas.Children.Add(title);
            var date = Text(Localization.L.F("{0} · {1} Bilder",
                    DateTime.Now.ToString("dd.MM.yyyy"), _files.Count),
                9, gray, usable * 0.3, TextAlignment.Right);
            Canvas.SetLeft(date, o.Margin + usable * 0.7);
            Canvas.SetTop(date, o.Margin + 3);
            canvas.Children.Add(date);
            var num = Text(Localization.L.F("Seite {0} von {1}", page + 1, pages) + "   ·   GalleRex", 8, gray, usable,
                TextAlignment.Center);
            Canvas.SetLeft(num, o.Margin);
            Canvas.SetTop(num, o.PageHeight - o.Margin - 11);
            canvas.Children.Add(num);
        }

        var cells = ContactSheet.Cells(o);
        // The loop stops at whichever is smaller, the page's file count or the layout's cell
        // count, so a short last page leaves its trailing cells blank.
        for (var slot = 0; slot < files.Count && slot < cells.Count; slot++)
        {
            var cell = cells[slot];
            var info = get(files[slot]);
            if (info is not null)
            {
                // The scaled image is centered in the cell's image area. For example, if Fit
                // yields 180 × 120 for a cell 180 wide with a 150-high image area, the image sits
                // (150 − 120) / 2 = 15 below the cell top.
                var (w, h) = ContactSheet.Fit(info.Image.PixelWidth, info.Image.PixelHeight,
                    cell.Width, cell.ImageHeight);
                var img = new System.Windows.Controls.Image
                {
                    Source = info.Image,
                    Width = w,
                    Height = h,
                    Stretch = Stretch.Fill,
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                Canvas.SetLeft(img, cell.X + (cell.Width - w) / 2);
                Canvas.SetTop(img, cell.Y + (cell.ImageHeight - h) / 2);
                canvas.Children.Add(img);
            }
            else
            {
                // Files with no loaded image get a thin gray frame the size of the image area, so
                // the grid stays readable.
                var box = new System.Windows.Controls.Border
                {
                    Width = cell.Width,
                    Height = cell.ImageHeight,
                    BorderBrush = gray,
                    BorderThickness = new Thickness(0.5),
                };
                Canvas.SetLeft(box, cell.X);
                Canvas.SetTop(box, cell.Y);
                canvas.Children.Add(box);
            }
            // Captions start 3 units below the image area. The details line moves down one
            // LineHeight only when the file name line is shown.
            var cy = cell.Y + cell.ImageHeight + 3;
            if (_showName.IsChecked == true)
            {
                var name = Text(Path.GetFileName(files[slot]), 8.5, black, cell.Width,
                    TextAlignment.Center);
                Canvas.SetLeft(name, cell.X);
                Canvas.SetTop(name, cy);
                canvas.Children.Add(name);
                cy += o.LineHeight;
            }
            // The details line needs the loaded record for original size and date, so it is left
            // out for files that failed to load.
            if (_showDetails.IsChecked == true && info is not null)
            {
                var detail = Text(
                    $"{info.Width} × {info.Height} · {info.Date:dd.MM.yyyy}",
                    7.5, gray, cell.Width, TextAlignment.Center);
                Canvas.SetLeft(detail, cell.X);
                Canvas.SetTop(detail, cy);
                canvas.Children.Add(detail);
            }
        }
        return canvas;
    }

    /// <summary>Alle Seiten mit voller Bildqualität aufbauen (Druck und PDF).</summary>
    private async Task<List<System.Windows.FrameworkElement>?> BuildAllPages()
    {
        // Unlike the preview, this loads every file once at the edge ContactSheet.LoadEdge picks
        // for the layout, then builds all pages from that private dictionary. It does not touch
        // the preview cache.
        var o = Options();
        var pages = ContactSheet.PageCount(_files.Count, o);
        var edge = ContactSheet.LoadEdge(o);
        var images = new Dictionary<string, SheetImage?>(StringComparer.OrdinalIgnoreCase);
        // The Progress instance is created on the UI thread, so its reports update the status text
        // there even though they are raised from worker threads.
        IProgress<int> progress = new System.Progress<int>(n => _status.Text =
            Localization.L.F("Bilder werden vorbereitet … {0}/{1}", n, _files.Count));
        var done = 0;
        // AsOrdered keeps the results in file order. Interlocked.Increment keeps the shared done
        // counter correct while four loads run at once.
        foreach (var (f, info) in await Task.Run(() => _files.AsParallel().AsOrdered().WithDegreeOfParallelism(4)
                     .Select(f =>
                     {
                         var i = LoadImage(f, edge);
                         progress.Report(Interlocked.Increment(ref done));
                         return (f, i);
                     })
                     .ToList()))
        {
            images[f] = info;
        }
        var built = new List<System.Windows.FrameworkElement>();
        for (var page = 0; page < pages; page++)
        {
            built.Add(BuildPage(o, page, pages,
                FilesOfPage(page, o).ToList(),
                f => images.GetValueOrDefault(f)));
        }
        return built;
    }

    private void SetBusy(bool busy)
    {
        // Disables both export buttons and shows the wait cursor. The flag is the guard that
        // Print, SavePdf and SavePdfTo check first.
        _busy = busy;
        _print.IsEnabled = _pdf.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;
    }

    //  Drucken
    private async void Print()
    {
        if (_busy)
        {
            return;
        }
        var o = Options();
        // Orientation is inferred from the option sizes, so it always matches the layout about to
        // be printed.
        var landscape = o.PageWidth > o.PageHeight;
        var dlg = new System.Windows.Controls.PrintDialog();
        try
        {
            dlg.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            dlg.PrintTicket.PageOrientation = landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
        }
        catch
        {
            // druckertreibereigene Vorgabe genügt
        }
        // The printer dialog is shown before any image loading. Cancelling it costs nothing and
        // leaves the busy state untouched.
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        SetBusy(true);
        try
        {
            var built = await BuildAllPages();
            if (built is null)
            {
                return;
            }
            // Each built canvas goes into its own FixedPage of the same size, and each FixedPage
            // is attached to a PageContent through IAddChild, because PageContent takes its page
            // as a child rather than through a settable property.
            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = new System.Windows.Size(o.PageWidth, o.PageHeight);
            foreach (var element in built)
            {
                var page = new FixedPage { Width = o.PageWidth, Height = o.PageHeight };
                page.Children.Add(element);
                var content = new PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(page);
                document.Pages.Add(content);
            }
            dlg.PrintDocument(document.DocumentPaginator, Localization.L.F("Kontaktabzug – {0}", _title));
            _status.Text = Localization.L.F("{0} Seite(n) an den Drucker gesendet.", built.Count);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Localization.L.F("Drucken fehlgeschlagen:\n{0}", ex.Message),
                Localization.L.T("Kontaktabzug"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success, failure and early return, so the buttons are always enabled again.
            SetBusy(false);
        }
    }

    //  PDF
    private async void SavePdf()
    {
        if (_busy)
        {
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = Localization.L.T("Kontaktabzug als PDF speichern"),
            Filter = Localization.L.T("PDF-Dokument") + " (*.pdf)|*.pdf",
            FileName = Localization.L.F("Kontaktabzug {0}", _title) + ".pdf",
            InitialDirectory = App.Settings.LastExportFolder ?? "",
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        // The chosen folder is remembered before writing, so it is offered next time even if
        // saving fails.
        App.Settings.LastExportFolder = Path.GetDirectoryName(dlg.FileName);
        await SavePdfTo(dlg.FileName);
    }

    /// <summary>Die Seiten mit 150 dpi rendern und als PDF speichern.</summary>
    internal async Task<int> SavePdfTo(string target)
    {
        // Returns the number of pages written. It returns 0 when another export is running or when
        // a failure happens before the file is written.
        if (_busy)
        {
            return 0;
        }
        var o = Options();
        var count = 0;
        SetBusy(true);
        var bitmaps = new List<SkiaSharp.SKBitmap>();
        try
        {
            var built = await BuildAllPages();
            if (built is null)
            {
                return 0;
            }
            const double dpi = 150;
            // Page size converts from 96-per-inch units to 150 dpi pixels. Portrait A4 gives
            // 793.70 / 96 × 150 = 1240.16, rounded to 1240 wide, and 1122.52 / 96 × 150 = 1753.94,
            // rounded to 1754 high.
            var pixW = (int)Math.Round(o.PageWidth / 96.0 * dpi);
            var pixH = (int)Math.Round(o.PageHeight / 96.0 * dpi);
            foreach (var element in built)
            {
                // The page elements are never placed in a visible tree, so they must be measured
                // and arranged by hand before rendering. Otherwise they would have no layout and
                // render empty.
                element.Measure(new System.Windows.Size(o.PageWidth, o.PageHeight));
                element.Arrange(new Rect(0, 0, o.PageWidth, o.PageHeight));
                element.UpdateLayout();
                // Rendering at 150 dpi scales the 96-per-inch content to fill the larger pixel
                // size. Pbgra32 matches Skia's premultiplied Bgra8888 byte for byte, so CopyPixels
                // can copy straight into the SKBitmap's buffer.
                var pageTarget = new RenderTargetBitmap(pixW, pixH, dpi, dpi, PixelFormats.Pbgra32);
                pageTarget.Render(element);
                var skBitmap = new SkiaSharp.SKBitmap(pixW, pixH,
                    SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
                pageTarget.CopyPixels(new Int32Rect(0, 0, pixW, pixH),
                    skBitmap.GetPixels(), skBitmap.ByteCount, skBitmap.RowBytes);
                bitmaps.Add(skBitmap);
            }
            var landscape = o.PageWidth > o.PageHeight;
            var size = landscape ? GalleRex.Core.Capture.PdfPageSize.A4Landscape : GalleRex.Core.Capture.PdfPageSize.A4Portrait;
            // Encoding and file writes run off the UI thread. The PDF goes to a temporary file
            // first and is then moved over the target, so a failed write leaves an existing target
            // file unchanged.
            await Task.Run(() =>
            {
                var pdfData = GalleRex.Core.Capture.PdfWriter.Create(bitmaps, size, 90, 0,
                    Localization.L.F("Kontaktabzug – {0}", _title));
                var tmp = target + ".sollavo-tmp";
                File.WriteAllBytes(tmp, pdfData);
                File.Move(tmp, target, overwrite: true);
            });
            _status.Text = Localization.L.F("Gespeichert: {0}", target);
            // The count is set only after the move succeeds, so the error path reports 0.
            count = bitmaps.Count;
            return count;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Localization.L.F("Speichern fehlgeschlagen:\n{0}", ex.Message),
                Localization.L.T("Kontaktabzug"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return count;
        }
        finally
        {
            // The Skia bitmaps are freed on every path, including failures, since each holds a
            // full-page pixel buffer.
            foreach (var b in bitmaps)
            {
                b.Dispose();
            }
            SetBusy(false);
        }
    }

    /// <summary>Geladenes Bild mit Originalabmessungen und Datum.</summary>
    private sealed record SheetImage(BitmapSource Image, int Width, int Height, DateTime Date);
}
