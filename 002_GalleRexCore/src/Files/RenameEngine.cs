/*
 * Defines the settings for a batch rename and the per-file result record holding source, new name
 * and path, status and message.
 */
namespace GalleRex.Core.Files;

public sealed class RenameOptions
{
    public string Pattern { get; set; } = "{name}";
    public int Start { get; set; } = 1;
    public int Step { get; set; } = 1;
    public string Find { get; set; } = "";
    public string Replace { get; set; } = "";
    public ExtensionCase ExtensionCase { get; set; }
}

public sealed record RenameItem(string Source, string NewName, string NewPath, RenameStatus Status, string Message);
