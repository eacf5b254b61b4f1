/*
 * Lets the user collect, reorder and prune a list of image paths, then turns them into one output
 * file. The base dialog owns Files, bound to the ListBox, so the side buttons directly change the
 * order the output uses. GoAsync drives the work: it calls AskTarget on the UI thread, where
 * subclasses also copy their option controls into fields, then loads the bitmaps and calls Produce
 * on background threads, and finally disposes every loaded bitmap. PdfDialog writes a PDF with a
 * chosen page size, and JoinDialog joins the images in a row or column and saves them as PNG, JPEG
 * or WebP.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SkiaSharp;
using GalleRex.Core.Capture;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;
using GalleRex.App.Services;
using GalleRex.App.Windows;

namespace GalleRex.App.Capture;

/// <summary>"Several images" dialogs: image list with order, output settings and a start button.</summary>
public abstract class MultiImageDialog : SmallDialog
{
    protected readonly ObservableCollection<string> Files;
    protected readonly ListBox List;
    protected readonly TextBlock Status;
    protected readonly StackPanel Options;

    private readonly Button _go;

    protected MultiImageDialog(string title, IEnumerable<string> files, string goText)
        : base(title)
    {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        // The order of this collection is the order of the pages or joined images.
        Files = new ObservableCollection<string>(files);

        var panel = new StackPanel { Margin = new Thickness(18), Width = 520 };
        // The image list, its order buttons right of it, everything else below.
        List = new ListBox { Height = 200, ItemsSource = Files, SelectionMode = SelectionMode.Extended };
        // Items show only the file name through FileNameConverter, while the item value stays the
        // full path.
        List.ItemTemplate = new DataTemplate { VisualTree = NameTemplate() };
        var side = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        side.Children.Add(SideButton(L.T("Hinzufügen …"), (_, _) =>
        {
            // A cancelled picker returns null, which becomes an empty list, so nothing is added;
            // paths already in the list can be added again.
            foreach (var f in ChooseFiles(this, L.T("Bilder hinzufügen")) ?? new List<string>())
                Files.Add(f);
        }));
        side.Children.Add(SideButton(L.T("Nach oben"), (_, _) => MoveSel(-1)));
        side.Children.Add(SideButton(L.T("Nach unten"), (_, _) => MoveSel(1)));
        side.Children.Add(SideButton(L.T("Entfernen"), (_, _) =>
        {
            // The selection is copied first, because removing items from Files also changes
            // SelectedItems while it is being walked.
            foreach (var f in List.SelectedItems.Cast<string>().ToList()) Files.Remove(f);
        }));
        side.Children.Add(SideButton(L.T("Nach Name"), (_, _) =>
        {
            // Sorting ignores the folder and looks only at the file name; the same collection is
            // refilled, so the ListBox binding stays intact.
            var sorted = Files.OrderBy(f => Path.GetFileName(f), NaturalComparer.Instance).ToList();
            Files.Clear();
            foreach (var f in sorted) Files.Add(f);
        }));
        var reorder = new DockPanel();
        // The side panel is docked first, so the list, added last, fills the remaining width.
        DockPanel.SetDock(side, Dock.Right);
        reorder.Children.Add(side);
        reorder.Children.Add(List);
        panel.Children.Add(reorder);
        Options = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(Options);

        Status = Text("", true, 10);
        panel.Children.Add(Status);

        _go = MakeButton(goText, async (_, _) => await GoAsync());
        panel.Children.Add(ButtonRow(_go,
            MakeButton(L.T("Schliessen"), (_, _) => Close(), accent: false, isDefault: false, isCancel: true)));
        Content = panel;
    }

    private static FrameworkElementFactory NameTemplate()
    {
        var t = new FrameworkElementFactory(typeof(TextBlock));
        t.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding
        {
            Converter = new FileNameConverter(),
        });
        return t;
    }

    private static Button SideButton(string text, RoutedEventHandler click)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 0, 4), MinWidth = 100 };
        b.Click += click;
        return b;
    }

    private void MoveSel(int dir)
    {
        // Only the primary selected item moves, even when several are selected.
        // The index, not the name, finds it, since the same file may be listed twice.
        if (List.SelectedItem is not string) return;
        int i = List.SelectedIndex, j = i + dir;
        // Moving past either end does nothing: with the item at index 0, a move by -1 gives j = -1 and
        // returns.
        if (j < 0 || j >= Files.Count) return;
        Files.Move(i, j);
        // Selecting the moved item again keeps it highlighted, so repeated clicks keep moving the
        // same file.
        List.SelectedIndex = j;
    }

    /// <summary>Asks for the target file (varies per dialog).</summary>
    protected abstract string? AskTarget();

    /// <summary>Does the actual work.</summary>
    protected abstract void Produce(List<SKBitmap> images, string target);

    private async Task GoAsync()
    {
        if (Files.Count == 0) { Status.Text = L.T("Keine Bilder gewählt."); return; }
        var target = AskTarget();
        if (target == null) return;
        // Disabling the button stops a second run from starting while this one is in progress.
        _go.IsEnabled = false;
        // The work uses this snapshot, so edits to the list during the run do not change what is
        // loaded.
        var files = Files.ToList();
        var images = new List<SKBitmap>();
        try
        {
            Status.Text = L.T("Lädt Bilder …");
            var failed = new List<string>();
            // A file that fails to load is skipped and remembered by name, so one bad file does
            // not stop the others.
            await Task.Run(() =>
            {
                foreach (var f in files)
                {
                    try { images.Add(ImageLoader.Load(f)); }
                    catch { failed.Add(Path.GetFileName(f)); }
                }
            });
            // This return still runs the finally block, which enables the button again.
            if (images.Count == 0) { Status.Text = L.T("Keines der Bilder konnte geladen werden."); return; }
            Status.Text = L.T("Erstellt …");
            // Produce runs off the UI thread, which is why subclasses read their controls in
            // AskTarget and use only the stored fields here.
            await Task.Run(() => Produce(images, target));
            Status.Text = L.F("Gespeichert: {0}", target) + (failed.Count > 0
                ? L.F("\nÜbersprungen (nicht lesbar): {0}", string.Join(", ", failed)) : "");
            CaptureService.ShowInExplorer(target);
        }
        catch (Exception ex) { Status.Text = L.T("Fehler: ") + ex.Message; }
        finally
        {
            // The bitmaps are disposed on success, on error and on early return alike.
            foreach (var i in images) i.Dispose();
            _go.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each supported extension gets a leading "*", so ".png" becomes "*.png", and all of them are
    /// joined with ";" into one filter entry.
    /// </summary>
    public static string? ImageFilter => "Bilder|" +
        string.Join(";", SupportedFormats.All.Select(e => "*" + e)) + L.T("|Alle Dateien|*.*");
    public static List<string>? ChooseFiles(Window owner, string title)
    {
        var d = new OpenFileDialog
        {
            Title = title, Multiselect = true, Filter = ImageFilter,
        };
        return d.ShowDialog(owner) == true ? d.FileNames.ToList() : null;
    }

    /// <summary>Folder of the first image — the default for output files.</summary>
    protected string Folder => Files.Count > 0 ? Path.GetDirectoryName(Files[0]) ?? "" : "";

    private sealed class FileNameConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            => Path.GetFileName(value as string ?? "");
        /// <summary>
        /// The name column is display only, so converting back is never needed.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }
}

/// <summary>Several images → one PDF.</summary>
public sealed class PdfDialog : MultiImageDialog
{
    private readonly ComboBox _size;

    public static void ChooseAndShow(Window owner)
    {
        var files = ChooseFiles(owner, L.T("Bilder für das PDF wählen"));
        if (files is { Count: > 0 }) new PdfDialog(files).Show();
    }

    public PdfDialog(IEnumerable<string> files)
        : base(L.T("Bilder als PDF speichern"), files, L.T("PDF erstellen …"))
    {
        _size = Ui.Combo(new[] {
            L.T("A4, Ausrichtung je Bild"), L.T("A4 hoch"), L.T("A4 quer"), L.T("Seite = Bildgrösse"),
        }, 0);
        var g = Ui.FormGrid();
        Ui.Row(g, L.T("Seitengrösse"), _size);
        Options.Children.Add(g);
    }

    private PdfPageSize _chosen;
    protected override string? AskTarget()
    {
        // The selected combo index picks the page size; index 0, or no selection at -1, falls to
        // A4Auto.
        _chosen = _size.SelectedIndex switch
        {
            1 => PdfPageSize.A4Portrait,
            2 => PdfPageSize.A4Landscape,
            3 => PdfPageSize.ImageSize,
            _ => PdfPageSize.A4Auto,
        };

        var d = new SaveFileDialog
        {
            Filter = "PDF-Dokument|*.pdf",
            FileName = "Bilder.pdf",
            InitialDirectory = Folder,
            OverwritePrompt = true,
        };
        return d.ShowDialog(this) == true ? d.FileName : null;
    }

    protected override void Produce(List<SKBitmap> images, string target)
        => CaptureOutputs.SavePdf(images, target, _chosen, true, Path.GetFileNameWithoutExtension(target));
}

/// <summary>Several images → one, side by side or underneath each other.</summary>
public sealed class JoinDialog : MultiImageDialog
{
    private readonly ComboBox _dir, _align;
    private readonly CheckBox _match;
    private readonly TextBox _spacing, _color;

    public static void ChooseAndShow(Window owner)
    {
        var files = ChooseFiles(owner, L.T("Bilder zum Zusammenfügen wählen"));
        if (files is { Count: > 0 }) new JoinDialog(files).Show();
    }

    public JoinDialog(IEnumerable<string> files)
        : base(L.T("Bilder zusammenfügen"), files, L.T("Zusammenfügen …"))
    {
        _dir = Ui.Combo(new[] { L.T("Nebeneinander"), L.T("Untereinander") }, 0);
        _align = Ui.Combo(new[] { L.T("Oben / links"), L.T("Mitte"), L.T("Unten / rechts") }, 1);
        _match = new CheckBox { Content = L.T("Auf gleiche Höhe bzw. Breite skalieren"), IsChecked = true };
        _spacing = new TextBox { Text = "0", Width = 80, HorizontalAlignment = HorizontalAlignment.Left };
        _color = new TextBox { Text = "#FFFFFF", Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        var g = Ui.FormGrid();
        Ui.Row(g, L.T("Anordnung"), _dir);
        Ui.Row(g, L.T("Ausrichtung"), _align);
        Ui.Row(g, "", _match);
        Ui.Row(g, L.T("Abstand (px)"), _spacing);
        Ui.Row(g, L.T("Hintergrund"), _color);
        Options.Children.Add(g);
    }

    private JoinDirection _d;
    private JoinAlign _a;
    private bool _m;
    private int _sp;
    private SKColor _bg;
    protected override string? AskTarget()
    {
        // The combo index is cast straight to the enum, so the order of the items must follow the
        // enum's value order.
        _d = (JoinDirection)_dir.SelectedIndex;
        _a = (JoinAlign)_align.SelectedIndex;
        _m = _match.IsChecked == true;
        // Text that is not a number gives 0, and other values are clamped: "5000" becomes 1000 and
        // "-3" becomes 0.
        _sp = int.TryParse(_spacing.Text, out var s) ? Math.Clamp(s, 0, 1000) : 0;
        // An unreadable colour text falls back to white.
        _bg = SKColor.TryParse(_color.Text, out var c) ? c : SKColors.White;

        var d = new SaveFileDialog
        {
            Filter = "PNG|*.png|JPEG|*.jpg|WebP|*.webp",
            FileName = L.T("Zusammengefügt.png"),
            InitialDirectory = Folder,
            OverwritePrompt = true,
        };
        return d.ShowDialog(this) == true ? d.FileName : null;
    }

    protected override void Produce(List<SKBitmap> images, string target)
    {
        // Only the combined bitmap is disposed here; the base dialog disposes the input images.
        using var combined = ImageJoiner.Join(images, _d, _sp, _bg, _a, _m);
        // The format follows the extension of the chosen name, so the save dialog's filter matters
        // only through that name.
        var format = CaptureOutputs.FormatFromExtension(target);
        CaptureOutputs.SaveImage(combined, target, format, 90, true);
    }
}
