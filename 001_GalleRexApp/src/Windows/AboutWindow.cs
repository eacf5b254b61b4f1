/*
 * The "Help" window: program name, installed version and the page with all releases. OpenLink
 * opens a web address in the default browser for this window and the update dialog, and says so
 * in a message box when Windows cannot open it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GalleRex.Core;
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
