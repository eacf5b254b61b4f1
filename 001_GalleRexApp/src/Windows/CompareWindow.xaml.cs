/*
 * Shows two images side by side: they load one after the other from App.Previews and are then both
 * fitted. While the sync box is checked, each view change in one ZoomImage is copied to the other,
 * with the zoom scaled by the ratio of their pixel widths, and the _syncing flag stops the copy
 * from echoing back. Keyboard zoom and pan act on view A, and sync carries them to B.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalleRex.Core.Export;
using GalleRex.Core.Files;
using GalleRex.Core.Localization;

namespace GalleRex.App.Windows;

/// <summary>Side by side A/B view of two files with optional synchronized zoom.</summary>
public partial class CompareWindow : Window
{
    private string _a, _b;
    /// <summary>
    /// Set while one view is being updated from the other, so the other's ViewChanged handler does
    /// not sync back.
    /// </summary>
    private bool _syncing;
    /// <summary>Raised by each LoadBoth, so a load that a newer one (a swap) replaced shows nothing.</summary>
    private int _load;

    public CompareWindow(string a, string b)
    {
        InitializeComponent();
        _a = a; _b = b;
        ViewA.ViewChanged += (_, _) => Sync(ViewA, ViewB);
        ViewB.ViewChanged += (_, _) => Sync(ViewB, ViewA);
        PreviewKeyDown += OnKey;
        Loaded += (_, _) => LoadBoth();
    }

    private async void LoadBoth()
    {
        // The paths are read once, so a swap during the first load does not change the second.
        var (a, b) = (_a, _b);
        int req = ++_load;
        Func<bool> current = () => req == _load;
        Title = L.F("Vergleichen – {0}  ↔  {1}", Path.GetFileName(a), Path.GetFileName(b));
        await LoadOne(a, ViewA, InfoA, MsgA, current);
        await LoadOne(b, ViewB, InfoB, MsgB, current);
        // Both views are fitted only after both loads, including a failed one.
        if (current()) { ViewA.Fit(); ViewB.Fit(); }
    }

    /// <summary>
    /// Errors never leave this method. On failure the view is cleared, the info line shows only the
    /// file name and the message overlay shows the error, so the second file still loads. A load
    /// that is no longer current leaves the view alone.
    /// </summary>
    private static async Task LoadOne(string path, Controls.ZoomImage view, TextBlock info, TextBlock msg, Func<bool> current)
    {
        msg.Text = "";
        try
        {
            var src = await App.Previews.GetAsync(path);
            if (!current()) return;
            view.Source = src;
            var fi = new FileInfo(path);
            info.Text = $"{Path.GetFileName(path)}   ·   {src.PixelWidth} × {src.PixelHeight} px   ·   {ExportResult.FormatBytes(fi.Length)}   ·   {fi.LastWriteTime:dd.MM.yyyy HH:mm}";
        }
        catch (Exception ex)
        {
            if (!current()) return;
            view.Source = null;
            info.Text = Path.GetFileName(path);
            msg.Text = L.T("Bild kann nicht angezeigt werden:\n") + ex.Message;
        }
    }

    private void Sync(Controls.ZoomImage from, Controls.ZoomImage to)
    {
        if (_syncing || SyncBox.IsChecked != true || from.Source == null || to.Source == null) return;
        _syncing = true;
        try
        {
            var st = from.GetViewState();
            // Scaling by the width ratio gives both images the same displayed width. For example,
            // zoom 1.0 on a 4000 px image against a 2000 px image gives B a zoom of 2.0. Max
            // avoids dividing by a zero width.
            double zoom = st.Zoom * from.PixelSize.Width / Math.Max(1, to.PixelSize.Width);
            to.ApplyViewState(st with { Zoom = zoom });
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Checking the box aligns B to A at once.
    /// </summary>
    private void SyncBox_Click(object sender, RoutedEventArgs e) => Sync(ViewA, ViewB);
    private void Fit_Click(object sender, RoutedEventArgs e) { ViewA.Fit(); ViewB.Fit(); }
    /// <summary>
    /// B is set on its own only when sync is off; otherwise it is left to the sync path.
    /// </summary>
    private void Actual_Click(object sender, RoutedEventArgs e) { ViewA.ActualSize(); if (SyncBox.IsChecked != true) ViewB.ActualSize(); }
    /// <summary>
    /// Swapping the paths and reloading also updates the title and the info lines.
    /// </summary>
    private void Swap_Click(object sender, RoutedEventArgs e) { (_a, _b) = (_b, _a); LoadBoth(); }

    private void OnKey(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.D0: case Key.NumPad0: Fit_Click(sender, e); break;
            case Key.D1: case Key.NumPad1: Actual_Click(sender, e); break;
            // S toggles the box and applies the sync right away, like clicking it.
            case Key.S: SyncBox.IsChecked = SyncBox.IsChecked != true; Sync(ViewA, ViewB); break;
            case Key.T: Swap_Click(sender, e); break;
            case Key.Add: case Key.OemPlus: ViewA.ZoomBy(1.25); break;
            case Key.Subtract: case Key.OemMinus: ViewA.ZoomBy(0.8); break;
            case Key.Left when ctrl: ViewA.PanStep(-1, 0); break;
            case Key.Right when ctrl: ViewA.PanStep(1, 0); break;
            case Key.Up when ctrl: ViewA.PanStep(0, -1); break;
            case Key.Down when ctrl: ViewA.PanStep(0, 1); break;
            // Other keys stay unhandled, so they still reach the controls.
            default: return;
        }
        e.Handled = true;
    }
}
