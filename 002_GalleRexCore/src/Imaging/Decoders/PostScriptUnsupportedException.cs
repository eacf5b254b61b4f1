/*
 * Signals that PostScript content cannot be handled, carrying a ready-made message.
 */
namespace GalleRex.Core.Imaging.Decoders;

/// <summary>Spezifischer Fehler: PostScript-Inhalt wird nicht unterstützt.</summary>
internal sealed class PostScriptUnsupportedException : Exception
{
    public PostScriptUnsupportedException(string message) : base(message) { }
}
