/*
 * The "Help" window: program name, installed version, the page with all releases and the formats of
 * the Core FormatCatalog. OpenLink opens a web address in the default browser for this window and
 * the update dialog, and says so in a message box when Windows cannot open it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GalleRex.Core;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;
using GalleRex.Core.Update;

namespace GalleRex.App.Windows;

public sealed class AboutWindow : SmallDialog
{
    public AboutWindow() : base(L.T("Über GalleRex"))
    {
        var panel = new StackPanel { Margin = new Thickness(20), MinWidth = 340 };
        panel.Children.Add(new TextBlock { Text = "GalleRex", FontSize = 22, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(Text(L.F("Version {0}", AppInfo.VersionText), small: true, top: 2));
        panel.Children.Add(Text(L.T("Bilder ansehen, ordnen, bearbeiten und exportieren; Bildschirmaufnahmen mit Editor."), top: 12));

        Hyperlink link = new(new Run(L.T("Alle Versionen auf GitHub"))) { NavigateUri = new Uri(UpdateCheck.ReleasesPage) };
        link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
        link.RequestNavigate += (_, e) => { OpenLink(this, e.Uri.AbsoluteUri); e.Handled = true; };
        panel.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 8, 0, 0) });

        // The formats GalleRex reads and writes, with what each is good for and how it is read.
        var formats = new StackPanel();
        foreach (var f in FormatCatalog.All())
        {
            formats.Children.Add(new TextBlock { Text = $"{f.Name}  ({string.Join(", ", f.Extensions)})", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            formats.Children.Add(Text(f.Description));
            var how = string.Join(" ", new[] { f.ReadNote, f.CodecHint is null ? null : L.F("Benötigt {0}.", f.CodecHint) }.Where(t => !string.IsNullOrEmpty(t)));
            if (how.Length > 0) formats.Children.Add(Text(how, small: true));
        }
        panel.Children.Add(new Expander { Header = L.T("Unterstützte Formate"), Margin = new Thickness(0, 12, 0, 0),
            Content = new ScrollViewer { Content = formats, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });

        panel.Children.Add(ButtonRow(MakeButton(L.T("Schliessen"), (_, _) => Close(), isDefault: true, isCancel: true)));
        Content = panel;
    }

    public static void OpenLink(Window owner, string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, L.F("Die Adresse konnte nicht geöffnet werden:\n{0}\n\n{1}", url, ex.Message),
                "GalleRex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
