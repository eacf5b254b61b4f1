/*
 * Lists every OutputFormat with its display name for the format box, and raises Changed whenever a
 * binding inside the control writes a value back to its source.
 */
using System.Windows.Controls;
using GalleRex.Core.Export;

namespace GalleRex.App.Controls;

/// <summary>One export variant's editable settings; raises <see cref="Changed"/> whenever a bound value is written back.</summary>
public partial class VariantEditor : UserControl
{
    public event EventHandler? Changed;

    public VariantEditor()
    {
        InitializeComponent();
        // Because SelectedValuePath is Key, the selected value is the enum itself, while the
        // display name is shown.
        FormatCombo.ItemsSource = Enum.GetValues<OutputFormat>().Select(f => new KeyValuePair<OutputFormat, string>(f, OutputFormatInfo.DisplayName(f))).ToList();
        AspectCombo.ItemsSource = new[] { "", "1:1", "4:3", "3:2", "16:9", "9:16" };
    }

    private void OnSourceUpdated(object? sender, System.Windows.Data.DataTransferEventArgs e) => Changed?.Invoke(this, EventArgs.Empty);
}
