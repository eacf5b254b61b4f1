/*
 * Declares native entry points, helpers, interface IDs and error mapping for driving the Windows
 * PDF renderer through raw COM calls. Activation and HSTRING functions come from combase,
 * random-access streams from shcore, and HGLOBAL streams from ole32 and kernel32. V, Check,
 * Release and HString handle pointers and HRESULTs, and Wrap turns failures into
 * ImageLoadException.
 */
using System.Runtime.InteropServices;
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

/// <summary>
/// Rendert PDF-Dateien über die in Windows eingebaute PDF-Darstellung
/// (Windows.Data.Pdf.PdfDocument). Die Schnittstelle wird hier gezielt per COM-Aufruf
/// genutzt, ohne dass die Windows-SDK-Projektion referenziert werden muss.
/// </summary>
internal static partial class PdfRenderer
{
    // ---- P/Invoke auf die Windows-Runtime -------------------------------
    [DllImport("combase.dll")] private static extern int RoInitialize(int initType);
    /// <summary>
    /// Returns a class's activation factory for the requested interface, whereas RoActivateInstance
    /// creates an instance through the default constructor; both take the class name as an HSTRING.
    /// </summary>
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(
        IntPtr activatableClassId, ref Guid iid, out IntPtr factory);
    [DllImport("combase.dll")] private static extern int RoActivateInstance(
        IntPtr activatableClassId, out IntPtr instance);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(
        string source, int length, out IntPtr hstring);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(IntPtr hstring);

    /// <summary>
    /// Opens a file path directly as a WinRT random-access stream.
    /// CreateRandomAccessStreamOverStream instead wraps an existing COM IStream, such as one from
    /// CreateStreamOnHGlobal.
    /// </summary>
    [DllImport("shcore.dll", CharSet = CharSet.Unicode)] private static extern int CreateRandomAccessStreamOnFile(
        string path, uint accessMode, ref Guid riid, out IntPtr stream);
    [DllImport("shcore.dll")] private static extern int CreateRandomAccessStreamOverStream(
        IntPtr stream, uint options, ref Guid riid, out IntPtr ras);

    [DllImport("ole32.dll")] private static extern int CreateStreamOnHGlobal(
        IntPtr hGlobal, bool deleteOnRelease, out IntPtr stream);
    [DllImport("ole32.dll")] private static extern int GetHGlobalFromStream(
        IntPtr stream, out IntPtr hGlobal);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr h);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr h);

    /// <summary>
    /// Reads the first pointer stored in a COM object, its method table, so that interface methods
    /// can be called by slot index.
    /// </summary>
    private static unsafe void** V(IntPtr p) => (void**)*(IntPtr*)p;

    /// <summary>
    /// Negative HRESULTs are failures and become exceptions; zero and positive codes pass through.
    /// </summary>
    private static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
    /// <summary>
    /// Zero pointers are skipped, so it can be called on a pointer that was never filled.
    /// </summary>
    private static void Release(IntPtr p) { if (p != IntPtr.Zero) Marshal.Release(p); }
    /// <summary>
    /// The returned HSTRING must later be freed with WindowsDeleteString.
    /// </summary>
    private static IntPtr HString(string s) { Check(WindowsCreateString(s, s.Length, out var h)); return h; }

    // ---- WinRT-Schnittstellen (per IID) ----------------------------------
    private static Guid IID_IPdfDocumentStatics = new("433a0b5f-c007-4788-90f2-08143d922599");
    /// <summary>
    /// These Guids are not readonly because the imports take them by ref, which a static readonly
    /// field cannot supply outside a static constructor.
    /// </summary>
    private static Guid IID_IPdfDocument        = new("ac7ebedd-80fa-4089-846e-81b77ff5a86c");
    private static Guid IID_IPdfPageRenderOptions = new("3c98056f-b7cf-4c29-9a04-52d90267f425");
    private static Guid IID_IRandomAccessStream = new("905a0fe1-bc53-11df-8c49-001e4fc686da");
    private static Guid IID_IAsyncInfo          = new("00000036-0000-0000-c000-000000000046");

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>Übersetzt Ausnahmen des PDF-Renderers in verständliche Ladefehler.</summary>
    private static ImageLoadException Wrap(Exception ex) => ex switch
    {
        DllNotFoundException or EntryPointNotFoundException or TypeLoadException =>
            new ImageLoadException(L.T("Der PDF-Renderer von Windows ist auf diesem System nicht verfügbar."), ex),
        OperationCanceledException =>
            new ImageLoadException(L.T("Die PDF-Darstellung hat zu lange gedauert."), ex),
        _ => new ImageLoadException(L.T("Die PDF-Fassung der Datei ist beschädigt oder geschützt."), ex),
    };
}
