/*
 * Registers the program with Windows Explorer by writing keys under one hive's Software key. It
 * writes a ProgId with an icon and an open command, an Applications entry, an OpenWithProgids
 * value for each extension, a Capabilities key, and a RegisteredApplications value that points to
 * that key. For picks the hive from a RegistrationScope, while RegisteredExe and Offers read the
 * state back. Detect searches the user hive before the machine hive. Register and Unregister both
 * end with a shell notification, so Explorer reloads its association data.
 */
using System.Runtime.InteropServices;
using GalleRex.Core.Imaging;
using GalleRex.Core.Localization;
using Microsoft.Win32;

namespace GalleRex.Core.Shell;

/// <summary>
/// Anmeldung beim Windows-Explorer:
/// · OpenWithProgids und Applications-Eintrag: erscheint im „Öffnen mit"-Menü.
/// · Capabilities + RegisteredApplications: erscheint in „Einstellungen ▸ Apps ▸ Standard-Apps",
///   ohne die Zeile zu verändern, die der Benutzer dort gewählt hat.
///
/// Geschrieben wird unter HKEY_CURRENT_USER oder HKEY_LOCAL_MACHINE. <see cref="For"/> öffnet den
/// Software-Schlüssel schreibend und weicht ohne Schreibrecht auf einen lesenden Zugriff aus.
/// </summary>
public sealed class ShellRegistration
{
    public const string AppName = "GalleRex";
    public const string ProgId = "GalleRex.Bild";
    /// <summary>
    /// This path starts at the hive root, as the RegisteredApplications value needs it. It names
    /// the same key as CapabilitiesKey, which is relative to the Software key held in _software.
    /// </summary>
    public const string CapabilitiesPath = @"Software\DORVETO.CH\GalleRex\Capabilities";

    private const string CapabilitiesKey = @"DORVETO.CH\GalleRex\Capabilities";

    private const int SHCNE_ASSOCCHANGED = 0x08000000;

    private const string ExeName = "GalleRex.exe";

    /// <summary>
    /// The hive's Software key; every path in this class is relative to it.
    /// </summary>
    private readonly RegistryKey _software;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public ShellRegistration(RegistryKey software) => _software = software;

    public static ShellRegistration For(RegistrationScope scope)
    {
        var hive = scope == RegistrationScope.Machine ? Registry.LocalMachine : Registry.CurrentUser;
        RegistryKey? writable = null;
        try { writable = hive.OpenSubKey(@"Software", writable: true); }
        catch (System.Security.SecurityException) { /* ohne Schreibrecht: lesender Weg unten */ }
        catch (UnauthorizedAccessException) { }
        // When the writable open is denied, the read-only key still serves RegisteredExe, Offers
        // and Detect. The writing methods need a writable key.
        return new ShellRegistration(writable ?? hive.OpenSubKey(@"Software", writable: false)!);
    }

    public static IReadOnlyList<string> Extensions =>
        SupportedFormats.All.Select(e => e.ToLowerInvariant()).OrderBy(e => e).ToList();

    /// <summary>Pfad des registrierten Programms, oder null, wenn es nicht registriert ist.</summary>
    public string? RegisteredExe()
    {
        // Counts as registered only when both the RegisteredApplications value and the ProgId's
        // open command exist.
        using var reg = _software.OpenSubKey(@"RegisteredApplications");
        if (reg?.GetValue(AppName) is not string)
        {
            return null;
        }
        using var cmd = _software.OpenSubKey(@"Classes\" + ProgId + @"\shell\open\command");
        if (cmd?.GetValue(null) is not string command)
        {
            return null;
        }
        // A quoted path ends at its closing quote: for the command "C:\Tools\viewer.exe" "%1" the
        // result is C:\Tools\viewer.exe, and an empty pair of quotes gives null. An unquoted
        // command ends at its first space.
        var path = command.Trim();
        if (path.StartsWith('"'))
        {
            var end = path.IndexOf('"', 1);
            return end > 1 ? path[1..end] : null;
        }
        var space = path.IndexOf(' ');
        return space > 0 ? path[..space] : path;
    }

    public bool IsRegistered => RegisteredExe() != null;

    public bool Offers(string ext)
    {
        using var progIds = _software.OpenSubKey(@"Classes\" + ext + @"\OpenWithProgids");
        // Value names are compared ignoring case. The extension must carry its leading dot, as in
        // Extensions.
        return progIds?.GetValueNames().Contains(ProgId, StringComparer.OrdinalIgnoreCase) == true;
    }

    public void Register(string exePath, IEnumerable<string>? extensions = null)
    {
        // Without a list, every supported extension is registered. The list is materialised once
        // because three loops below walk it.
        var exts = (extensions ?? Extensions).ToList();
        // Both the program path and the %1 argument are quoted so that paths with spaces survive.
        // The icon reference selects the first icon in the executable.
        var command = $"\"{exePath}\" \"%1\"";
        var iconRef = $"\"{exePath}\",0";
        var sw = _software;

        using (var prog = sw.CreateSubKey(@"Classes\" + ProgId)!)
        {
            // The default value is translated at the moment of registration, while
            // FriendlyTypeName stays fixed.
            prog.SetValue(null, L.T("Bild (GalleRex)"));
            prog.SetValue("FriendlyTypeName", "Bild (GalleRex)");
            using (var icon = prog.CreateSubKey("DefaultIcon")!)
            {
                icon.SetValue(null, iconRef);
            }
            using (var cmd = prog.CreateSubKey(@"shell\open\command")!)
            {
                cmd.SetValue(null, command);
            }
        }

        using (var app = sw.CreateSubKey(@"Classes\Applications\" + ExeName)!)
        {
            app.SetValue("FriendlyAppName", AppName);
            using (var cmd = app.CreateSubKey(@"shell\open\command")!)
            {
                cmd.SetValue(null, command);
            }
            // SupportedTypes is rebuilt from scratch, so an extension dropped from the list no
            // longer appears under the Applications entry.
            app.DeleteSubKeyTree("SupportedTypes", throwOnMissingSubKey: false);
            using var supported = app.CreateSubKey("SupportedTypes")!;
            foreach (var ext in exts)
            {
                supported.SetValue(ext, "");
            }
        }

        // Each extension only gets a value named after the ProgId. This adds the program to the
        // Open with menu without changing the extension's current default.
        foreach (var ext in exts)
        {
            using var progIds = sw.CreateSubKey(@"Classes\" + ext + @"\OpenWithProgids")!;
            progIds.SetValue(ProgId, "");
        }

        using (var caps = sw.CreateSubKey(CapabilitiesKey)!)
        {
            caps.SetValue("ApplicationName", AppName);
            caps.SetValue("ApplicationDescription", "Bildbetrachter und Bildmanager – Sollavo-Freeware der DORVETO.CH GmbH");
            caps.SetValue("ApplicationIcon", iconRef);
            // FileAssociations is cleared first, so Default Apps lists exactly the extensions of
            // this call.
            caps.DeleteSubKeyTree("FileAssociations", throwOnMissingSubKey: false);
            using var fa = caps.CreateSubKey("FileAssociations")!;
            foreach (var ext in exts)
            {
                fa.SetValue(ext, ProgId);
            }
        }

        // Written last, once the Capabilities key it points to is complete.
        using (var ra = sw.CreateSubKey(@"RegisteredApplications")!)
        {
            ra.SetValue(AppName, CapabilitiesPath);
        }

        NotifyShell();
    }

    public void Unregister()
    {
        var sw = _software;
        // Cleanup covers every supported extension plus any still listed under Capabilities, so
        // extensions registered earlier but no longer supported are removed too. The
        // case-insensitive set handles each extension once.
        var offered = new HashSet<string>(Extensions, StringComparer.OrdinalIgnoreCase);
        using (var fa = sw.OpenSubKey(@"DORVETO.CH\GalleRex\Capabilities\FileAssociations"))
        {
            if (fa != null)
            {
                foreach (var ext in fa.GetValueNames())
                {
                    offered.Add(ext);
                }
            }
        }

        foreach (var ext in offered)
        {
            using var progIds = sw.OpenSubKey(@"Classes\" + ext + @"\OpenWithProgids", writable: true);
            if (progIds == null)
            {
                continue;
            }
            // Only this program's value is removed. The key itself is deleted only when nothing
            // else remains in it, so other programs' entries stay. The handle is closed before the
            // key is deleted.
            progIds.DeleteValue(ProgId, throwOnMissingValue: false);
            var empty = progIds.ValueCount == 0 && progIds.SubKeyCount == 0;
            progIds.Close();
            if (empty)
            {
                sw.DeleteSubKey(@"Classes\" + ext + @"\OpenWithProgids", throwOnMissingSubKey: false);
            }
        }

        // Missing keys are tolerated, so Unregister also runs on a partial or absent registration.
        sw.DeleteSubKeyTree(@"Classes\" + ProgId, throwOnMissingSubKey: false);
        sw.DeleteSubKeyTree(@"Classes\Applications\" + ExeName, throwOnMissingSubKey: false);
        sw.DeleteSubKeyTree(CapabilitiesKey, throwOnMissingSubKey: false);
        // Once the Capabilities key is gone, the program's key and then its parent are removed if
        // they are now empty.
        DeleteIfEmpty(sw, @"DORVETO.CH\GalleRex");

        using (var ra = sw.OpenSubKey(@"RegisteredApplications", writable: true))
        {
            ra?.DeleteValue(AppName, throwOnMissingValue: false);
        }

        NotifyShell();
    }

    /// <summary>
    /// Checks relative and then its parent, child first, so removing the child can empty the parent
    /// in the same pass. For A\B it tries A\B, then A. relative must contain a backslash.
    /// </summary>
    private static void DeleteIfEmpty(RegistryKey sw, string relative)
    {
        foreach (var candidate in new[] { relative, relative[..relative.LastIndexOf('\\')] })
        {
            using var key = sw.OpenSubKey(candidate);
            if (key == null)
            {
                continue;
            }
            var empty = key.ValueCount == 0 && key.SubKeyCount == 0;
            key.Close();
            if (empty)
            {
                sw.DeleteSubKey(candidate, throwOnMissingSubKey: false);
            }
        }
    }

    private static void NotifyShell()
    {
        try
        {
            // Flags 0 with no items is the plain form of this event. A failure is ignored because
            // the registry is already written.
            SHChangeNotify(SHCNE_ASSOCCHANGED, 0, nint.Zero, nint.Zero);
        }
        catch
        {
            // die Benachrichtigung der Shell ist nicht zwingend
        }
    }

    /// <summary>Sucht die Registrierung zuerst unter HKCU, dann unter HKLM.</summary>
    public static (RegistrationScope Scope, string? Exe) Detect()
    {
        // The user hive is tried first, and a scope that can't be read is skipped. None with no
        // path means neither hive holds a registration.
        foreach (var scope in new[] { RegistrationScope.CurrentUser, RegistrationScope.Machine })
        {
            try
            {
                var exe = For(scope).RegisteredExe();
                if (exe != null)
                {
                    return (scope, exe);
                }
            }
            catch
            {
                // Schlüssel je nach Rechten nicht lesbar
            }
        }
        return (RegistrationScope.None, null);
    }
}
