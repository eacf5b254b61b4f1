/*
 * Carries recognised text with its language, and supplies the raw Windows Runtime plumbing for
 * driving the OCR engine without a projection. Imports from combase create and free HSTRINGs,
 * start the runtime and look up activation factories. Small helpers read an object's vtable, turn
 * failing HRESULTs into exceptions and release COM pointers. The interface IDs are the keys used
 * when asking for factories and interfaces.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace GalleRex.Core.Imaging;

/// <summary>The text recognised in a picture and the language it was read in.</summary>
public sealed record OcrOutcome(string Text, string Language);

/// <summary>Drives Windows.Media.Ocr.OcrEngine through the Windows Runtime's COM layer (its vtable and activation calls by hand) rather than a projection.</summary>
public static class TextRecognizer
{
#region WinRT (platform types only)
[System.Runtime.InteropServices.DllImport("combase.dll")] private static extern int RoInitialize(int initType);
[System.Runtime.InteropServices.DllImport("combase.dll")] private static extern int RoGetActivationFactory(nint activatableClassId, ref System.Guid iid, out nint factory);
[System.Runtime.InteropServices.DllImport("combase.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern int WindowsCreateString(string source, int length, out nint hstring);
[System.Runtime.InteropServices.DllImport("combase.dll")] private static extern int WindowsDeleteString(nint hstring);
[System.Runtime.InteropServices.DllImport("combase.dll")] private static extern unsafe char* WindowsGetStringRawBuffer(nint hstring, out uint length);

/// <summary>
/// A COM object pointer points to its vtable pointer. Dereferencing it once yields the table of
/// method pointers that calls are made through.
/// </summary>
private static unsafe void** V(nint p) => (void**)*(nint*)p;
/// <summary>
/// A negative HRESULT means failure and is rethrown as an exception. Zero and other positive
/// success codes pass.
/// </summary>
private static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
/// <summary>
/// Ignores a zero pointer, so cleanup can run on interfaces that were never obtained.
/// </summary>
private static void Release(nint p) { if (p != 0) Marshal.Release(p); }
/// <summary>
/// Takes ownership of the HSTRING and deletes it even if copying throws. A zero handle is the
/// runtime's empty string and returns "".
/// </summary>
private static unsafe string ReadHString(nint h) { if (h == 0) return ""; try { uint n; var p = WindowsGetStringRawBuffer(h, out n); return new string(p, 0, (int)n); } finally { WindowsDeleteString(h); } }

/// <summary>Gets the activation factory of a Windows Runtime class for the given interface.</summary>
private static nint Factory(string cls, System.Guid iid)
{
    // The class-name HSTRING is only needed for the lookup and is deleted in `finally`. The
    // returned factory pointer belongs to the caller, who must release it.
    Check(WindowsCreateString(cls, cls.Length, out var h));
    try { Check(RoGetActivationFactory(h, ref iid, out var f)); return f; } finally { WindowsDeleteString(h); }
}
#endregion

static System.Guid IID_IOcrEngineStatics = new System.Guid("5bffa85a-3384-3540-9940-699120d428a8"), IID_ISoftwareBitmapStatics = new System.Guid("df0385db-672f-4a9d-806e-c2442f343e86"), IID_ICryptographicBufferStatics = new System.Guid("320b7e22-3cb0-4cdf-8663-1d28910065eb"), IID_IAsyncInfo = new System.Guid("00000036-0000-0000-c000-000000000046");
const int BitmapPixelFormatBgra8 = 87;

/// <summary>
/// Reads the text in the bitmap with the recognizer for the user's profile languages; null when
/// Windows has no recognizer for any of them.
/// </summary>
public static unsafe OcrOutcome? Recognize(SKBitmap bitmap)
{
    // S_FALSE or a thread already in another apartment both leave the runtime usable.
    RoInitialize(1);
    nint engines = 0, engine = 0, buffers = 0, buffer = 0, bitmaps = 0, soft = 0, op = 0, result = 0, language = 0, text, name;
    try
    {
        // IOcrEngineStatics::TryCreateFromUserProfileLanguages (slot 10) gives no engine, not an
        // error, when no language is installed.
        engines = Factory("Windows.Media.Ocr.OcrEngine", IID_IOcrEngineStatics);
        Check(((delegate* unmanaged<nint, nint*, int>)V(engines)[10])(engines, &engine));
        if (engine == 0) return null;

        // IOcrEngineStatics::get_MaxImageDimension (slot 6): the engine refuses a larger picture,
        // so a longer edge beyond it is scaled down to fit.
        uint max;
        Check(((delegate* unmanaged<nint, uint*, int>)V(engines)[6])(engines, &max));
        var longer = Math.Max(bitmap.Width, bitmap.Height);
        using var fitted = longer > max ? ImageOps.Resize(bitmap, (int)(bitmap.Width * (long)max / longer), (int)(bitmap.Height * (long)max / longer)) : null;
        bitmap = fitted ?? bitmap;

        // The pixels go as tightly packed BGRA8 rows: CryptographicBuffer.CreateFromByteArray
        // (slot 9) wraps them in an IBuffer, SoftwareBitmap.CreateCopyFromBuffer (slot 9) copies
        // that into a bitmap.
        int w = bitmap.Width, h = bitmap.Height;
        var pixels = new byte[w * h * 4];
        fixed (byte* p = pixels)
        {
            using (var source = bitmap.PeekPixels())
                source.ReadPixels(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul), (nint)p, w * 4, 0, 0);
            buffers = Factory("Windows.Security.Cryptography.CryptographicBuffer", IID_ICryptographicBufferStatics);
            Check(((delegate* unmanaged<nint, uint, byte*, nint*, int>)V(buffers)[9])(buffers, (uint)pixels.Length, p, &buffer));
        }
        bitmaps = Factory("Windows.Graphics.Imaging.SoftwareBitmap", IID_ISoftwareBitmapStatics);
        Check(((delegate* unmanaged<nint, nint, int, int, int, nint*, int>)V(bitmaps)[9])(bitmaps, buffer, BitmapPixelFormatBgra8, w, h, &soft));

        // IOcrEngine::RecognizeAsync (slot 6), then IAsyncOperation::GetResults (slot 8).
        Check(((delegate* unmanaged<nint, nint, nint*, int>)V(engine)[6])(engine, soft, &op));
        Await(op);
        Check(((delegate* unmanaged<nint, nint*, int>)V(op)[8])(op, &result));
        // IOcrResult::get_Text (slot 8); IOcrEngine::get_RecognizerLanguage (slot 7) and
        // ILanguage::get_DisplayName (slot 7).
        Check(((delegate* unmanaged<nint, nint*, int>)V(result)[8])(result, &text));
        var read = ReadHString(text);
        Check(((delegate* unmanaged<nint, nint*, int>)V(engine)[7])(engine, &language));
        Check(((delegate* unmanaged<nint, nint*, int>)V(language)[7])(language, &name));
        return new OcrOutcome(read, ReadHString(name));
    }
    finally
    {
        Release(language); Release(result); Release(op); Release(soft); Release(bitmaps);
        Release(buffer); Release(buffers); Release(engine); Release(engines);
    }
}

/// <summary>
/// Waits for a Windows Runtime operation through its IAsyncInfo: get_Status (slot 7) until it
/// leaves Started (0); Completed (1) returns, Canceled or Error rethrows get_ErrorCode (slot 8).
/// </summary>
private static unsafe void Await(nint operation)
{
    Check(Marshal.QueryInterface(operation, in IID_IAsyncInfo, out var info));
    try
    {
        int status;
        while (true)
        {
            Check(((delegate* unmanaged<nint, int*, int>)V(info)[7])(info, &status));
            if (status != 0) break;
            Thread.Sleep(5);
        }
        if (status == 1) return;
        int hr;
        Check(((delegate* unmanaged<nint, int*, int>)V(info)[8])(info, &hr));
        // A canceled operation carries no error code; E_ABORT stands in for it.
        Check(hr < 0 ? hr : unchecked((int)0x80004004));
    }
    finally { Release(info); }
}
}
