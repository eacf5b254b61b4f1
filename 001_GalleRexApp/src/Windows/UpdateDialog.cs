/*
 * Presents one newer release to the user and, on request, downloads the asset that matches the
 * running build kind. The constructor picks that asset once and builds the whole layout, and the
 * install button is enabled only when an asset exists. InstallAsync then downloads into a fixed
 * temp folder, reporting progress into the bar. A portable build then shows the archive in
 * Explorer, and an installed build starts the setup and shuts the application down. Closing the
 * window at any point cancels a running download through the shared token source.
 */
namespace GalleRex.App.Windows;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GalleRex.Core;
using GalleRex.Core.Localization;
using GalleRex.Core.Update;

/// <summary>
/// Zeigt eine verfügbare Aktualisierung mit den Änderungsnotizen, lädt die Datei mit
/// Fortschrittsbalken und prüft sie gegen die veröffentlichte Prüfsumme, bevor sie gestartet
/// wird.
/// </summary>
public sealed class UpdateDialog : SmallDialog {
    private readonly ReleaseInfo _release;
    /// <summary>
    /// Null when the release has no file for this build kind; every download path checks for this
    /// and stops early.
    /// </summary>
    private readonly ReleaseAsset? _asset;
    private readonly bool _portable = AppPaths.IsPortable;
    private readonly ProgressBar _progress;
    private readonly TextBlock _status;
    private readonly Button _install, _later, _skip;
    /// <summary>
    /// Stays null until the first install attempt, so closing before that cancels nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public UpdateDialog(ReleaseInfo release, bool automatic) : base(L.T("Neue Version verfügbar")) {
        _release = release;
        // Decided once here, so the asset, button text and hint all agree on the same build kind.
        _asset = UpdateCheck.PickAsset(release, _portable);
        MinWidth = 480;

        StackPanel panel = new() { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = L.F("GalleRex {0} ist verfügbar.", release.Version.ToString(3)),
            FontWeight = FontWeights.SemiBold, FontSize = 15 });
        panel.Children.Add(Text(L.F("Installiert ist Version {0}.", AppInfo.VersionText), small: true));
        if (!string.IsNullOrWhiteSpace(release.Notes)) {
            panel.Children.Add(Text(L.T("Neu in dieser Version:"), bottom: 12));
            panel.Children.Add(new TextBox {
                Text = release.Notes.Trim(), IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                MaxHeight = 220, MinHeight = 60, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }

        // Die ganze Liste – damit man sieht, was man überspringt oder was alles nachkommt.
        Hyperlink link = new(new Run(L.T("Alle Versionen auf GitHub"))) { NavigateUri = new Uri(release.PageUrl) };
        link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
        link.RequestNavigate += (_, e) => { AboutWindow.OpenLink(this, e.Uri.AbsoluteUri); e.Handled = true; };
        panel.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 8, 0, 0) });

        // Three cases: no matching asset, a portable archive to unpack by hand, or a setup that
        // replaces the running program.
        panel.Children.Add(Text(_asset is null
            ? L.T("Für diese Version gibt es (noch) keine passende Datei. Bitte die Seite auf GitHub öffnen.")
            : _portable
                ? L.T("Portable Version: Die ZIP-Datei wird heruntergeladen und geprüft. Danach entpacken und den Programmordner ersetzen – der Ordner «Data» mit Ihren Einstellungen bleibt.")
                : L.T("Das Setup wird heruntergeladen und geprüft; danach schliesst sich GalleRex und die Installation startet. Ihre Einstellungen bleiben erhalten."), small: true, bottom: 12));

        // Maximum is 1, so the download reports fractions, for example 0.5 for half the file.
        _progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        _status = Text("", small: true);
        panel.Children.Add(_progress);
        panel.Children.Add(_status);

        _install = MakeButton(_portable ? L.T("Herunterladen") : L.T("Herunterladen und installieren"), (_, _) => InstallAsync(), accent: true, isDefault: true);
        _install.IsEnabled = _asset is not null;
        _later = MakeButton(L.T("Später"), (_, _) => Close(), false, false, true);
        List<Button> buttons = [_install, _later];
        // Skipping is offered only after an automatic check; the stored three-part version lets
        // later automatic checks pass over this release.
        if (automatic) {
            _skip = MakeButton(L.T("Diese Version überspringen"), (_, _) => {
                App.Settings.SkippedUpdate = release.Version.ToString(3);
                App.Settings.Save();
                Close();
            });
            // Index 1 places the skip button between install and later.
            buttons.Insert(1, _skip);
        }
        panel.Children.Add(ButtonRow([.. buttons]));
        Content = panel;
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, CancelEventArgs e) => _cts?.Cancel();

    private async Task InstallAsync() {
        if (_asset is null) {
            return;
        }
        // Disabled so a second click cannot start a parallel download; after a failure only
        // install is re-enabled, skip stays off.
        _install.IsEnabled = false;
        if (_skip is not null) {
            _skip.IsEnabled = false;
        }
        _progress.Visibility = Visibility.Visible;
        _status.Text = L.F("Lade {0} herunter …", _asset.Name);
        _cts = new CancellationTokenSource();
        string file;
        try {
            string directory = Path.Combine(Path.GetTempPath(), "GalleRex-Update");
            // Progress<T> captures the UI context here, so the bar is updated on the UI thread.
            Progress<double> progress = new(p => _progress.Value = p);
            using System.Net.Http.HttpClient http = UpdateCheck.CreateClient();
            // Ten minutes leaves room for a large file on a slow link.
            http.Timeout = TimeSpan.FromMinutes(10);
            file = await UpdateCheck.DownloadAsync(http, _release, _asset, directory, progress, _cts.Token);
        } catch (OperationCanceledException) when (_cts.IsCancellationRequested) {
            // Only closing the dialog ends quietly; the client's timeout is shown as a failure.
            return;
        } catch (Exception e) {
            _status.Text = L.F("Herunterladen fehlgeschlagen: {0}", e.Message);
            _install.IsEnabled = true;
            return;
        }
        // Reached only when DownloadAsync returned a file path without throwing.
        _status.Text = L.T("Prüfsumme in Ordnung.");

        if (_portable) {
            // Der Austausch übernimmt man selbst (der laufende Ordner ist gesperrt).
            try {
                // The /select switch opens the folder with the archive highlighted; if Explorer
                // cannot start, the dialog still closes.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
            } catch {
                // ohne Explorer-Anzeige trotzdem weiter
            }
            Close();
            return;
        }

        // Das Setup ersetzt die laufende Version: danach sauber beenden.
        try {
            // Shell execution lets Windows ask for elevation; declining that prompt surfaces as
            // Win32Exception below.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        } catch (Win32Exception) {
            // Install is re-enabled, so the already downloaded file can be started again with a
            // fresh download.
            _status.Text = L.T("Die Installation wurde nicht gestartet (abgebrochen oder keine Berechtigung).");
            _install.IsEnabled = true;
            return;
        }
        Close();
        // The application must exit so the setup can replace the files of the running version.
        Application.Current.Shutdown();
    }

    /// <summary>Beispielversion für die Vorschau im Einstellungen-Tab.</summary>
    internal static ReleaseInfo SampleRelease() => new(new Version(9, 9, 9), "v9.9.9", "GalleRex 9.9.9",
        "- Beispiel: neue Funktion\n- Beispiel: Fehler behoben", UpdateCheck.ReleasesPage,
        [
            new ReleaseAsset("GalleRex-9.9.9-Setup.exe",
                UpdateCheck.ReleasesPage + "/download/v9.9.9/GalleRex-9.9.9-Setup.exe", 1, null),
            new ReleaseAsset("GalleRex-9.9.9-portable.zip",
                UpdateCheck.ReleasesPage + "/download/v9.9.9/GalleRex-9.9.9-portable.zip", 1, null),
        ]);
}
