/*
 * Carries recognised text with its language, and supplies the raw Windows Runtime plumbing for
 * driving the OCR engine without a projection. Imports from combase create and free HSTRINGs,
 * start the runtime and look up activation factories. Small helpers read an object's vtable, turn
 * failing HRESULTs into exceptions and release COM pointers. The interface IDs are the keys used
 * when asking for factories and interfaces.
 */
using System.Runtime.InteropServices;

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
}
