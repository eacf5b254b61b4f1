/*
 * Walks the user through making this viewer the default app for the formats they pick. Build lays
 * out one checkbox per extension, grouped, with a tri-state header per group. Start makes sure the
 * app is registered with the shell, opens the Windows settings, and starts a timer. Each tick,
 * RefreshAsync reads the current associations off the UI thread, ticks off and disables the
 * formats that already open with the app, and then lets UpdateCount show the next format. On
 * Windows 11, UpdateCount also has FillAsync type that format into the settings search field; if
 * typing fails once, the dialog switches to text instructions for the rest of the session.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalleRex.App.Services;
using GalleRex.Core.Localization;
using GalleRex.Core.Shell;

namespace GalleRex.App.Windows;

/// <summary>
/// Assistent: öffnet die Windows-Einstellungen «Standard-Apps», trägt das
/// nächste ausgewählte Format ins Suchfeld ein und hakt laufend ab, was schon
/// mit der App öffnet. Sind alle ausgewählten Formate zugeordnet, endet die
/// Überwachung.
/// </summary>
public sealed class AssociationWizard : SmallDialog
{
    /// <summary>
    /// Executable path that associations are checked against; EnsureRegistered compares it by full
    /// path, ignoring case.
    /// </summary>
    private readonly string _exe;
    private TextBlock _count = null!, _progress = null!, _next = null!;
    private Button _start = null!;
    /// <summary>
    /// _syncing mutes SyncHeader while RefreshAsync rewrites boxes; _checking keeps timer ticks
    /// from overlapping a refresh still running; _tracking turns on once the settings have been
    /// opened.
    /// </summary>
    private bool _syncing, _checking, _tracking;
    /// <summary>
    /// Keyed by extension in RefreshAsync's ToDictionary, which throws on duplicate keys, so an
    /// extension may appear in only one group.
    /// </summary>
    private readonly List<(string Ext, CheckBox Box)> _boxes = [];
    private readonly List<(CheckBox Header, List<CheckBox> Items)> _groups = [];
    /// <summary>
    /// Extensions last seen as associated with _exe, compared case-insensitively; their boxes are
    /// disabled.
    /// </summary>
    private readonly HashSet<string> _done = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Trägt das nächste Format selbst ins Suchfeld der Einstellungen ein. Klappt
    /// das nicht, wechselt der Assistent zur Anleitung für die Liste.
    /// </summary>
    private bool _fillWorks = DefaultApps.IsWindows11;
    /// <summary>
    /// _filling stops a second FillAsync from starting while one runs. _filled is the extension
    /// last typed in successfully, so UpdateCount doesn't retype it every tick; null means nothing
    /// has been typed since Start.
    /// </summary>
    private bool _filling;
    private string? _filled;

    public AssociationWizard(string exe) : base(L.T("Bildformate zuordnen"))
    {
        _exe = exe;
        MinWidth = 600;
        MaxWidth = 760;
        Build();
        // The first refresh runs on load, so ✓ marks show before Start; the timer itself only
        // starts in Start.
        Loaded += async (_, _) => await RefreshAsync();
        _timer.Tick += async (_, _) => await RefreshAsync();
        Closed += (_, _) => _timer.Stop();
    }

    private void Build()
    {
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Text(L.T("Windows lässt die Standard-App nur in den Windows-Einstellungen ändern. Der Assistent öffnet «Standard-Apps», trägt das nächste Format oben ins Feld «Standard für einen Dateityp festlegen» ein und hakt hier laufend ab, was schon zugeordnet ist."), false));
        panel.Children.Add(Text(DefaultApps.IsWindows11
            ? L.T("Pro Format in den Einstellungen: die Zeile unter dem Feld anklicken → GalleRex wählen → «Standard festlegen». Danach trägt der Assistent das nächste Format ein.")
            : L.T("Windows 10: In der Liste die gewünschten Formate ankreuzen und «Speichern» klicken."), false, 6));
        panel.Children.Add(Text(L.T("Die gängigen Formate sind vorausgewählt. Formate mit ✓ öffnen bereits mit GalleRex."), true, 6));

        var list = new StackPanel();
        foreach (var group in FileAssociations.Groups())
        {
            var header = new CheckBox
            {
                Content = group.Name, IsChecked = group.Preselected,
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            };
            var wrap = new WrapPanel { Margin = new Thickness(22, 0, 0, 0) };
            var items = new List<CheckBox>();
            foreach (var ext in group.Extensions)
            {
                var box = new CheckBox
                {
                    Content = ext, IsChecked = group.Preselected,
                    MinWidth = 78, Margin = new Thickness(0, 2, 8, 2),
                };
                // A click on a single format recomputes its group header and the count.
                box.Click += (_, _) => { SyncHeader(header, items); UpdateCount(); };
                items.Add(box);
                _boxes.Add((ext, box));
                wrap.Children.Add(box);
            }
            // Applies whatever state the click left on the header to every enabled box of the
            // group.
            header.Click += (_, _) => SetGroup(header, items, header.IsChecked == true);
            _groups.Add((header, items));

            var pick = MakeSmallButton(L.T("Alle auswählen"), L.F("Alle Formate der Gruppe «{0}» ankreuzen", group.Name), () => SetGroup(header, items, true));
            pick.Margin = new Thickness(14, 0, 0, 0);
            var none = MakeSmallButton(L.T("Keine"), L.F("Alle Häkchen der Gruppe «{0}» entfernen", group.Name), () => SetGroup(header, items, false));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 4) };
            row.Children.Add(header);
            row.Children.Add(pick);
            row.Children.Add(none);
            list.Children.Add(row);
            list.Children.Add(wrap);
        }
        panel.Children.Add(new ScrollViewer
        {
            Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 4, 0, 0), MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 360),
        });
        _count = Text("", true, 10);
        panel.Children.Add(_count);

        _next = Text("", false, 8);
        _next.FontSize = 15;
        _next.FontWeight = FontWeights.SemiBold;
        _next.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Accent");
        _next.Visibility = Visibility.Collapsed;
        panel.Children.Add(_next);

        _progress = Text("", false, 4);
        panel.Children.Add(_progress);

        _start = MakeButton(L.T("Windows-Einstellungen öffnen"), (_, _) => Start(), true, true, false);
        panel.Children.Add(ButtonRow(_start, MakeButton(L.T("Schliessen"), (_, _) => Close(), false, false, true)));
        Content = panel;
        UpdateCount();
    }

    private static Button MakeSmallButton(string text, string tip, Action click)
    {
        var b = new Button { Content = text, ToolTip = tip, Padding = new Thickness(8, 1, 8, 1),
            MinHeight = 22, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        b.Click += (_, _) => click();
        return b;
    }

    private void SetGroup(CheckBox header, List<CheckBox> items, bool on)
    {
        // Disabled boxes are formats already associated, and they stay unchecked.
        foreach (var c in items.Where(c => c.IsEnabled)) c.IsChecked = on;
        SyncHeader(header, items);
        UpdateCount();
    }

    private void SyncHeader(CheckBox header, List<CheckBox> items)
    {
        if (_syncing) return;
        var live = items.Where(c => c.IsEnabled).ToList();
        var on = live.Count(c => c.IsChecked == true);
        // Only enabled boxes count. If all are checked the header is checked, if none are it is
        // unchecked, and if some are it is indeterminate; for example, 1 of 3 checked gives null.
        // A group whose boxes are all done shows unchecked.
        header.IsChecked = live.Count == 0 ? false : on == live.Count ? true : on == 0 ? false : null;
    }

    /// <summary>
    /// The formats still to do: checked and not yet associated.
    /// </summary>
    private List<string> Selected() =>
        _boxes.Where(b => b.Box.IsEnabled && b.Box.IsChecked == true).Select(b => b.Ext).ToList();

    private void UpdateCount()
    {
        var left = Selected();
        _count.Text = L.F("{0} Dateitypen ausgewählt.", left.Count);
        // Before Start, only the count line changes.
        if (!_tracking) return;
        _next.Visibility = Visibility.Visible;
        if (left.Count == 0)
        {
            _next.Text = L.T("Fertig – alle ausgewählten Formate öffnen jetzt mit GalleRex.");
            _progress.Text = "";
            return;
        }
        // Sorted case-insensitively so the next format is predictable: "tif", "JPG", "png" gives
        // JPG first.
        var order = left.OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToList();
        _next.Text = _fillWorks
            ? L.F("Jetzt in den Einstellungen: {0} – Zeile unter dem Feld anklicken → GalleRex → «Standard festlegen»", order[0])
            : L.F("Als Nächstes in den Einstellungen: {0}", order[0]);
        // Typing runs without being awaited and only starts when the next format differs from the
        // last one typed in.
        if (_fillWorks && !string.Equals(_filled, order[0], StringComparison.OrdinalIgnoreCase))
            _ = FillAsync(order[0], TimeSpan.FromSeconds(4));
        _progress.Text = order.Count > 1
            ? L.F("Danach ({0}): {1}", order.Count - 1, string.Join(", ", order.Skip(1)))
            : "";
    }

    private void Start()
    {
        if (Selected().Count == 0)
        {
            _progress.Text = L.T("Bitte mindestens ein Format ankreuzen.");
            return;
        }
        // A None result means registration failed and a warning was already shown.
        var scope = EnsureRegistered();
        if (scope == RegistrationScope.None) return;
        try
        {
            // Windows 11 opens the file-type page for typing; otherwise the general default-apps
            // page for the detected or new scope opens.
            if (_fillWorks) DefaultApps.OpenFileTypeSettings();
            else DefaultApps.OpenSettings(scope);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.T("Die Windows-Einstellungen konnten nicht geöffnet werden:\n") + ex.Message
                + L.T("\n\nBitte selbst öffnen: Einstellungen → Apps → Standard-Apps."),
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _tracking = true;
        var area = SystemParameters.WorkArea;
        // Moves the dialog to the right edge of the work area with a 16-pixel gap, centred
        // vertically, and never past the top-left corner.
        Left = Math.Max(area.Left, area.Right - ActualWidth - 16);
        Top = Math.Max(area.Top, area.Top + (area.Height - ActualHeight) / 2);
        _start.Content = L.T("Einstellungen erneut öffnen");
        // Clearing _filled makes the next format get typed again after a reopen, and FillAsync
        // then allows 10 seconds.
        _filled = null;
        UpdateCount();
        _timer.Start();
    }

    /// <summary>Trägt das Format ins Suchfeld ein. Schlägt das fehl, wechselt
    /// der Assistent für den Rest zur Anleitung und öffnet die Einstellungen.</summary>
    private async Task FillAsync(string ext, TimeSpan timeout)
    {
        if (_filling) return;
        _filling = true;
        try
        {
            // Runs off the UI thread. The first try after Start gets 10 seconds; later tries get
            // the timeout passed in, which is 4 seconds from UpdateCount.
            var done = await Task.Run(() => SettingsFileTypeBox.TryFill(ext,
                _filled is null ? TimeSpan.FromSeconds(10) : timeout));
            if (done) { _filled = ext; return; }
            // One failure ends typing for the rest of the dialog's life: the general settings page
            // opens for the detected scope, errors while opening are ignored, and UpdateCount
            // rewrites the hint as an instruction.
            _fillWorks = false;
            var scope = ShellRegistration.Detect().Scope;
            try { DefaultApps.OpenSettings(scope); } catch { }
            UpdateCount();
        }
        finally { _filling = false; }
    }

    private async Task RefreshAsync()
    {
        // A tick that arrives while a refresh is still running is dropped.
        if (_checking) return;
        _checking = true;
        try
        {
            var exts = _boxes.Select(b => b.Ext).ToList();
            // Every extension is queried, including finished ones, so a format whose association
            // changed elsewhere can come back.
            var state = await Task.Run(() => exts.ToDictionary(e => e,
                e => (FileAssociations.IsAssociatedWith(e, _exe), FileAssociations.CurrentAppName(e))));
            _syncing = true;
            foreach (var (ext, box) in _boxes)
            {
                var (ours, name) = state[ext];
                // A newly associated format is marked done, unchecked and disabled, which takes it
                // out of Selected and out of the group buttons.
                if (ours && !_done.Contains(ext))
                {
                    _done.Add(ext);
                    box.Content = ext + " ✓";
                    box.IsChecked = false;
                    box.IsEnabled = false;
                    box.ToolTip = L.T("Öffnet bereits mit GalleRex");
                }
                else if (!ours)
                {
                    // A format that lost its association is enabled again but stays unchecked,
                    // because it was unchecked when it was marked done.
                    if (_done.Remove(ext))
                    {
                        box.Content = ext;
                        box.IsEnabled = true;
                    }
                    // The tooltip shows the app that opens the format now, or says there is none.
                    box.ToolTip = string.IsNullOrEmpty(name) ? L.T("Derzeit keine Standard-App") : L.F("Derzeit: {0}", name);
                }
            }
            _syncing = false;
            // Headers are brought up to date once, after all boxes have changed.
            foreach (var (header, items) in _groups) SyncHeader(header, items);
            UpdateCount();
            // Polling stops once nothing selected is left; the dialog stays open.
            if (_tracking && Selected().Count == 0) _timer.Stop();
        }
        finally { _syncing = false; _checking = false; }
    }

    /// <summary>
    /// Keeps an existing registration only if it points to this same executable and offers every
    /// selected extension. Otherwise it registers per user, so a registration for another path, or
    /// one missing a selected format, is replaced by a User registration.
    /// </summary>
    private RegistrationScope EnsureRegistered()
    {
        var (scope, exe) = ShellRegistration.Detect();
        if (scope != RegistrationScope.None && exe is not null &&
            string.Equals(Path.GetFullPath(exe), Path.GetFullPath(_exe), StringComparison.OrdinalIgnoreCase) &&
            Selected().All(e => ShellRegistration.For(scope).Offers(e)))
            return scope;
        try
        {
            ShellRegistration.For(RegistrationScope.CurrentUser).Register(_exe, null);
            return RegistrationScope.CurrentUser;
        }
        catch (Exception ex)
        {
            // On failure the user is warned and None is returned, so Start stops before opening
            // settings.
            MessageBox.Show(this, L.T("Anmeldung bei Windows fehlgeschlagen:\n") + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return RegistrationScope.None;
        }
    }
}
