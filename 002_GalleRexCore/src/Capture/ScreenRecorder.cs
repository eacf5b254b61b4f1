/*
 * Records a screen area to an MP4 file on its own background thread, using Media Foundation for
 * encoding and GDI for capture. The constructor validates the area and fixes the even output size.
 * Start launches the worker and waits for it to report that it has started or failed. Pause and
 * Resume adjust the stopwatch bookkeeping behind Elapsed. StopAsync raises the stop flag and
 * awaits the completion source. AddVideo and AddAudio configure writer streams, FlushAudio writes
 * collected PCM with 100-ns timestamps, and FrameGrabber plus CopyFrame move each captured desktop
 * image into an encoder buffer, scaling it when needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace GalleRex.Core.Capture;

/// <summary>
/// Settings read by ScreenRecorder; MaxWidth and MaxHeight cap the encoded size, not the captured
/// area.
/// </summary>
public sealed class RecorderOptions
{
    public PixelRect Area { get; set; }
    public int FramesPerSecond { get; set; } = 20;
    public bool IncludeCursor { get; set; } = true;
    public AudioSource Audio { get; set; }
    public VideoQuality Quality { get; set; } = VideoQuality.Medium;
    public int MaxWidth { get; set; } = 3840;
    public int MaxHeight { get; set; } = 2160;
}

/// <summary>Records the screen to MP4 on a dedicated thread.</summary>
public sealed partial class ScreenRecorder : IDisposable
{
    private readonly string _path, _tmpPath;
    private readonly RecorderOptions _o;

    private Thread? _thread;
    private readonly Stopwatch _clock = new();
    private volatile bool _stop;
    private volatile bool _paused;
    private TimeSpan _pausedTotal;
    private TimeSpan _pauseStart;
    private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ManualResetEventSlim _started = new();

    public int OutputWidth { get; }
    public int OutputHeight { get; }
    public long FramesWritten { get; private set; }
    public bool IsPaused => _paused;
    /// <summary>True, if the recording captures the audio source selected in the options.</summary>
    public bool HasAudio { get; private set; }
    /// <summary>Shown after the recording when the selected audio source could not be recorded.</summary>
    public string? AudioWarning { get; private set; }
    public Exception? Error { get; private set; }

    /// <summary>Recorded duration — paused time excluded.</summary>
    public TimeSpan Elapsed
    {
        get
        {
            // Example: the clock shows 10 s with 2 s already paused, and a pause began at 7 s, so
            // the result is 10 − 2 − 3 = 5 s.
            var t = _clock.Elapsed - _pausedTotal;
            // The pause still running is not yet in _pausedTotal, so it is subtracted here.
            if (_paused) t -= _clock.Elapsed - _pauseStart;
            return t < TimeSpan.Zero ? TimeSpan.Zero : t;
        }
    }

    public ScreenRecorder(string outputPath, RecorderOptions options)
    {
        _o = options;
        if (_o.Area.Width < 16 || _o.Area.Height < 16) throw new ArgumentException(Localization.L.T("Der Aufnahmebereich ist zu klein."));
        _path = outputPath;
        // Builds a sibling path in the output's folder, from the output's file name plus a fixed
        // suffix.
        _tmpPath = Path.Combine(Path.GetDirectoryName(outputPath)!, Path.GetFileNameWithoutExtension(outputPath) + ".sollavo-tmp.mp4");
        // Even dimensions are required by the encoder; downscale to the output limit.
        var ratio = Math.Min(1.0, Math.Min((double)_o.MaxWidth / _o.Area.Width, (double)_o.MaxHeight / _o.Area.Height));
        // Example: a 5120×1440 area with 3840×2160 limits gives ratio min(1, 0.75, 1.5) = 0.75, so
        // the output is 3840×1080. A 1001×601 area keeps ratio 1 and the mask trims it to
        // 1000×600; the floor of 16 is even, so it survives the mask.
        OutputWidth = Math.Max(16, (int)(_o.Area.Width * ratio)) & ~1;
        OutputHeight = Math.Max(16, (int)(_o.Area.Height * ratio)) & ~1;
    }

    public void Start()
    {
        // A recorder runs once: a second Start, even after stopping, throws.
        if (_thread is not null) throw new InvalidOperationException(Localization.L.T("Läuft bereits."));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        _thread = new Thread(Run) { IsBackground = true, Name = "GalleRex Videoaufnahme", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
        // Waits at most 10 s for the worker's start signal. If the worker reported no Error in
        // that time, Start returns normally.
        _started.Wait(TimeSpan.FromSeconds(10));
        if (Error is not null) throw new InvalidOperationException(Localization.L.T("Die Videoaufnahme konnte nicht gestartet werden: ") + Error.Message, Error);
    }

    /// <summary>
    /// Freezes the recording; the time spent paused is left out of
    /// <see cref="Elapsed"/>.
    /// </summary>
    public void Pause()
    {
        if (_paused) return;
        _pauseStart = _clock.Elapsed;
        _paused = true;
    }

    /// <summary>Continues a paused recording at the position where it stopped.</summary>
    public void Resume()
    {
        if (!_paused) return;
        _pausedTotal += _clock.Elapsed - _pauseStart;
        _paused = false;
    }

    public async Task<string> StopAsync()
    {
        // Resuming first closes the open pause interval, so Elapsed stays correct after the stop.
        if (_paused) Resume();
        _stop = true;
        // The completion source runs continuations asynchronously, so this await does not continue
        // on the worker thread.
        await _done.Task.ConfigureAwait(false);
        if (Error is not null) throw new InvalidOperationException(Localization.L.T("Die Videoaufnahme ist fehlgeschlagen: ") + Error.Message, Error);
        return _path;
    }

    private uint AddVideo(nint writer, int fps)
    {
        nint outType = 0, inType = 0;
        try
        {
            MediaInterop.Check(MediaInterop.MFCreateMediaType(out outType), Localization.L.T("Videoformat"));
            MediaInterop.SetGuid(outType, MediaInterop.MF_MT_MAJOR_TYPE, MediaInterop.MFMediaType_Video);
            MediaInterop.SetGuid(outType, MediaInterop.MF_MT_SUBTYPE, MediaInterop.MFVideoFormat_H264);
            // Bits per pixel per frame: the screen is mostly static during recording.
            var bitsPerPixel = _o.Quality == VideoQuality.Low ? 0.05 : _o.Quality == VideoQuality.High ? 0.2 : 0.1;
            // Example: 1920×1080 at 20 fps and Medium gives 1920·1080·20·0.1 ≈ 4.15 Mbit/s,
            // clamped into 0.5–40 Mbit/s.
            var bitrate = (uint)Math.Clamp(OutputWidth * (double)OutputHeight * fps * bitsPerPixel, 500_000, 40_000_000);
            MediaInterop.SetUInt32(outType, MediaInterop.MF_MT_AVG_BITRATE, bitrate);
            MediaInterop.SetUInt32(outType, MediaInterop.MF_MT_INTERLACE_MODE, (uint)MediaInterop.MFVideoInterlace_Progressive);
            // Media Foundation packs size as width in the high 32 bits and height in the low 32;
            // the frame rate below is fps/1 and the pixel aspect is 1:1.
            var size = ((ulong)OutputWidth << 32) | (uint)OutputHeight;
            MediaInterop.SetUInt64(outType, MediaInterop.MF_MT_FRAME_SIZE, size);
            var rate = ((ulong)fps << 32) | 1;
            MediaInterop.SetUInt64(outType, MediaInterop.MF_MT_FRAME_RATE, rate);
            MediaInterop.SetUInt64(outType, MediaInterop.MF_MT_PIXEL_ASPECT_RATIO, (1UL << 32) | 1);
            var stream = MediaInterop.AddStream(writer, outType);

            // The input type must match the output's size and rate so the writer feeds
            // uncompressed RGB32 frames to the H.264 encoder; the stride is OutputWidth·4 bytes
            // with no padding.
            MediaInterop.Check(MediaInterop.MFCreateMediaType(out inType), Localization.L.T("Eingabeformat"));
            MediaInterop.SetGuid(inType, MediaInterop.MF_MT_MAJOR_TYPE, MediaInterop.MFMediaType_Video);
            MediaInterop.SetGuid(inType, MediaInterop.MF_MT_SUBTYPE, MediaInterop.MFVideoFormat_RGB32);
            MediaInterop.SetUInt32(inType, MediaInterop.MF_MT_INTERLACE_MODE, (uint)MediaInterop.MFVideoInterlace_Progressive);
            MediaInterop.SetUInt64(inType, MediaInterop.MF_MT_FRAME_SIZE, size);
            MediaInterop.SetUInt64(inType, MediaInterop.MF_MT_FRAME_RATE, rate);
            MediaInterop.SetUInt64(inType, MediaInterop.MF_MT_PIXEL_ASPECT_RATIO, (1UL << 32) | 1);
            MediaInterop.SetUInt32(inType, MediaInterop.MF_MT_DEFAULT_STRIDE, (uint)(OutputWidth * 4));
            MediaInterop.SetInputMediaType(writer, stream, inType);
            return stream;
        }
        finally
        {
            // Both types are released whether or not setup threw.
            MediaInterop.Release(ref outType);
            MediaInterop.Release(ref inType);
        }
    }

    private static uint AddAudio(nint writer, int sampleRate)
    {
        nint outType = 0, inType = 0;
        try
        {
            MediaInterop.Check(MediaInterop.MFCreateMediaType(out outType), Localization.L.T("Tonformat"));
            MediaInterop.SetGuid(outType, MediaInterop.MF_MT_MAJOR_TYPE, MediaInterop.MFMediaType_Audio);
            MediaInterop.SetGuid(outType, MediaInterop.MF_MT_SUBTYPE, MediaInterop.MFAudioFormat_AAC);
            MediaInterop.SetUInt32(outType, MediaInterop.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
            MediaInterop.SetUInt32(outType, MediaInterop.MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)sampleRate);
            MediaInterop.SetUInt32(outType, MediaInterop.MF_MT_AUDIO_NUM_CHANNELS, AudioCapture.Channels);
            // 160·1000/8 = 20 000 bytes per second, an AAC target of 160 kbit/s.
            MediaInterop.SetUInt32(outType, MediaInterop.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 160 * 1000 / 8);
            var stream = MediaInterop.AddStream(writer, outType);

            MediaInterop.Check(MediaInterop.MFCreateMediaType(out inType), "Ton-Eingabeformat");
            MediaInterop.SetGuid(inType, MediaInterop.MF_MT_MAJOR_TYPE, MediaInterop.MFMediaType_Audio);
            MediaInterop.SetGuid(inType, MediaInterop.MF_MT_SUBTYPE, MediaInterop.MFAudioFormat_PCM);
            MediaInterop.SetUInt32(inType, MediaInterop.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
            MediaInterop.SetUInt32(inType, MediaInterop.MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)sampleRate);
            MediaInterop.SetUInt32(inType, MediaInterop.MF_MT_AUDIO_NUM_CHANNELS, AudioCapture.Channels);
            // Block alignment is 2 channels × 2 bytes = 4, so the byte rate is sampleRate·4, for
            // example 192 000 at 48 kHz.
            MediaInterop.SetUInt32(inType, MediaInterop.MF_MT_AUDIO_BLOCK_ALIGNMENT, 4);
            MediaInterop.SetUInt32(inType, MediaInterop.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, (uint)(sampleRate * 4));
            MediaInterop.SetInputMediaType(writer, stream, inType);
            return stream;
        }
        finally
        {
            MediaInterop.Release(ref outType);
            MediaInterop.Release(ref inType);
        }
    }

    /// <summary>Writes the collected interleaved stereo frames as one audio sample.</summary>
    private static unsafe long FlushAudio(nint writer, uint stream, int rate, List<short> buf, long framesWritten)
    {
        // The buffer alternates left and right shorts, so two entries make one frame of 4 bytes.
        var frames = buf.Count / 2;
        if (frames == 0) return framesWritten;
        // Timestamps count in 100-ns units from the frames already written. Example: at 48 kHz, 96
        // 000 frames written gives t = 20 000 000 (2 s), and 4 800 new frames give d = 1 000 000
        // (0.1 s).
        var t = framesWritten * 10_000_000L / rate;
        var d = frames * 10_000_000L / rate;
        // The samples are copied to an array so the callback can pin them while copying into the
        // media buffer.
        var data = buf.ToArray();
        MediaInterop.WriteBufferSample(writer, stream, frames * 4, t, d, dst =>
        {
            fixed (short* src = data) Buffer.MemoryCopy(src, (void*)dst, frames * 4, frames * 4);
        });
        buf.Clear();
        // The caller passes this running frame count back on the next flush to keep timestamps
        // continuous.
        return framesWritten + frames;
    }

    private unsafe void CopyFrame(FrameGrabber g, SKBitmap? scaled, byte* dst)
    {
        var dstStride = OutputWidth * 4;
        // Without scaling, the output is the area rounded down to even numbers. Copying only
        // OutputWidth·4 bytes of each grabber row drops at most one column and one row.
        if (scaled is null)
        {
            for (var y = 0; y < OutputHeight; y++)
                Buffer.MemoryCopy(g.Bits + y * g.Stride, dst + y * dstStride, dstStride, dstStride);
            return;
        }
        using (var src = new SKBitmap())
        {
            // Wraps the grabber's DIB memory in place, so the drawing reads the live capture
            // buffer.
            src.InstallPixels(new SKImageInfo(g.Width, g.Height, SKColorType.Bgra8888, SKAlphaType.Opaque), (nint)g.Bits, g.Stride);
            using var img = SKImage.FromBitmap(src);
            using var canvas = new SKCanvas(scaled);
            // The scaled bitmap is expected to be OutputWidth×OutputHeight; linear filtering
            // resamples the whole area into it.
            canvas.DrawImage(img, new SKRect(0, 0, OutputWidth, OutputHeight), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), null);
        }
        var p = (byte*)scaled.GetPixels();
        // Rows are read with scaled.RowBytes because the bitmap's rows may be wider than
        // OutputWidth·4.
        for (var y = 0; y < OutputHeight; y++)
            Buffer.MemoryCopy(p + y * scaled.RowBytes, dst + y * dstStride, dstStride, dstStride);
    }

    public void Dispose()
    {
        // Disposing a running recorder requests a stop and waits up to 10 s; errors are not
        // rethrown here.
        if (_thread is not null && !_done.Task.IsCompleted)
        {
            _stop = true;
            _done.Task.Wait(TimeSpan.FromSeconds(10));
        }
        _started.Dispose();
    }

    /// <summary>Captures one desktop region top-down as 32-bit BGRA.</summary>
    internal sealed class FrameGrabber : IDisposable
    {
        private readonly PixelRect _r;
        private IntPtr _screenDc, _memDc, _dib, _old;
        public unsafe byte* Bits { get; }
        public int Stride => _r.Width * 4;
        public int Width => _r.Width;
        public int Height => _r.Height;

        public unsafe FrameGrabber(PixelRect r)
        {
            _r = r;
            _screenDc = Native.GetDC(IntPtr.Zero);
            _memDc = Native.CreateCompatibleDC(_screenDc);
            var info = new Native.BITMAPINFOHEADER
            {
                biSize = sizeof(Native.BITMAPINFOHEADER),
                biWidth = r.Width,
                biHeight = -r.Height, // top-down
                biPlanes = 1,
                biBitCount = 32,
            };
            _dib = Native.CreateDIBSection(_screenDc, ref info, 0, out var bits, IntPtr.Zero, 0);
            if (_dib == IntPtr.Zero) { Dispose(); throw new InvalidOperationException(Localization.L.T("Bildpuffer konnte nicht angelegt werden.")); }
            Bits = (byte*)bits;
            // The previous object is kept so Dispose can select it back before deleting the DIB.
            _old = Native.SelectObject(_memDc, _dib);
        }

        public void Grab(bool cursor)
        {
            // CAPTUREBLT also copies layered windows over the area.
            Native.BitBlt(_memDc, 0, 0, _r.Width, _r.Height, _screenDc, _r.X, _r.Y, Native.SRCCOPY | Native.CAPTUREBLT);
            if (!cursor) return;
            var ci = new Native.CURSORINFO { cbSize = Marshal.SizeOf<Native.CURSORINFO>() };
            // The lowest flag bit marks a showing cursor; a hidden cursor is not drawn.
            if (!Native.GetCursorInfo(ref ci) || (ci.flags & 1) == 0) return;
            var hx = 0;
            var hy = 0;
            if (Native.GetIconInfo(ci.hCursor, out var icon))
            {
                hx = icon.xHotspot;
                hy = icon.yHotspot;
                // GetIconInfo creates mask and colour bitmaps that the caller must delete, so they
                // are freed on every grab.
                if (icon.hbmMask != IntPtr.Zero) Native.DeleteObject(icon.hbmMask);
                if (icon.hbmColor != IntPtr.Zero) Native.DeleteObject(icon.hbmColor);
            }
            // Converts to area coordinates and moves back by the hotspot. Example: cursor at
            // (500,300), area at (100,100), hotspot (8,8) draws at (392,192).
            Native.DrawIconEx(_memDc, ci.ptScreenPos.X - _r.X - hx, ci.ptScreenPos.Y - _r.Y - hy, ci.hCursor, 0, 0, 0, IntPtr.Zero, Native.DI_NORMAL);
        }

        public void Dispose()
        {
            // The DIB is deselected before the DC is deleted, and handles are zeroed so a repeated
            // Dispose does nothing.
            if (_memDc != IntPtr.Zero) { Native.SelectObject(_memDc, _old); Native.DeleteDC(_memDc); _memDc = IntPtr.Zero; }
            if (_dib != IntPtr.Zero) { Native.DeleteObject(_dib); _dib = IntPtr.Zero; }
            if (_screenDc != IntPtr.Zero) { Native.ReleaseDC(IntPtr.Zero, _screenDc); _screenDc = IntPtr.Zero; }
        }
    }
}
