/*
 * Runs the update check for the settings button and for the start. CheckNowAsync asks
 * UpdateCheck for a newer release and opens UpdateDialog for it, or says in a message box that
 * the installed version is current or why the check failed. CheckAutomaticallyAsync does the same
 * at most once a day while the setting CheckForUpdates is on, stays silent when nothing is new or
 * the check fails, and passes over the release the user chose to skip.
 */
using System.Windows;
using GalleRex.App.Windows;
using GalleRex.Core;
using GalleRex.Core.Update;
using L = GalleRex.Core.Localization.L;

namespace GalleRex.App.Services;

public static class UpdateService
{
    public static async Task CheckNowAsync(Window owner)
    {
        ReleaseInfo? release;
        try
        {
            release = await FindNewerAsync();
        }
        catch (Exception e)
        {
            MessageBox.Show(owner, L.F("Die Suche nach Updates ist fehlgeschlagen:\n{0}", e.Message), L.T("Aktualisierung"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (release is null)
        {
            MessageBox.Show(owner, L.F("GalleRex {0} ist die neueste Version.", AppInfo.VersionText), L.T("Aktualisierung"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new UpdateDialog(release, automatic: false) { Owner = owner }.ShowDialog();
    }

    /// <summary>Beim Start: höchstens einmal täglich, still, wenn nichts Neues da ist oder die Suche scheitert.</summary>
    public static async Task CheckAutomaticallyAsync(Window owner)
    {
        AppSettings settings = App.Settings;
        if (!settings.CheckForUpdates || settings.LastUpdateCheck is DateTime last && DateTime.Now - last < TimeSpan.FromDays(1))
        {
            return;
        }
        settings.LastUpdateCheck = DateTime.Now;
        settings.Save();
        ReleaseInfo? release;
        try
        {
            release = await FindNewerAsync();
        }
        catch
        {
            return;
        }
        if (release is null || release.Version.ToString(3) == settings.SkippedUpdate)
        {
            return;
        }
        new UpdateDialog(release, automatic: true) { Owner = owner }.ShowDialog();
    }

    private static async Task<ReleaseInfo?> FindNewerAsync()
    {
        using System.Net.Http.HttpClient http = UpdateCheck.CreateClient();
        return await UpdateCheck.FindNewerAsync(http, AppInfo.Version, CancellationToken.None);
    }
}
