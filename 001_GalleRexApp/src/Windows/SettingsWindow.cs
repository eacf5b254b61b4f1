/*
 * Builds the settings dialog, in which each control writes its new value straight into
 * App.Settings and saves it at once, so there is no OK or apply step. Build creates every control
 * from scratch and replaces Content, so it can run again after a language change to rebuild the
 * page. The section on the default image viewer reads the current shell registration through
 * ShellRegistration.Detect in Refresh. OpenWizard, MakeDefault and Unregister change that
 * registration and then call Refresh again. Refresh depends on the fields _status and _unregister,
 * which each Build run assigns before it calls Refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalleRex.App.Controls;
using GalleRex.App.Services;
using GalleRex.Core;
using GalleRex.Core.Appearance;
using GalleRex.Core.Localization;
using GalleRex.Core.Shell;
using System.IO;

namespace GalleRex.App.Windows;

/// <summary>Einstellungen: Darstellung und Standard-Bildbetrachter.</summary>
public sealed class SettingsWindow : SmallDialog
{
    /// <summary>
    /// Reassigned by each Build run and filled in only by Refresh. The null-forgiving initializer
    /// relies on the constructor running Build before anything reads the field.
    /// </summary>
    private TextBlock _status = null!;
    /// <summary>
    /// Shown only when the registration is per user, because Unregister removes only the
    /// CurrentUser scope.
    /// </summary>
    private Button _unregister = null!;

    public SettingsWindow() : base(L.T("Einstellungen"))
    {
        MinWidth = 520;
        // Build also sets Title again, so a rebuild after a language change refreshes the caption
        // too.
        Build();
    }

    /// <summary>
    /// Discards the previous panel entirely. Any control state the user has not saved is lost on a
    /// rebuild, but every control saves on change, so nothing pending exists.
    /// </summary>
    private void Build()
    {
        Title = L.T("Einstellungen");
        var panel = new StackPanel { Margin = new Thickness(20) };

        panel.Children.Add(Header(L.T("Darstellung")));
        var theme = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var mode in ThemeService.Modes)
        {
            // IsSelected is set before the SelectionChanged handler is attached, so the initial
            // selection does not trigger SetMode or a save.
            theme.Items.Add(new ComboBoxItem { Content = ModeName(mode), Tag = mode, IsSelected = ThemeService.Mode == mode });
        }
        theme.SelectionChanged += (_, _) =>
        {
            if (theme.SelectedItem is ComboBoxItem item && item.Tag is string mode)
            {
                ThemeService.SetMode(mode);
                // Persists ThemeService.Mode after SetMode rather than the raw tag, so whatever
                // value the service settled on is what gets stored.
                App.Settings.Theme = ThemeService.Mode;
                App.Settings.Save();
            }
        };
        panel.Children.Add(LabeledRow(L.T(""), theme));

        var language = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        foreach (string tag in L.Languages)
        {
            language.Items.Add(new ComboBoxItem { Content = L.NativeName(tag), Tag = tag, IsSelected = L.Setting == tag });
        }
        language.SelectionChanged += (_, _) =>
        {
            // The comparison with L.Setting skips the save and the rebuild when the already active
            // language is chosen again.
            if (language.SelectedItem is ComboBoxItem item && item.Tag is string tag &&
                tag != L.Setting)
            {
                L.SetLanguage(tag);
                App.Settings.Language = tag;
                App.Settings.Save();
                // BeginInvoke defers the rebuild until this SelectionChanged handler has returned,
                // so the combo box raising the event is not replaced while it is still inside its
                // own handler.
                Dispatcher.BeginInvoke(Build);    // Seite neu aufbauen
            }
        };
        panel.Children.Add(LabeledRow(L.T("Sprache"), language));
        panel.Children.Add(Text(L.T("Das Hauptfenster wechselt die Sprache sofort, andere Fenster beim nächsten Öffnen."), small: true, top: 4));

        // Darstellung der Symbole (Werkzeugleiste und Menüs).
        var fontSize = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        foreach (double size in IconCatalog.MenuFontSizes)
        {
            // Prints at most one decimal in the current culture. For example, 12.5 becomes "12,5"
            // under a German culture, and 12 becomes "12" with no trailing zero.
            string label = size.ToString("0.#", L.Culture);
            // Only the entry equal to IconCatalog.DefaultMenuFontSize gets the "(Standard)"
            // suffix.
            if (size == IconCatalog.DefaultMenuFontSize) label = L.F("{0} (Standard)", label);
            fontSize.Items.Add(new ComboBoxItem { Content = label, Tag = size, IsSelected = size == IconService.MenuFontSize });
        }
        var iconSet = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        foreach (IconSet set in Enum.GetValues<IconSet>())
        {
            iconSet.Items.Add(new ComboBoxItem { Content = IconService.SetName(set), Tag = set, IsSelected = set == IconService.Set });
        }
        var iconSize = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        foreach (IconSizeLevel level in Enum.GetValues<IconSizeLevel>())
        {
            iconSize.Items.Add(new ComboBoxItem { Content = IconService.SizeName(level), Tag = level, IsSelected = level == IconService.Size });
        }

        // Reads all three icon combo boxes together and saves them as one set, so a change in any
        // one of them rewrites all three values. If any box has no selection or an unexpected tag
        // type, nothing is applied.
        void ApplyIcons()
        {
            if (fontSize.SelectedItem is ComboBoxItem size && size.Tag is double sizeTag &&
                iconSet.SelectedItem is ComboBoxItem set && set.Tag is IconSet setTag &&
                iconSize.SelectedItem is ComboBoxItem level && level.Tag is IconSizeLevel levelTag)
            {
                IconService.ApplyAndSave(setTag, levelTag, sizeTag);
            }
        }
        fontSize.SelectionChanged += (_, _) => ApplyIcons();
        iconSet.SelectionChanged += (_, _) => ApplyIcons();
        iconSize.SelectionChanged += (_, _) => ApplyIcons();
        panel.Children.Add(LabeledRow(L.T("Menüschrift"), fontSize));
        panel.Children.Add(LabeledRow(L.T("Symbole"), iconSet));
        panel.Children.Add(LabeledRow(L.T("Symbolgrösse"), iconSize));
        var preview = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Each pair is an icon key and an optional caption. Entries with an empty caption show
        // only the icon.
        foreach ((string key, string text) in new[]
        {
            ("Open", L.T(" Öffnen")), ("Edit", L.T(" Bearbeiten")), ("Export", L.T(" Exportieren")),
            ("Capture", L.T(" Aufnahme")), ("Delete", ""), ("Settings", "")
        })
        {
            var entry = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 4) };
            entry.Children.Add(new GlyphIcon { Key = key });
            if (text.Length > 0)
            {
                var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
                // A resource reference, unlike a one-time lookup, makes the caption follow any
                // later change to the MenuFontSize resource without rebuilding the preview.
                label.SetResourceReference(TextBlock.FontSizeProperty, "MenuFontSize");
                entry.Children.Add(label);
            }
            preview.Children.Add(entry);
        }
        panel.Children.Add(preview);
        panel.Children.Add(Text(L.T("Gilt für Werkzeugleiste und Menüs. «Farbig» zeichnet die Emoji-Symbole von Windows; fehlt ein Zeichen, erscheint das moderne Symbol."), small: true, top: 2));


        panel.Children.Add(Header(L.T("Dateien"), top: 22));
        var confirmDelete = new CheckBox { Content = L.T("Vor dem Löschen in den Papierkorb nachfragen"), IsChecked = App.Settings.ConfirmDelete, Margin = new Thickness(0, 8, 0, 0) };
        // IsChecked is a nullable bool, and the comparison with true maps an indeterminate or null
        // state to false. The same pattern is used for the other check boxes.
        confirmDelete.Click += (_, _) => { App.Settings.ConfirmDelete = confirmDelete.IsChecked == true; App.Settings.Save(); };
        panel.Children.Add(confirmDelete);
        var confirmRotate = new CheckBox { Content = L.T("Vor dem verlustfreien Drehen von JPEG-Dateien nachfragen"), IsChecked = App.Settings.ConfirmLosslessRotate, Margin = new Thickness(0, 6, 0, 0), ToolTip = L.T("Muss am Rand beschnitten werden, fragt GalleRex immer nach.") };
        confirmRotate.Click += (_, _) => { App.Settings.ConfirmLosslessRotate = confirmRotate.IsChecked == true; App.Settings.Save(); };
        panel.Children.Add(confirmRotate);
        var nextFolder = new CheckBox
        {
            Content = L.T("Im Vollbild am Ordnerende zum nächsten Ordner weiterblättern"),
            IsChecked = App.Settings.ContinueToNextFolder,
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = L.T("Beim letzten Bild erscheint zuerst ein Hinweis; ein weiterer Druck auf → öffnet den nächsten Ordner (← entsprechend den vorigen).")
        };
        nextFolder.Click += (_, _) => { App.Settings.ContinueToNextFolder = nextFolder.IsChecked == true; App.Settings.Save(); };
        panel.Children.Add(nextFolder);

        panel.Children.Add(Header(L.T("Aktualisierung"), top: 22));
        var updates = new CheckBox { Content = L.T("Beim Start nach neuen Versionen suchen (höchstens einmal täglich)"), IsChecked = App.Settings.CheckForUpdates, Margin = new Thickness(0, 8, 0, 0) };
        updates.Click += (_, _) => { App.Settings.CheckForUpdates = updates.IsChecked == true; App.Settings.Save(); };
        panel.Children.Add(updates);
        panel.Children.Add(Text(L.T("Fragt bei GitHub nach der neuesten Version; es werden keine persönlichen Daten übermittelt."), small: true, top: 2));
        var checkNow = new Button
        {
            Content = L.T("Jetzt nach Updates suchen"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(10, 3, 10, 3)
        };
        // Disabling the button for the duration of the await prevents a second click from starting
        // an overlapping check. If CheckNowAsync throws, the re-enabling line is skipped.
        checkNow.Click += async (_, _) =>
        {
            checkNow.IsEnabled = false;
            await UpdateService.CheckNowAsync(this);
            checkNow.IsEnabled = true;
        };
        panel.Children.Add(checkNow);

        panel.Children.Add(Header(L.T("Aufnahme-Werkzeug"), top: 22));
        var captureWithProgram = new CheckBox { Content = L.T("Aufnahmeleiste zusammen mit GalleRex öffnen"), IsChecked = App.Settings.CaptureWithProgram, Margin = new Thickness(0, 8, 0, 0) };
        captureWithProgram.Click += (_, _) => { App.Settings.CaptureWithProgram = captureWithProgram.IsChecked == true; App.Settings.Save(); };
        panel.Children.Add(captureWithProgram);
        panel.Children.Add(Text(L.T("Die Leiste öffnet sich an ihrer letzten Position. Ohne Hauptprogramm starten Sie sie über «GalleRex Aufnahme» im Startmenü; den Start mit Windows schalten Sie in den Aufnahme-Einstellungen ein."), small: true, top: 2));

        panel.Children.Add(Header(L.T("Standard-Bildbetrachter"), top: 22));
        panel.Children.Add(Text(L.T("Windows lässt die Standard-App nur in den Windows-Einstellungen ändern. Der Assistent «Bildformate zuordnen» kreuzt die gängigen Formate vor, öffnet die Seite «GalleRex» der Einstellungen und zeigt laufend, welche Formate noch fehlen."), false, top: 6));
        panel.Children.Add(Text(DefaultApps.IsWindows11
            ? L.T("Alternativ in den Windows-Einstellungen: oben bei «Standard für einen Dateityp festlegen» z. B. .jpg eingeben und GalleRex wählen.")
            : L.T("Windows 10: Unter «Standard-Apps» ganz unten «Standardwerte nach App festlegen» → GalleRex → «Verwalten», oder «Standard-Apps nach Dateityp auswählen»."), top: 6));
        // Left empty here because Refresh, at the end of Build, writes the actual registration
        // status.
        _status = Text("", top: 8);
        panel.Children.Add(_status);

        var wizard = MakeButton(L.T("Bildformate zuordnen …"), (_, _) => OpenWizard(), accent: true);
        wizard.Margin = new Thickness(0);
        wizard.ToolTip = L.T("Gängige Bildformate vorausgewählt; zeigt laufend, was noch fehlt");
        var settings = MakeButton(L.T("Windows-Einstellungen …"), (_, _) => MakeDefault());
        settings.ToolTip = L.T("GalleRex bei Windows anmelden und die Einstellungen für Standard-Apps öffnen");
        _unregister = MakeButton(L.T("Bei Windows abmelden"), (_, _) => Unregister());
        _unregister.ToolTip = L.T("GalleRex aus «Öffnen mit» und den Standard-Apps entfernen (nur für diesen Benutzer)");
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        buttonRow.Children.Add(wizard);
        buttonRow.Children.Add(settings);
        buttonRow.Children.Add(_unregister);
        panel.Children.Add(buttonRow);

        // Because it is both the default and the cancel button, Enter and Esc both close the
        // dialog.
        panel.Children.Add(ButtonRow(MakeButton(L.T("Schliessen"), (_, _) => Close(), isDefault: true, isCancel: true)));
        Content = panel;
        // Must stay last, since it writes to _status and _unregister, which are assigned just
        // above.
        Refresh();
    }

    /// <summary>
    /// The label's MinWidth of 110 lines up the controls of consecutive rows as long as no label is
    /// wider.
    /// </summary>
    private static StackPanel LabeledRow(string label, FrameworkElement control)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 12, 0), MinWidth = 110 });
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// Any mode other than "System" or "Dunkel" is labelled as the light theme.
    /// </summary>
    private static string ModeName(string mode) => mode switch
    {
        "System" => L.T("Wie Windows"),
        "Dunkel" => L.T("Dunkel (Standard)"),
        _ => L.T("Hell")
    };

    /// <summary>
    /// FindResource looks up the brush once. A header built earlier keeps its colour after a theme
    /// switch until Build runs again, and a missing "Text" resource makes the lookup throw.
    /// </summary>
    private static TextBlock Header(string s, double top = 0) => new()
    {
        Text = s,
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, top, 0, 0),
        Foreground = (Brush)Application.Current.FindResource("Text")
    };

    /// <summary>
    /// Returns false if either path is null, for example when Environment.ProcessPath is
    /// unavailable. GetFullPath normalizes relative parts before the comparison, which ignores
    /// case. For example, "C:\Apps\GalleRex.exe" and "c:\apps\.\gallerex.exe" count as the same
    /// path.
    /// </summary>
    private static bool SamePath(string a, string b)
        => a != null && b != null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appends a hint whenever a registration exists whose path is not the running executable. This
    /// covers a portable copy that has moved, and also a null ProcessPath, because SamePath returns
    /// false for null.
    /// </summary>
    private void Refresh()
    {
        (RegistrationScope scope, string path) = ShellRegistration.Detect();
        string ours = Environment.ProcessPath;
        _status.Text = (scope switch
        {
            RegistrationScope.None => L.T("Status: nicht bei Windows angemeldet."),
            RegistrationScope.CurrentUser => L.F("Status: angemeldet für diesen Benutzer – {0}", path),
            _ => L.F("Status: angemeldet für alle Benutzer – {0}", path)
        })
                        + (scope != RegistrationScope.None && !SamePath(path, ours)
                            ? L.T("\n(Das ist nicht die laufende Programmdatei; «Bildformate zuordnen» meldet diese an.)") : "");
        _unregister.Visibility = scope == RegistrationScope.CurrentUser ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OpenWizard()
    {
        // Der Assistent arbeitet mit dem Programmordner dieses laufenden
        // Programms; so bleibt «unsere Association» erkennbar und die
        // Anmeldung zeigt wirklich auf das laufende Programm.
        new AssociationWizard(Environment.ProcessPath) { Owner = this }.ShowDialog();
        // ShowDialog blocks until the wizard closes, and the wizard may have registered or changed
        // the program, so the status is read again afterwards.
        Refresh();
    }

    /// <summary>
    /// Registers the program only if no registration exists or it points to another executable. An
    /// existing registration with the same path is left as it is, including one for all users, and
    /// its scope is passed on to OpenSettings.
    /// </summary>
    private void MakeDefault()
    {
        (RegistrationScope scope, string path) = ShellRegistration.Detect();
        string ours = Environment.ProcessPath;

        // Noch nicht oder auf einen anderen Programmordner bei Windows
        // angemeldet? Dann erst für diesen Benutzer mit unserem aktuellen
        // Programm anmelden – sonst würde die Windows-Auswahl ein leeres
        // oder veraltetes Programm zeigen.
        if (scope == RegistrationScope.None || !SamePath(path, ours))
        {
            // The portable note warns that moving the folder invalidates the registered path,
            // which SamePath would then report as foreign.
            string note = AppPaths.IsPortable
                ? L.T("\n\nHinweis portable Version: Wenn Sie den Ordner später verschieben, hier erneut «Bildformate zuordnen» wählen.")
                : "";
            if (MessageBox.Show(this,
                    L.F("GalleRex wird für Ihren Benutzer bei Windows als Bildbetrachter angemeldet:\n{0}\n\nDanach öffnen sich die Windows-Einstellungen, in denen Sie GalleRex als Standard wählen können. Bestehende Zuordnungen ändert GalleRex nicht.", ours) + note,
                    L.T("Als Standard festlegen"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                // Cancelling stops here, before anything is registered and before the Windows
                // settings are opened.
                return;
            }
            try
            {
                ShellRegistration.For(RegistrationScope.CurrentUser).Register(ours);
                // After a new registration the settings are opened for the per-user scope, which
                // is the scope just written, rather than the scope detected earlier.
                scope = RegistrationScope.CurrentUser;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, L.T("Anmeldung bei Windows fehlgeschlagen:\n") + ex.Message,
                    L.T("Als Standard festlegen"), MessageBoxButton.OK, MessageBoxImage.Warning);
                // A failed registration stops here, so the Windows settings are not opened for a
                // program that is not registered.
                return;
            }
            // Called inside this branch only, because nothing changed when the existing
            // registration already matched.
            Refresh();
        }
        try
        {
            // A failure to open the settings leaves the registration in place and only tells the
            // user how to reach the page by hand.
            DefaultApps.OpenSettings(scope);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.T("Die Windows-Einstellungen konnten nicht geöffnet werden:\n") + ex.Message
                + L.T("\n\nBitte selbst öffnen: Einstellungen → Apps → Standard-Apps."),
                L.T("Als Standard festlegen"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Acts only on the CurrentUser scope, which matches the rule in Refresh that shows this button
    /// only for per-user registrations.
    /// </summary>
    private void Unregister()
    {
        // Passes No as the default result, so pressing Enter on the question does not unregister.
        if (MessageBox.Show(this,
                L.T("GalleRex aus «Öffnen mit» und den Standard-Apps entfernen?\n\nDateitypen, die Sie GalleRex zugeordnet haben, fragt Windows danach neu ab. Ihre Bilder bleiben unverändert."),
                L.T("Bei Windows abmelden"), MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ShellRegistration.For(RegistrationScope.CurrentUser).Unregister();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.T("Abmelden fehlgeschlagen:\n") + ex.Message,
                L.T("Bei Windows abmelden"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs even after a failed unregistration, so the status line and the button visibility
        // reflect whatever state Windows now reports.
        Refresh();
    }
}
