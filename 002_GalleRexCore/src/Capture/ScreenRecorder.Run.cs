/*
 * The recorder's worker thread. Run starts Media Foundation, opens a sink writer on the temporary
 * MP4, adds the video stream and - when the audio source opens - the audio stream, then reports
 * the start. Each pass drains the audio, and while not paused grabs a frame whenever the recorded
 * time reaches the next frame slot. On stop it finishes the file and moves it to the output path;
 * any failure lands in Error and removes the temporary file.
 */
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Capture;

public sealed partial class ScreenRecorder
{
    private unsafe void Run()
    {
        nint writer = 0;
        var mf = false;
        AudioCapture? audio = null;
        SKBitmap? scaled = null;
        try
        {
            MediaInterop.Startup();
            mf = true;
            MediaInterop.Check(MediaInterop.MFCreateSinkWriterFromURL(_tmpPath, 0, 0, out writer), L.T("Videodatei"));
            var fps = _o.FramesPerSecond;
            var video = AddVideo(writer, fps);
            uint audioStream = 0;
            if (_o.Audio != AudioSource.None)
            {
                // A missing or busy audio device does not stop the recording; it ends up silent
                // and the warning says why.
                try
                {
                    audio = new AudioCapture(_o.Audio);
                    audioStream = AddAudio(writer, audio.SampleRate);
                }
                catch (Exception ex)
                {
                    audio?.Dispose();
                    audio = null;
                    AudioWarning = L.T("Der Ton konnte nicht aufgenommen werden: ") + ex.Message;
                }
            }
            MediaInterop.BeginWriting(writer);
            using var grabber = new FrameGrabber(_o.Area);
            // Only an area beyond the size limits is scaled; otherwise CopyFrame trims it to even
            // numbers.
            if (_o.Area.Width > _o.MaxWidth || _o.Area.Height > _o.MaxHeight)
                scaled = new SKBitmap(new SKImageInfo(OutputWidth, OutputHeight, SKColorType.Bgra8888, SKAlphaType.Opaque));
            audio?.Start();
            HasAudio = audio is not null;
            _clock.Start();
            _started.Set();

            var interval = 10_000_000L / fps;
            var pcm = new List<short>();
            long audioFrames = 0, slot = -1;
            while (!_stop)
            {
                if (audio is not null)
                {
                    audio.Read(pcm);
                    if (_paused) pcm.Clear();
                    else
                    {
                        // Loopback delivers nothing while no sound plays; silence fills the gap
                        // once it exceeds 0.1 s, so the sound stays in step with the picture.
                        var gap = Elapsed.Ticks * audio.SampleRate / 10_000_000 - audioFrames - pcm.Count / 2;
                        if (gap > audio.SampleRate / 10) pcm.AddRange(new short[gap * 2]);
                        audioFrames = FlushAudio(writer, audioStream, audio.SampleRate, pcm, audioFrames);
                    }
                }
                if (_paused)
                {
                    Thread.Sleep(10);
                    continue;
                }
                // Frames are stamped with their slot in the recorded time; a slot missed while the
                // machine was busy is skipped, so the video keeps real time.
                var now = Elapsed.Ticks;
                var current = now / interval;
                if (current > slot)
                {
                    slot = current;
                    grabber.Grab(_o.IncludeCursor);
                    MediaInterop.WriteBufferSample(writer, video, OutputWidth * OutputHeight * 4, slot * interval, interval,
                        dst => CopyFrame(grabber, scaled, (byte*)dst));
                    FramesWritten++;
                }
                else Thread.Sleep((int)Math.Max(1, ((slot + 1) * interval - now) / 10_000));
            }
            audio?.Stop();
            MediaInterop.Finalize(writer);
            MediaInterop.Release(ref writer);
            File.Move(_tmpPath, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            Error = ex;
        }
        finally
        {
            _clock.Stop();
            audio?.Dispose();
            scaled?.Dispose();
            MediaInterop.Release(ref writer);
            if (mf) MediaInterop.MFShutdown();
            if (Error is not null)
            {
                try { File.Delete(_tmpPath); } catch (IOException) { }
            }
            _started.Set();
            _done.TrySetResult();
        }
    }
}
