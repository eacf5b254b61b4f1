/*
 * Edits a working list of cloned export profiles and hands it to App.Profiles only on Save. The
 * profile list drives the detail form. Changing the selection first stores the form into the
 * previous profile through StoreCurrent, then loads the next one and binds its variants to
 * VariantList. The selected variant becomes the VariantEditor's DataContext. The _loading flag
 * mutes the handlers that programmatic text and list updates would otherwise trigger. Save refuses
 * to close while any profile has two variants writing the same output file.
 */
using GalleRex.Core.Export;
using GalleRex.Core.Localization;
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GalleRex.App.Windows;

/// <summary>
/// Bearbeitet die Exportprofile (Namen, Zielordner, Varianten). Änderungen werden erst
/// über den Speichern-Button übernommen – die App-Profile bleiben bis dahin unverändert.
/// </summary>
public partial class ProfileEditorWindow : Window
{
    /// <summary>
    /// Every handler edits this list in place, and Save_Click hands this same list to App.Profiles.
    /// </summary>
    private readonly List<ExportProfile> _work;
    /// <summary>
    /// Profile shown in the form; it is null when nothing is selected, and then StoreCurrent does
    /// nothing.
    /// </summary>
    private ExportProfile? _current;
    /// <summary>
    /// True while code itself changes NameBox or the profile list, so TextChanged and
    /// SelectionChanged do not write half-loaded form values back.
    /// </summary>
    private bool _loading;

    public ProfileEditorWindow()
    {
        InitializeComponent();
        _work = App.Profiles.Select(p => p.Clone()).ToList();
        RefreshList();
        if (_work.Count > 0)
            ProfileList.SelectedIndex = 0;
    }

    /// <summary>
    /// Setting ItemsSource to null and back makes the ListBox reread _work, since a List raises no
    /// change notifications. Clearing the source also raises SelectionChanged, which stores the
    /// form into _current first.
    /// </summary>
    private void RefreshList(ExportProfile? select = null)
    {
        ProfileList.ItemsSource = null;
        ProfileList.ItemsSource = _work;
        if (select != null)
            ProfileList.SelectedItem = select;
        DetailPanel.IsEnabled = _work.Count > 0;
    }

    /// <summary>
    /// Copies the form into _current. It must run before _current changes or the list is saved,
    /// because FolderBox and NotesBox have no change handlers of their own. A blank or whitespace
    /// name becomes the localized "Ohne Namen".
    /// </summary>
    private void StoreCurrent()
    {
        if (_current == null)
            return;
        _current.Name = NameBox.Text.Trim().Length > 0 ? NameBox.Text.Trim() : L.T("Ohne Namen");
        _current.TargetFolder = FolderBox.Text.Trim();
        _current.Notes = NotesBox.Text;
    }

    private void ProfileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        StoreCurrent();
        _current = ProfileList.SelectedItem as ExportProfile;
        if (_current == null)
            return;
        // Guard so that setting NameBox.Text does not feed NameBox_TextChanged into the profile
        // being loaded.
        _loading = true;
        NameBox.Text = _current.Name;
        FolderBox.Text = _current.TargetFolder;
        NotesBox.Text = _current.Notes;
        _loading = false;
        // Clearing first forces the list to rebind to the new profile's variants.
        VariantList.ItemsSource = null;
        VariantList.ItemsSource = _current.Variants;
        VariantList.SelectedIndex = 0;
    }

    /// <summary>
    /// Writes the name live and untrimmed so the list entry follows typing; trimming and the blank
    /// check happen only in StoreCurrent.
    /// </summary>
    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || _current == null) return;
        _current.Name = NameBox.Text;
        // Items.Refresh can disturb the selection, so _loading keeps SelectionChanged from running
        // StoreCurrent mid-typing, and the captured item is reselected.
        _loading = true;
        var sel = ProfileList.SelectedItem;
        ProfileList.Items.Refresh();
        ProfileList.SelectedItem = sel;
        _loading = false;
    }

    private void VariantList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        VariantEditor.DataContext = VariantList.SelectedItem as ExportVariant;
        VariantEditor.IsEnabled = VariantList.SelectedItem != null;
    }

    /// <summary>
    /// Refreshes the variant list so edited names show up, then reselects the variant being edited.
    /// </summary>
    private void VariantEditor_Changed(object? sender, EventArgs e)
    {
        var sel = VariantList.SelectedItem;
        VariantList.Items.Refresh();
        VariantList.SelectedItem = sel;
    }

    private void NewProfile_Click(object sender, RoutedEventArgs e)
    {
        StoreCurrent();
        var p = new ExportProfile { Name = L.T("Neues Profil") };
        _work.Add(p);
        RefreshList(p);
        // Focus plus select-all lets typing replace the default name at once.
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void DuplicateProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
            return;
        StoreCurrent();
        // The clone gets a new Id so both profiles stay distinct. StoreCurrent runs just before,
        // so the form's unsaved edits go into the copy too.
        var copy = _current.Clone();
        copy.Id = Guid.NewGuid();
        copy.Name += L.T(" (Kopie)");
        _work.Add(copy);
        RefreshList(copy);
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
            return;
        if (MessageBox.Show(this, L.F("Profil «{0}» löschen?", _current.Name), L.T("Profil löschen"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // _current is cleared before RefreshList, so the SelectionChanged it raises cannot store
        // the form into the removed profile.
        _work.Remove(_current);
        _current = null;
        RefreshList();
        if (_work.Count > 0)
            ProfileList.SelectedIndex = 0;
    }

    private void AddVariant_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
            return;
        // Numbers follow the current count: with two variants the new one is "Variante 3" with
        // suffix _v3. After a removal the number can match an existing suffix; Save_Click reports
        // such duplicates.
        var v = new ExportVariant { Name = L.F("Variante {0}", _current.Variants.Count + 1), FileSuffix = $"_v{_current.Variants.Count + 1}" };
        _current.Variants.Add(v);
        VariantList.Items.Refresh();
        VariantList.SelectedItem = v;
    }

    private void RemoveVariant_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null || VariantList.SelectedItem is not ExportVariant v)
            return;
        // Every profile keeps at least one variant.
        if (_current.Variants.Count <= 1)
        {
            MessageBox.Show(this, L.T("Ein Profil braucht mindestens eine Variante."), L.T("Variante entfernen"));
            return;
        }
        _current.Variants.Remove(v);
        VariantList.Items.Refresh();
        VariantList.SelectedIndex = 0;
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = L.T("Zielordner des Profils"),
            InitialDirectory = Environment.ExpandEnvironmentVariables(FolderBox.Text)
        };
        if (dlg.ShowDialog(this) == true)
            FolderBox.Text = dlg.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        StoreCurrent();
        // Ausgabedateinamen müssen je Profil eindeutig sein (Suffix + Format).
        foreach (var profile in _work)
        {
            // The key is the suffix plus the format's extension, compared ignoring case, so _web
            // and _WEB with the same format collide. Only the first duplicate group found is
            // reported.
            var dup = profile.Variants.GroupBy(v => v.FileSuffix + OutputFormatInfo.Extension(v.Format), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (dup != null)
            {
                MessageBox.Show(this,
                    L.F("Im Profil «{0}» würden mehrere Varianten dieselbe Datei erzeugen (Suffix «{1}»). Bitte unterschiedliche Suffixe vergeben.", profile.Name, dup.First().FileSuffix),
                    L.T("Exportprofile"), MessageBoxButton.OK, MessageBoxImage.Information);
                // Selecting the profile loads it into the form so a suffix can be changed; nothing
                // has been saved.
                ProfileList.SelectedItem = profile;
                return;
            }
        }
        // Reached only when every profile passed. The working list replaces App.Profiles before
        // SaveProfiles runs, and DialogResult true closes the window.
        App.Profiles = _work;
        App.SaveProfiles();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
