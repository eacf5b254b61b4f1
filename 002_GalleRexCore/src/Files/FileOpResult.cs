/*
 * The outcome of one file operation (convert, rename): source, the file written, status and message.
 */
namespace GalleRex.Core.Files;

public sealed record FileOpResult(string Source, string? Target, FileOpStatus Status, string? Message = null);
