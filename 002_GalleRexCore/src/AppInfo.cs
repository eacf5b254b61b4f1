/*
 * The running program's version, read once from the entry assembly (the executing one when there
 * is none), for the update check and the texts that name the installed version.
 */
namespace GalleRex.Core;

using System.Reflection;

public static class AppInfo
{
    public static Version Version { get; } =
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version ?? new Version(1, 0, 0);

    /// <summary>Dreistellig, z. B. 1.0.0.</summary>
    public static string VersionText => Version.ToString(3);
}
