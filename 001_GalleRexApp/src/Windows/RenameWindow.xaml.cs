/*
 * Previews and runs a rename of the given file paths. Every input change, including the resolve
 * checkbox, calls Update. Update builds RenameOptions from the form, asks BatchRename.Plan for a
 * plan, and shows each item as a Row with status text and colour plus a summary line. Apply_Click
 * executes exactly that last plan and keeps the results for the caller.
 */
using GalleRex.Core.Files;
using GalleRex.Core.Localization;
using System.Windows;
using System.Windows.Media;

namespace GalleRex.App.Windows;

/// <summary>
/// Dialog zum (Stapel-)Umbenennen von Dateien. Muster mit Zählern,
/// Suchen/Ersetzen, Validierung und Live-Vorschau.
/// </summary>
public partial class RenameWindow : Window
{
    private readonly List<string> _files;
    /// <summary>
    /// Last plan computed by Update; Apply_Click executes it unchanged.
    /// </summary>
    private List<RenameItem> _plan = new();

    /// <summary>
    /// Filled only by Apply_Click, so it stays empty when the dialog is cancelled.
    /// </summary>
    public List<FileOpResult> Results { get; private set; } = new();

    /// <summary>
    /// files must hold at least one path, since the default pattern reads files[0].
    /// </summary>
    public RenameWindow(List<string> files)
    {
        InitializeComponent();
        _files = files;
        Title = files.Count == 1 ? L.T("Umbenennen") : L.F("Stapelumbenennung – {0} Dateien", files.Count);

        // Sinnvoller Vorgabewert: Basisname (bei Stapel z. B. «Bild_###»).
        if (files.Count > 1)
        {
            // Trailing digits, underscores, hyphens and spaces are stripped: IMG_0042 gives IMG
            // and the pattern IMG_###. A name made only of such characters falls back to Bild_###.
            var b = Path.GetFileNameWithoutExtension(files[0]).TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '_', '-', ' ');
            PatternBox.Text = b.Length > 0 ? b + "_###" : "Bild_###";
        }
        else
        {
            PatternBox.Text = Path.GetFileNameWithoutExtension(files[0]);
        }

        // The first preview is built here, because Update does nothing before the window has
        // loaded.
        Loaded += (_, _) =>
        {
            PatternBox.Focus();
            PatternBox.SelectAll();
            Update();
        };
    }

    private void Input_Changed(object sender, RoutedEventArgs e) => Update();

    private void Update()
    {
        // Input events already fire while the XAML defaults and the default pattern are set; this
        // guard skips them until Loaded.
        if (!IsLoaded)
            return;

        // An unparsable start becomes 0, and an unparsable step falls back to 1.
        int.TryParse(StartBox.Text, out var start);
        if (!int.TryParse(StepBox.Text, out var step))
            step = 1;

        var options = new RenameOptions
        {
            Pattern = PatternBox.Text,
            Start = start,
            Step = step,
            ExtensionCase = (ExtensionCase)Math.Max(0, ExtCombo.SelectedIndex),
            Find = FindBox.Text,
            Replace = ReplaceBox.Text
        };
        _plan = BatchRename.Plan(_files, options, null);

        // FindResource throws if a brush key is not found in the reachable resources.
        var okBrush = (Brush)FindResource("Ok");
        var warnBrush = (Brush)FindResource("Warn");
        var errBrush = (Brush)FindResource("Error");
        var subBrush = (Brush)FindResource("SubText");
        var resolve = ResolveBox.IsChecked == true;

        Grid.ItemsSource = _plan.Select(p =>
        {
            var oldName = Path.GetFileName(p.Source);
            var newName = p.NewName;
            var text = p.Status switch
            {
                RenameStatus.Ok => "OK",
                RenameStatus.Unchanged => L.T("unverändert"),
                RenameStatus.Conflict => (resolve ? L.T("Konflikt → Suffix: ") : L.T("Konflikt → auslassen: ")) + p.Message,
                _ => p.Message
            };
            var brush = p.Status switch
            {
                RenameStatus.Ok => okBrush,
                RenameStatus.Unchanged => subBrush,
                RenameStatus.Conflict => warnBrush,
                _ => errBrush
            };
            return new Row(oldName, newName, text, brush);
        }).ToList();

        var renames = _plan.Count(p => p.Status == RenameStatus.Ok);
        var conflicts = _plan.Count(p => p.Status == RenameStatus.Conflict);
        var invalid = _plan.Count(p => p.Status == RenameStatus.Invalid);
        Summary.Text = L.F("{0} werden umbenannt", renames)
            + (conflicts > 0 ? L.F(", {0} Konflikt(e)", conflicts) : "")
            + (invalid > 0 ? L.F(", {0} ungültig", invalid) : "");
        Summary.Foreground = conflicts + invalid > 0 ? warnBrush : (Brush)FindResource("Text");

        // Apply is possible when some file gets a clean new name, or when conflicts exist and are
        // to be resolved.
        ApplyButton.IsEnabled = renames > 0 || (resolve && conflicts > 0);
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // ResolveBox is read again here, but the plan itself is not recomputed.
        Results = BatchRename.Execute(_plan, ResolveBox.IsChecked == true, App.Metadata);
        DialogResult = true;
    }

    /// <summary>
    /// Display row for the DataGrid; its property names must match the XAML bindings.
    /// </summary>
    public sealed record Row(string OldName, string NewName, string StatusText, System.Windows.Media.Brush StatusBrush);
}
