using System.Text.Json.Serialization;

namespace GalleRex.Core.Files;

/// <summary>The file managers free-form color label (beyond stars).</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ColorLabel
{
    /// <summary>No label (the default).</summary>
    None,
    /// <summary>Red.</summary>
    Red,
    /// <summary>Yellow.</summary>
    Yellow,
    /// <summary>Green.</summary>
    Green,
    /// <summary>Blue.</summary>
    Blue,
    /// <summary>Purple.</summary>
    Purple
}

/// <summary>Status of a rename / duplicate-move / duplicate-delete for one file.</summary>
public enum RenameStatus
{
    /// <summary>Will be applied as named.</summary>
    Ok,
    /// <summary>The name would not change; not applied.</summary>
    Unchanged,
    /// <summary>Another file already takes that name.</summary>
    Conflict,
    /// <summary>The name is not a valid file name.</summary>
    Invalid
}

/// <summary>Status of an import-files operation for one source file.</summary>
public enum ImportStatus
{
    /// <summary>Would be (or was) copied.</summary>
    Planned,
    /// <summary>An identical copy is already in the library; skipped.</summary>
    AlreadyThere,
    /// <summary>Copied (or moved) successfully.</summary>
    Done,
    /// <summary>The copy failed.</summary>
    Failed
}

/// <summary>Per-file outcome of an apply-changes / duplicate / archive operation.</summary>
public enum FileOpStatus
{
    /// <summary>The operation succeeded.</summary>
    Done,
    /// <summary>Skipped (e.g. missing file, or no change).</summary>
    Skipped,
    /// <summary>Failed.</summary>
    Failed,
    /// <summary>Cancelled before this file was processed.</summary>
    Cancelled
}

/// <summary>What to do when a target file already exists.</summary>
public enum ConflictChoice
{
    /// <summary>Replace the existing file.</summary>
    Overwrite,
    /// <summary>Keep both by choosing another name.</summary>
    Rename,
    /// <summary>Leave this file out.</summary>
    Skip,
    /// <summary>Stop the whole operation.</summary>
    Cancel
}

/// <summary>How date and time are written into a file name.</summary>
public enum DateNameStyle
{
    /// <summary>Dashes in the date, underscore before the time.</summary>
    DashUnderscore,
    /// <summary>Dashes in the date, space before the time.</summary>
    DashSpace,
    /// <summary>No separators.</summary>
    Compact
}

/// <summary>How duplicates are matched.</summary>
public enum DuplicateMode
{
    /// <summary>Byte-identical files.</summary>
    Identical,
    /// <summary>Visually similar images.</summary>
    Similar
}

/// <summary>Case of the file extension after renaming.</summary>
public enum ExtensionCase
{
    /// <summary>Leave as it is.</summary>
    Keep,
    /// <summary>Lower case.</summary>
    Lower,
    /// <summary>Upper case.</summary>
    Upper
}

/// <summary>Folder layout for imported files.</summary>
public enum ImportFolders
{
    /// <summary>One folder per day.</summary>
    Day,
    /// <summary>One folder per month.</summary>
    Month,
    /// <summary>One folder per year.</summary>
    Year,
    /// <summary>No subfolders.</summary>
    None
}

/// <summary>Naming of imported files.</summary>
public enum ImportNames
{
    /// <summary>Keep the original name.</summary>
    Keep,
    /// <summary>Prefix the original name with the date.</summary>
    DatePrefix,
    /// <summary>Name by date only.</summary>
    DateOnly
}
