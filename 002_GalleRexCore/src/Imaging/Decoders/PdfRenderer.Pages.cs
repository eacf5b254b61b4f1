/*
 * The PDF renderer's page calls. Info opens the document and reports a page's size in 96-dpi
 * units with the page count; Render draws a page at the requested size with a transparent
 * background into PNG bytes in an HGLOBAL stream and decodes them. The document is loaded from a
 * random-access stream over the file through IPdfDocumentStatics; every asynchronous step is
 * awaited through IAsyncInfo within Timeout.
 */
using System.Runtime.InteropServices;
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

internal static partial class PdfRenderer
{
    public static unsafe (double W, double H, int Pages) Info(string path, int page)
    {
        nint pg = 0;
        try
        {
            pg = OpenPage(path, page, out var pages);
            // IPdfPage::get_Size (slot 10): Windows.Foundation.Size, width and height as floats.
            float* size = stackalloc float[2];
            Check(((delegate* unmanaged<nint, float*, int>)V(pg)[10])(pg, size));
            return (size[0], size[1], pages);
        }
        catch (Exception ex) when (ex is not ImageLoadException)
        {
            throw Wrap(ex);
        }
        finally
        {
            Release(pg);
        }
    }

    public static unsafe SKBitmap Render(string path, int width, int height, int page)
    {
        nint pg = 0, name = 0, instance = 0, options = 0, stream = 0, ras = 0, action = 0;
        try
        {
            pg = OpenPage(path, page, out _);
            name = HString("Windows.Data.Pdf.PdfPageRenderOptions");
            Check(RoActivateInstance(name, out instance));
            Check(Marshal.QueryInterface(instance, in IID_IPdfPageRenderOptions, out options));
            // IPdfPageRenderOptions: put_DestinationWidth 9, put_DestinationHeight 11,
            // put_BackgroundColor 13. Windows.UI.Color is the four bytes A, R, G, B; all zero is
            // transparent, so a page that paints nothing comes out empty.
            var o = V(options);
            Check(((delegate* unmanaged<nint, uint, int>)o[9])(options, (uint)width));
            Check(((delegate* unmanaged<nint, uint, int>)o[11])(options, (uint)height));
            Check(((delegate* unmanaged<nint, uint, int>)o[13])(options, 0));

            Check(CreateStreamOnHGlobal(0, true, out stream));
            Check(CreateRandomAccessStreamOverStream(stream, 0, ref IID_IRandomAccessStream, out ras));
            // IPdfPage::RenderWithOptionsToStreamAsync (slot 7) writes PNG, the default encoder.
            Check(((delegate* unmanaged<nint, nint, nint, nint*, int>)V(pg)[7])(pg, ras, options, &action));
            Await(action);
            // IRandomAccessStream::get_Size (slot 6) is the PNG's length.
            ulong length;
            Check(((delegate* unmanaged<nint, ulong*, int>)V(ras)[6])(ras, &length));
            Check(GetHGlobalFromStream(stream, out var hg));
            var bytes = GlobalLock(hg);
            try
            {
                return SKBitmap.Decode(new ReadOnlySpan<byte>((void*)bytes, checked((int)length)))
                    ?? throw new ImageLoadException(L.T("Die PDF-Seite konnte nicht dargestellt werden."));
            }
            finally
            {
                GlobalUnlock(hg);
            }
        }
        catch (Exception ex) when (ex is not ImageLoadException)
        {
            throw Wrap(ex);
        }
        finally
        {
            Release(action); Release(ras); Release(stream); Release(options); Release(instance); Release(pg);
            if (name != 0) WindowsDeleteString(name);
        }
    }

    /// <summary>
    /// Loads the document and returns its page <paramref name="page"/> (an IPdfPage the caller
    /// releases) along with the page count.
    /// </summary>
    private static unsafe nint OpenPage(string path, int page, out int pages)
    {
        // S_FALSE or a thread already in another apartment both leave the runtime usable.
        RoInitialize(1);
        nint name = 0, statics = 0, file = 0, op = 0, result = 0, doc = 0, pg;
        try
        {
            name = HString("Windows.Data.Pdf.PdfDocument");
            Check(RoGetActivationFactory(name, ref IID_IPdfDocumentStatics, out statics));
            // FileAccessMode.Read = 0.
            Check(CreateRandomAccessStreamOnFile(path, 0, ref IID_IRandomAccessStream, out file));
            // IPdfDocumentStatics::LoadFromStreamAsync (slot 8), then GetResults (slot 8).
            Check(((delegate* unmanaged<nint, nint, nint*, int>)V(statics)[8])(statics, file, &op));
            Await(op);
            Check(((delegate* unmanaged<nint, nint*, int>)V(op)[8])(op, &result));
            Check(Marshal.QueryInterface(result, in IID_IPdfDocument, out doc));
            // IPdfDocument: GetPage 6, get_PageCount 7.
            uint count;
            Check(((delegate* unmanaged<nint, uint*, int>)V(doc)[7])(doc, &count));
            pages = (int)count;
            if (page < 0 || page >= pages) throw new ImageLoadException(L.T("Diese Seite gibt es nicht."));
            Check(((delegate* unmanaged<nint, uint, nint*, int>)V(doc)[6])(doc, (uint)page, &pg));
            return pg;
        }
        finally
        {
            Release(doc); Release(result); Release(op); Release(file); Release(statics);
            if (name != 0) WindowsDeleteString(name);
        }
    }

    /// <summary>
    /// Waits for an asynchronous call through its IAsyncInfo: get_Status (slot 7) until it leaves
    /// Started (0). Completed (1) returns; Canceled or Error rethrows get_ErrorCode (slot 8); past
    /// Timeout the call is cancelled (Cancel, slot 9) and OperationCanceledException thrown.
    /// </summary>
    private static unsafe void Await(nint operation)
    {
        Check(Marshal.QueryInterface(operation, in IID_IAsyncInfo, out var info));
        try
        {
            var until = DateTime.UtcNow + Timeout;
            int status;
            while (true)
            {
                Check(((delegate* unmanaged<nint, int*, int>)V(info)[7])(info, &status));
                if (status != 0) break;
                if (DateTime.UtcNow > until)
                {
                    ((delegate* unmanaged<nint, int>)V(info)[9])(info);
                    throw new OperationCanceledException();
                }
                Thread.Sleep(5);
            }
            if (status == 1) return;
            int hr;
            Check(((delegate* unmanaged<nint, int*, int>)V(info)[8])(info, &hr));
            // A canceled operation carries no error code; E_ABORT stands in for it.
            Check(hr < 0 ? hr : unchecked((int)0x80004004));
        }
        finally
        {
            Release(info);
        }
    }
}
