/*
 * A file could not be read as an image; the message is meant for the user.
 */
namespace GalleRex.Core.Imaging;

public sealed class ImageLoadException : Exception
{
    public ImageLoadException(string message) : base(message) { }
    public ImageLoadException(string message, Exception? inner) : base(message, inner) { }
}
