/*
 * Runs the export dialog for one loaded picture. A chosen profile is cloned into a working
 * session, and each of its variants becomes a VariantTab that holds its own crop, render result
 * and version counter. Crop and editor changes mark tabs dirty, which restarts a 220 ms debounce
 * timer. When the timer fires, RenderDirty renders the dirty tabs in the background, current tab
 * first, and discards any result whose tab changed in the meantime. ShowResult mirrors the
 * selected tab's state in the side panel, and Export waits for pending renders, checks size limits
 * and file conflicts, and writes each tab's encoded bytes to its target path.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalleRex.App.Controls;
using GalleRex.App.Services;
using GalleRex.Core.Export;
using GalleRex.Core.Files;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.App.Windows;

public sealed partial class ExportWindow : Window
{
    /// <summary>
    /// The decoded picture that every render reads from; the Closed handler disposes it only when
    /// _ownsSource is set.
    /// </summary>
    private readonly SKBitmap _source;
    private readonly string _sourcePath;
    private readonly bool _ownsSource;
    /// <summary>
    /// Working copy of the selected profile; edits in the variant editor change this clone, never
    /// the stored profile.
    /// </summary>
    private ExportProfile _session = new();
    /// <summary>
    /// Stored profile the session was cloned from, or null for a quick profile; it gates saving
    /// back into a profile and remembering the last profile.
    /// </summary>
    private ExportProfile? _original;
    private List<VariantTab> _tabs = [];
    /// <summary>
    /// Tabs whose result is stale; a tab leaves the set only when a render finishes for its latest
    /// version, which is what IsRendering and Export poll.
    /// </summary>
    private readonly HashSet<VariantTab> _dirty = [];
    private VariantTab? _current;
    /// <summary>
    /// Debounce timer: every MarkDirty restarts it, so rendering begins only after 220 ms without
    /// further changes.
    /// </summary>
    private readonly DispatcherTimer _renderTimer = new() { Interval = TimeSpan.FromMilliseconds(220) };
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Aspect last pushed to the crop overlay, compared in VariantEditor_Changed so the crop is
    /// refitted only when the aspect really changes.
    /// </summary>
    private double? _lastAspect;
    /// <summary>
    /// Set while the editor's DataContext is swapped, so change events raised by rebinding are
    /// ignored.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Most recent background render, awaited on close before the source bitmap is disposed.
    /// </summary>
    private Task _lastTask = Task.CompletedTask;

    public static void ShowFor(Window owner, string path)
    {
        // Loads with a wait cursor; on failure the cursor is reset before the warning so the
        // message box doesn't show it, and finally resets it on the success path.
        Mouse.OverrideCursor = Cursors.Wait;
        SKBitmap source;
        try { source = ImageLoader.Load(path); }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show(owner, L.F("Bild kann nicht geladen werden:\n{0}", ex.Message), L.T("Exportieren"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        finally { Mouse.OverrideCursor = null; }
        // ownsSource true hands the bitmap to the window, which disposes it after closing.
        new ExportWindow(source, path, ownsSource: true) { Owner = owner }.ShowDialog();
    }

    public ExportWindow(SKBitmap source, string sourcePath, bool ownsSource, string? note = null)
    {
        // Selecting a profile in FillProfiles raises ProfileCombo_SelectionChanged, so the tabs
        // exist before the window is shown.
        InitializeComponent();
        _source = source;
        _sourcePath = sourcePath;
        _ownsSource = ownsSource;
        Title = L.F("Exportieren – {0}{1}  ·  {2} × {3} px",
                    Path.GetFileName(sourcePath), note is null ? "" : " (" + note + ")", source.Width, source.Height);

        Canvas.Source = source.ToBitmapSource();
        Crop.Target = Canvas;
        // While dragging, only the crop and its text are updated; the committed rect also snaps to
        // the aspect and starts a render.
        Crop.RectChanged += (_, _) => OnCropChanged(commit: false);
        Crop.RectCommitted += (_, _) => OnCropChanged(commit: true);
        // The timer is one-shot: it stops on its first tick, then renders everything marked so
        // far.
        _renderTimer.Tick += (_, _) => { _renderTimer.Stop(); RenderDirty(); };
        FillProfiles();

        PreviewKeyDown += OnKey;
        // Stops a waiting render, cancels pending rendering and awaits the last background task so
        // the bitmap isn't disposed while a render still reads it; that task's exceptions are
        // ignored because the window is already closed.
        Closed += async (_, _) =>
        {
            _renderTimer.Stop();
            _cts?.Cancel();
            try { await _lastTask; } catch { }
            if (_ownsSource) _source.Dispose();
        };
        // Fitting needs the laid-out size, so it waits for Loaded.
        Loaded += (_, _) => { Canvas.Fit(); Crop.Focus(); };
    }

    private void FillProfiles(Guid? select = null)
    {
        // Stored profiles come first, then two quick profiles that are built fresh on every call
        // and never saved.
        var items = new List<ProfileOption>();
        foreach (var p in App.Profiles)
            items.Add(new ProfileOption(p.Name, p, false));
        items.Add(new ProfileOption(L.T("Schnellexport – PNG"), new ExportProfile
        {
            Name = "Schnellexport PNG",
            Variants = [new ExportVariant { Name = "PNG", Format = OutputFormat.Png }]
        }, true));
        items.Add(new ProfileOption(L.T("Schnellexport – WebP"), new ExportProfile
        {
            Name = "Schnellexport WebP",
            Variants = [new ExportVariant { Name = "WebP", Format = OutputFormat.WebpLossy, Quality = 85 }]
        }, true));
        ProfileCombo.ItemsSource = items;
        var id = select ?? App.Settings.LastProfileId;
        // Picks the stored profile whose Id is select, otherwise the last used one, otherwise the
        // first item; quick entries are excluded from the Id match, so with no stored profiles
        // items[0] is the PNG quick export.
        ProfileCombo.SelectedItem = items.FirstOrDefault(o => !o.IsQuick && o.Profile.Id == id) ?? items[0];
    }

    /// <summary>Testhilfe: wählt ein Profil nach Name aus.</summary>
    public void SelectProfile(string name)
    {
        // Matches by name, quick entries included; with no match the selection stays as it is.
        if (ProfileCombo.ItemsSource is IEnumerable<ProfileOption> list &&
            list.FirstOrDefault(o => o.Profile.Name == name) is { } opt)
            ProfileCombo.SelectedItem = opt;
    }

    /// <summary>
    /// Rebuilds the whole session: clones the chosen profile, creates one tab per variant with its
    /// default crop, marks every tab dirty so each gets rendered, and selects the first tab, which
    /// sets _current through VariantTabs_SelectionChanged.
    /// </summary>
    private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not ProfileOption opt) return;
        // Quick profiles have no stored counterpart, so saving into them is disabled.
        _original = opt.IsQuick ? null : opt.Profile;
        _session = opt.Profile.Clone();
        ProfileNotes.Text = _session.Notes;
        SaveToProfileButton.IsEnabled = _original is not null;
        // A folder stored with environment variables is shown expanded; an empty box leaves the
        // folder choice to ExportNaming.
        FolderBox.Text = string.IsNullOrWhiteSpace(_session.TargetFolder)
            ? "" : Environment.ExpandEnvironmentVariables(_session.TargetFolder);

        // Index keeps the variant's position so SaveToProfile_Click can write it back to the same
        // slot.
        _tabs = [.. _session.Variants.Select((v, i) => new VariantTab
        {
            Variant = v, Index = i,
            Crop = ExportEngine.DefaultCrop(_source.Width, _source.Height, v)
        })];
        // Dirty entries of the previous profile's tabs are dropped so they no longer hold up
        // IsRendering or Export.
        _dirty.Clear();
        foreach (var t in _tabs) MarkDirty(t);
        VariantTabs.ItemsSource = _tabs;
        VariantTabs.SelectedIndex = 0;
        ExportAllButton.Content = _tabs.Count > 1
            ? L.F("Alle {0} Varianten exportieren", _tabs.Count) : L.T("Exportieren");
        ExportOneButton.Visibility = _tabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ExportStatus.Text = "";
        UpdateFileNames();
    }

    private void VariantTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Binds the editor with _loading set so binding-triggered change events are ignored, then
        // moves the overlay to the tab's aspect and crop.
        if (VariantTabs.SelectedItem is not VariantTab tab) return;
        _current = tab;
        _loading = true;
        VariantEditor.DataContext = tab.Variant;
        _loading = false;
        // Seeding _lastAspect here keeps VariantEditor_Changed from refitting a crop just because
        // a different tab was selected.
        _lastAspect = tab.Variant.EffectiveAspect;
        Crop.Aspect = _lastAspect;
        Crop.CropRect = ToRect(tab.Crop);
        Crop.Focus();
        ShowResult();
    }

    /// <summary>Testhilfe.</summary>
    public void SelectVariant(int index)
    {
        if (index >= 0 && index < _tabs.Count) VariantTabs.SelectedIndex = index;
    }

    /// <summary>Testhilfe.</summary>
    public void SetCrop(SKRectI rect)
    {
        if (_current is null) return;
        // The requested rect is adjusted to the variant's aspect and kept inside the source before
        // it is stored and rendered.
        _current.Crop = CropMath.FitAspect(rect, _current.Variant.EffectiveAspect, _source.Width, _source.Height);
        Crop.CropRect = ToRect(_current.Crop);
        MarkDirty(_current);
        ShowResult();
    }

    /// <summary>Testhilfe: gibt es noch ausstehende Berechnungen?</summary>
    public bool IsRendering => _dirty.Count > 0;

    /// <summary>
    /// Converts between WPF's (x, y, width, height) rect and Skia's integer (left, top, right,
    /// bottom) rect; ToSk rounds each edge, so Left 10.4 and Right 209.6 become 10 and 210, a width
    /// of 200.
    /// </summary>
    private static Rect ToRect(SKRectI r) => new(r.Left, r.Top, r.Width, r.Height);
    private static SKRectI ToSk(Rect r) => new((int)Math.Round(r.Left), (int)Math.Round(r.Top),
                                               (int)Math.Round(r.Right), (int)Math.Round(r.Bottom));

    /// <summary>
    /// Called for drags (commit false) and for releases (commit true); every call clamps the
    /// overlay rect into the image, but only a commit snaps to the aspect and marks the tab dirty,
    /// so dragging starts no renders.
    /// </summary>
    private void OnCropChanged(bool commit)
    {
        if (_current is null) return;
        _current.Crop = CropMath.Clamp(ToSk(Crop.CropRect), _source.Width, _source.Height);
        if (commit)
        {
            // Mit Seitenverhältnis → einpassen
            if (_current.Variant.EffectiveAspect is { } ar && ar > 0)
            {
                // The fitted rect is written back to the overlay so its handles match the snapped
                // crop.
                _current.Crop = CropMath.FitAspect(_current.Crop, _current.Variant.EffectiveAspect,
                                                   _source.Width, _source.Height);
                Crop.CropRect = ToRect(_current.Crop);
            }
        }
        UpdateCropText();
        if (commit) MarkDirty(_current);
    }

    private void VariantEditor_Changed(object sender, EventArgs e)
    {
        // Edits raised while the editor is being rebound, or with no tab selected, are ignored.
        if (_loading || _current is null) return;
        var aspect = _current.Variant.EffectiveAspect;
        if (aspect != _lastAspect)
        {
            _lastAspect = aspect;
            Crop.Aspect = aspect;
            // A null or non-positive aspect means free cropping, so the current crop is kept as it
            // is.
            _current.Crop = aspect is > 0
                ? CropMath.FitAspect(_current.Crop, aspect, _source.Width, _source.Height)
                : _current.Crop;
            Crop.CropRect = ToRect(_current.Crop);
        }
        _current.Refresh();
        MarkDirty(_current);
        // File names are refreshed because the target path is built from the variant.
        UpdateFileNames();
    }

    /// <summary>
    /// Bumping Version makes a render already running for this tab discard its result; clearing
    /// Result shows the pending state, and restarting the timer delays rendering until 220 ms after
    /// the last change.
    /// </summary>
    private void MarkDirty(VariantTab tab)
    {
        tab.Version++;
        tab.Result = null;
        tab.Error = null;
        tab.Refresh();
        _dirty.Add(tab);
        if (ReferenceEquals(tab, _current)) ShowResult();
        _renderTimer.Stop();
        _renderTimer.Start();
    }

    /// <summary>
    /// Cancels the previous pass, then snapshots the dirty tabs, current tab first, each with its
    /// version, a cloned variant and its crop, so edits made during rendering can't change the
    /// inputs. Tabs are rendered one at a time on the thread pool, and results are stored on the UI
    /// thread after each await.
    /// </summary>
    private async void RenderDirty()
    {
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        var jobs = _dirty.OrderBy(t => ReferenceEquals(t, _current) ? 0 : 1)
                         .Select(t => (tab: t, version: t.Version, variant: t.Variant.Clone(), crop: t.Crop))
                         .ToList();
        foreach (var (tab, version, variant, crop) in jobs)
        {
            // A newer pass cancelled this one and takes over the remaining dirty tabs.
            if (cts.IsCancellationRequested) return;
            ExportResult? result = null;
            string? error = null;
            var task = Task.Run(() => ExportEngine.Render(_source, variant, crop, cts.Token), cts.Token);
            _lastTask = task;
            // Cancellation ends the whole pass; any other exception becomes the tab's error text
            // and counts as a finished render.
            try { result = await task; }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { error = ex.Message; }
            // The tab changed while rendering; it stays dirty and this result is dropped, since
            // MarkDirty already scheduled a newer pass.
            if (tab.Version != version) continue;
            tab.Result = result;
            tab.Error = error;
            _dirty.Remove(tab);
            tab.Refresh();
            if (ReferenceEquals(tab, _current)) ShowResult();
        }
    }

    private void UpdateCropText()
    {
        if (_current is null) return;
        var c = _current.Crop;
        CropText.Text = L.F("{0} × {1} px bei {2}, {3}  ({4})", c.Width, c.Height, c.Left, c.Top,
                                     CropMath.FormatRatio(c.Width, c.Height));
    }

    /// <summary>
    /// Fills the result panel for the current tab in one of three states: error, pending with the
    /// planned output size, or finished with size, limit, quality, notes and preview.
    /// </summary>
    private void ShowResult()
    {
        UpdateCropText();
        var tab = _current;
        if (tab is null) return;
        ResultTitle.Text = _tabs.Count > 1 ? L.F("Ergebnis «{0}»", tab.Name) : L.T("Ergebnis");
        var ok = (Brush)FindResource("Ok");
        var warn = (Brush)FindResource("Warn");
        // Hidden first and shown again only when the size limit was missed and a smaller size was
        // suggested.
        SuggestButton.Visibility = Visibility.Collapsed;

        if (tab.Error is not null)
        {
            OutputText.Text = SizeText.Text = QualityText.Text = "–";
            StatusText.Foreground = (Brush)FindResource("Error");
            StatusText.Text = L.T("Fehler: ") + tab.Error;
            OutputPreview.Source = null;
            return;
        }
        var r = tab.Result;
        if (r is null)
        {
            // While pending, the output size is planned from the crop and variant alone, without
            // rendering.
            var size = ExportEngine.PlanSize(tab.Crop.Width, tab.Crop.Height, tab.Variant);
            OutputText.Text = $"{size.Width} × {size.Height} px";
            SizeText.Text = L.T("wird berechnet …");
            SizeText.Foreground = (Brush)FindResource("SubText");
            QualityText.Text = "";
            StatusText.Text = "";
            OutputPreview.Source = null;
            return;
        }
        OutputText.Text = $"{r.Width} × {r.Height} px  ·  {OutputFormatInfo.DisplayName(r.Format)}";
        SizeText.Text = ExportResult.FormatBytes(r.Data.Length) +
                        (r.MaxBytes is { } mb ? L.F("   (Grenze {0})", ExportResult.FormatBytes(mb)) : "");
        SizeText.Foreground = r.SizeTargetMet ? ok : warn;
        // A null QualityUsed is shown with the lossless label.
        QualityText.Text = r.QualityUsed is { } q ? q.ToString() : L.T("verlustfrei");
        StatusText.Foreground = r.SizeTargetMet ? ok : warn;
        StatusText.Text = r.SizeTargetMet ? L.T("✓ Ziel erreicht") + (r.Notes.Count > 0 ? " · " + string.Join(" · ", r.Notes) : "")
                                             : "✗ " + r.StatusText;
        if (!r.SizeTargetMet && r.SuggestedSize is { } suggest)
        {
            SuggestButton.Content =
                L.F("Kleinere Auflösung verwenden: {0} × {1} px", suggest.Width, suggest.Height);
            SuggestButton.Tag = suggest;
            SuggestButton.Visibility = Visibility.Visible;
        }
        // The preview is decoded from the encoded bytes, so it shows exactly the data Export would
        // write.
        OutputPreview.Source = BitmapConvert.FromEncoded(r.Data);
    }

    private void Suggest_Click(object sender, RoutedEventArgs e)
    {
        // Applies the suggested size as the current variant's maximum width and height; only the
        // session clone changes.
        if (_current is null || SuggestButton.Tag is not SKSizeI s) return;
        _current.Variant.MaxWidth = s.Width;
        _current.Variant.MaxHeight = s.Height;
        // Resetting the DataContext to null and back makes the editor read the changed values
        // again.
        VariantEditor.DataContext = null;
        VariantEditor.DataContext = _current.Variant;
        _current.Refresh();
        MarkDirty(_current);
        ExportStatus.Text = L.F("Max. Abmessungen für diesen Export auf {0} × {1} gesetzt.", s.Width, s.Height);
    }

    /// <summary>
    /// Trimmed folder text, or null when the box is blank so the naming falls back to the profile's
    /// or a default folder.
    /// </summary>
    private string? FolderOverride => string.IsNullOrWhiteSpace(FolderBox.Text) ? null : FolderBox.Text.Trim();

    private string TargetFor(VariantTab t) =>
        ExportNaming.TargetPath(_sourcePath, _session, t.Variant, FolderOverride);

    /// <summary>
    /// Shows only the first tab's folder, then each variant's file name, flagging files that
    /// already exist.
    /// </summary>
    private void UpdateFileNames()
    {
        if (_tabs.Count == 0) return;
        var dir = Path.GetDirectoryName(TargetFor(_tabs[0]));
        FileNames.Text = "→ " + dir + "\n" + string.Join("\n", _tabs.Select(t =>
        {
            var p = TargetFor(t);
            return "   " + Path.GetFileName(p) + (File.Exists(p) ? L.T("  (existiert bereits)") : "");
        }));
    }

    private void FolderBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateFileNames();

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = L.T("Zielordner"),
            InitialDirectory = FolderOverride ?? App.Settings.LastExportFolder
                               ?? Path.GetDirectoryName(_sourcePath) ?? ""
        };
        if (dialog.ShowDialog(this) == true) FolderBox.Text = dialog.FolderName;
    }

    private async void ExportOne_Click(object sender, RoutedEventArgs e)
    {
        if (_current is not null)
            await Export([_current]);
    }

    private async void ExportAll_Click(object sender, RoutedEventArgs e) => await Export(_tabs);

    /// <summary>
    /// Returns the paths actually written. A resolver replaces the conflict dialog and skips the
    /// size-limit question; both buttons stay disabled until finally re-enables them, early returns
    /// included.
    /// </summary>
    public async Task<List<string>> Export(IReadOnlyList<VariantTab> tabs,
                                           Func<string, string, ConflictDecision>? resolver = null)
    {
        var written = new List<string>();
        ExportAllButton.IsEnabled = ExportOneButton.IsEnabled = false;
        try
        {
            // Evtl. laufende Berechnungen abwarten
            if (tabs.Any(_dirty.Contains))
            {
                ExportStatus.Text = L.T("Berechne …");
                _renderTimer.Stop();
                RenderDirty();
                var until = DateTime.Now.AddMinutes(2);
                while (tabs.Any(_dirty.Contains) && DateTime.Now < until) await Task.Delay(50);
            }

            // If any requested tab has no usable result, nothing at all is written.
            var failed = tabs.Where(t => t.Error is not null || t.Result is null).ToList();
            if (failed.Count > 0)
            {
                ExportStatus.Text = L.T("Export nicht möglich: ") +
                    string.Join("; ", failed.Select(t => t.Name + ": " + (t.Error ?? L.T("keine Daten"))));
                return written;
            }

            var overTarget = tabs.Where(t => !t.Result!.SizeTargetMet).ToList();
            // With a resolver supplied, missed size limits are exported without asking.
            if (overTarget.Count > 0 && resolver is null)
            {
                var list = string.Join("\n", overTarget.Select(t => "• " + t.Name + ": " + t.Result!.StatusText));
                var go = MessageBox.Show(this,
                    L.F("Die Dateigrenze wird nicht erreicht:\n\n{0}\n\nTrotzdem exportieren?", list),
                    L.T("Dateigrenze"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (go != MessageBoxResult.Yes) return written;
            }

            // A decision marked ApplyToAll is reused for every later conflict in the same export
            // without asking again.
            ConflictDecision? applyAll = null;
            var msg = new List<string>();
            foreach (var t in tabs)
            {
                var target = TargetFor(t);
                var overwrite = false;
                if (File.Exists(target))
                {
                    var decision = applyAll ?? (resolver is not null
                        ? resolver.Invoke(_sourcePath, target)
                        : ConflictDialog.Ask(this, _sourcePath, target, tabs.Count > 1, suggestVariant: true));
                    if (decision.ApplyToAll) applyAll = decision;
                    // Cancel stops the remaining tabs; files already written stay on disk.
                    if (decision.Choice == ConflictChoice.Cancel) { msg.Add("Abgebrochen."); break; }
                    if (decision.Choice == ConflictChoice.Skip) { msg.Add(L.F("– {0}: ausgelassen", Path.GetFileName(target))); continue; }
                    // Rename writes beside the existing file under a unique path; any other choice
                    // left here overwrites it.
                    if (decision.Choice == ConflictChoice.Rename) target = FileNaming.UniquePath(target);
                    else overwrite = true;
                }
                try
                {
                    ExportNaming.Write(t.Result!.Data, target, overwrite);
                    // The limit is checked against the size on disk after writing; a variant
                    // without MaxBytes always counts as met.
                    var size = new FileInfo(target).Length;
                    bool ok = t.Result!.MaxBytes is not { } limit || size <= limit;
                    written.Add(target);
                    msg.Add($"{(ok ? "✓" : "✗")} {Path.GetFileName(target)}: {t.Result.Width} × {t.Result.Height}, " +
                            $"{ExportResult.FormatBytes(size)}" + (overwrite ? L.T(" (überschrieben)") : ""));
                    // The written path's entry in the app's preview store is invalidated.
                    App.Previews.Invalidate(target);
                }
                catch (Exception ex) { msg.Add("✗ " + Path.GetFileName(target) + ": " + ex.Message); }
            }
            // The ok colour is used only when every requested tab was written; skips, a cancel or
            // write errors give the warning colour.
            ExportStatus.Foreground = (Brush)FindResource(written.Count == tabs.Count ? "Ok" : "Warn");
            ExportStatus.Text = string.Join("\n", msg);
            // Quick profiles have no Id to remember, so only stored profiles become the last
            // profile.
            if (_original is not null) App.Settings.LastProfileId = _original.Id;
            if (FolderOverride is not null) App.Settings.LastExportFolder = FolderOverride;
            UpdateFileNames();
        }
        finally { ExportAllButton.IsEnabled = ExportOneButton.IsEnabled = true; }
        return written;
    }

    /// <summary>Testhilfe.</summary>
    public IReadOnlyList<VariantTab> Tabs => _tabs;

    /// <summary>
    /// Writes a clone of the current variant back into the stored profile at the tab's index, so
    /// later session edits don't touch it; the crop is not saved. It does nothing if the profile is
    /// no longer listed or now has fewer variants.
    /// </summary>
    private void SaveToProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_original is null || _current is null) return;
        var p = App.Profiles.FirstOrDefault(p => p.Id == _original.Id);
        if (p is null || _current.Index >= p.Variants.Count) return;
        p.Variants[_current.Index] = _current.Variant.Clone();
        App.SaveProfiles();
        ExportStatus.Text = L.F("Variante «{0}» im Profil «{1}» gespeichert.", _current.Name, p.Name);
    }

    private void SaveAsProfile_Click(object sender, RoutedEventArgs e)
    {
        // An empty or whitespace name, including a cancelled dialog, aborts before anything is
        // saved.
        var name = InputDialog.Ask(this, L.T("Neues Profil"), L.T("Name des Profils:"),
                                   _original is null ? L.T("Mein Profil") : _session.Name + L.T(" (Kopie)"));
        if (string.IsNullOrWhiteSpace(name)) return;
        // The whole session is saved, all variants and notes, under a new Id with the box's
        // folder; selecting it afterwards rebuilds the tabs with default crops.
        var profile = _session.Clone();
        profile.Id = Guid.NewGuid();
        profile.Name = name.Trim();
        profile.TargetFolder = FolderOverride ?? "";
        App.Profiles.Add(profile);
        App.SaveProfiles();
        FillProfiles(profile.Id);
        ExportStatus.Text = L.F("Profil «{0}» gespeichert.", profile.Name);
    }

    private void ManageProfiles_Click(object sender, RoutedEventArgs e)
    {
        new ProfileEditorWindow { Owner = this }.ShowDialog();
        // Reselecting by Id rebuilds the session and its tabs, discarding unsaved edits; if the
        // profile was deleted, the last used or first entry is taken.
        FillProfiles(_original?.Id);
    }

    private void ResetCrop_Click(object sender, RoutedEventArgs e) => ResetCrop();

    private void ResetCrop()
    {
        if (_current is null) return;
        // The crop goes back to the engine's default for this variant, and the tab is rendered
        // again.
        _current.Crop = ExportEngine.DefaultCrop(_source.Width, _source.Height, _current.Variant);
        Crop.CropRect = ToRect(_current.Crop);
        MarkDirty(_current);
    }

    private void Fit_Click(object sender, RoutedEventArgs e) => Canvas.Fit();
    private void Actual_Click(object sender, RoutedEventArgs e) => Canvas.ActualSize();

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keys typed into text boxes are left to them, and Escape there only returns focus to the
        // crop overlay.
        if (e.OriginalSource is TextBox)
        {
            if (e.Key == Key.Escape) Crop.Focus();
            return;
        }
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.R: ResetCrop(); break;
            case Key.D0:
            case Key.NumPad0: Canvas.Fit(); break;
            case Key.D1:
            case Key.NumPad1: Canvas.ActualSize(); break;
            case Key.Add:
            // Plus and minus zoom by a factor of 1.25 and its inverse, so one press of each
            // restores the zoom.
            case Key.OemPlus: Canvas.ZoomBy(1.25); break;
            case Key.Subtract:
            case Key.OemMinus: Canvas.ZoomBy(1 / 1.25); break;
            case Key.Enter when ctrl:
                ExportAll_Click(sender, e); break;
            case Key.S when ctrl:
                ExportAll_Click(sender, e); break;
            // Ctrl+Tab cycles through the variants and wraps around: with three tabs, index 2 goes
            // to (2 + 1) % 3 = 0.
            case Key.Tab when ctrl:
                if (_tabs.Count > 1) { VariantTabs.SelectedIndex = (VariantTabs.SelectedIndex + 1) % _tabs.Count; }
                break;
            // Unmatched keys return before Handled is set, so they pass on to other handlers.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Per-variant state shown in the tab strip. Result and Error both null means a render is
    /// pending. Refresh raises change notifications only for the four computed properties; the
    /// other setters raise none, so callers invoke Refresh after changing them.
    /// </summary>
    public sealed class VariantTab : INotifyPropertyChanged
    {
        public required ExportVariant Variant { get; init; }
        public int Index { get; init; }
        public SKRectI Crop { get; set; }
        public ExportResult? Result { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Compared by RenderDirty to discard results from stale renders; MarkDirty increments it.
        /// </summary>
        public int Version { get; set; }

        public string Name => Variant.Name;
        public string Summary => Variant.Summary();
        /// <summary>
        /// Picks the icon by state, in order error, pending, limit missed, limit met; error and a
        /// missed limit share the same glyph.
        /// </summary>
        public string Glyph => Error is not null ? "\uE783" : Result is null ? "\uE895" : !Result.SizeTargetMet ? "\uE783" : "\uE73E";
        /// <summary>
        /// Looked up application-wide because the tab is not part of the visual tree.
        /// </summary>
        public Brush GlyphBrush => (Brush)Application.Current.FindResource(
            Error is not null ? "Error" : Result is null ? "SubText" : Result.SizeTargetMet ? "Ok" : "Warn");

        public void Refresh()
        {
            foreach (var n in new[] { nameof(Name), nameof(Summary), nameof(Glyph), nameof(GlyphBrush) })
                OnChanged(n);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Entry in the profile combo box; ToString supplies the shown label, and IsQuick marks the
    /// built-in quick exports, which are neither saved nor remembered.
    /// </summary>
    private sealed record ProfileOption(string Label, ExportProfile Profile, bool IsQuick)
    {
        public override string ToString() => Label;
    }
}
