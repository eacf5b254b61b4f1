/*
 * Where the program keeps its data. A portable install has a folder "Data" beside the exe and keeps
 * everything there; an installed one keeps it under the user's application data.
 */
namespace GalleRex.Core;

public static class AppPaths
{
    private static readonly string PortableDirectory = Path.Combine(AppContext.BaseDirectory, "Data");

    /// <summary>True when a folder "Data" stands beside the exe.</summary>
    public static bool IsPortable { get; } = Directory.Exists(PortableDirectory);

    public static string DataDirectory { get; } = IsPortable
        ? PortableDirectory
        : Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalleRex")).FullName;

    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public static string ProfilesFile => Path.Combine(DataDirectory, "profiles.json");
    public static string MetadataFile => Path.Combine(DataDirectory, "metadata.json");
}
