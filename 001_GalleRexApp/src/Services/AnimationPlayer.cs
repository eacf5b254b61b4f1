/*
 * Decodes an animated file on a worker thread into frozen WPF frames, then plays them on a
 * ZoomImage with a dispatcher timer that is re-armed for each frame using that frame's own
 * duration. Start, Stop, TogglePause and StepFrame share _frames, _index, IsPaused and the timer,
 * and a non-null _frames is what marks playback as active. Every change of state raises
 * StateChanged. Files that cannot animate, or that have fewer than two frames, are left untouched,
 * so the static image already shown stays.
 */
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalleRex.App.Controls;
using GalleRex.Core.Imaging;

namespace GalleRex.App.Services;

/// <summary>Spielt <see cref="AnimationDecoder"/>-Frames ab.</summary>
public sealed class AnimationPlayer : System.IDisposable
{
    /// <summary>
    /// Byte limit handed to AnimationDecoder.Decode.
    /// </summary>
    public const long MaxBytes = 300L * 1024 * 1024;

    private readonly ZoomImage _target;
    private readonly DispatcherTimer _timer;
    private System.Collections.Generic.List<(BitmapSource Frame, int DurationMs)>? _frames;
    private System.Threading.CancellationTokenSource? _cts;
    private int _index;

    public AnimationPlayer(ZoomImage target)
    {
        _target = target;
        // Ticks run on the target's dispatcher, so Step may touch the control directly.
        _timer = new DispatcherTimer(DispatcherPriority.Render, target.Dispatcher);
        _timer.Tick += (_, _) => Step();
    }

    public event System.EventHandler? StateChanged;

    public bool IsActive => _frames is not null;
    public bool IsPaused { get; private set; }
    public int FrameCount => _frames?.Count ?? 0;

    /// <summary>Dekodiert im Hintergrund; nur Animationen (≥2 Frames) werden abgespielt.</summary>
    public async void Start(string path)
    {
        Stop();
        if (!AnimationDecoder.CanAnimate(path)) return;
        // The token source is also kept in a local, because a later Stop or Start replaces _cts
        // while this run must still check its own token at the end.
        var cts = _cts = new System.Threading.CancellationTokenSource();
        System.Collections.Generic.List<(BitmapSource Frame, int DurationMs)>? frames = null;
        try
        {
            frames = await System.Threading.Tasks.Task.Run(() =>
            {
                if (AnimationDecoder.FrameCount(path) < 2) return null;
                var raw = AnimationDecoder.Decode(path, MaxBytes, cts.Token);
                if (raw == null) return null;
                try
                {
                    return raw.Select(f => (BitmapConvert.ToBitmapSource(f.Bitmap), f.DurationMs)).ToList();
                }
                finally
                {
                    // Raw decoder frames are disposed whether conversion succeeds or throws; only
                    // the converted BitmapSources are kept.
                    foreach (var f in raw) f.Dispose();
                }
            }, cts.Token);
        }
        catch
        {
            // Abgebrochen oder defekt → statisch anzeigen
        }
        // A cancelled run returns here even if decoding finished, so a superseded Start never
        // overwrites newer state.
        if (cts.IsCancellationRequested || frames is null || frames.Count < 2) return;
        _frames = frames;
        _index = 0;
        IsPaused = false;
        // No frame is assigned here; the first tick comes after frame 0's duration and shows frame
        // 1.
        Schedule();
        StateChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        _timer.Stop();
        bool was = _frames is not null;
        _frames = null;
        IsPaused = false;
        if (was) StateChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void TogglePause()
    {
        if (_frames is null) return;
        IsPaused = !IsPaused;
        if (IsPaused) _timer.Stop();
        else Schedule();
        StateChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Aktueller Frame-Index.</summary>
    public int FrameIndex => _index;
    public BitmapSource? CurrentFrame => _frames?[_index].Frame;

    /// <summary>Frame vor/zurück (Animation pausiert).</summary>
    public void StepFrame(int delta)
    {
        if (_frames is null) return;
        _timer.Stop();
        IsPaused = true;
        // Wraps in both directions for a negative delta: with 5 frames, index 0 and delta -1 give
        // ((-1 % 5) + 5) % 5 = 4.
        _index = ((_index + delta) % _frames.Count + _frames.Count) % _frames.Count;
        _target.KeepViewForNextSource();
        _target.LogicalPixelSize = null;
        _target.Source = _frames[_index].Frame;
        StateChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void Schedule()
    {
        if (_frames is null) return;
        _timer.Interval = System.TimeSpan.FromMilliseconds(_frames[_index].DurationMs);
        _timer.Start();
    }

    private void Step()
    {
        // The timer is stopped on every tick and restarted by Schedule, because each frame may
        // need a different interval.
        _timer.Stop();
        if (_frames is null || IsPaused) return;
        _index = (_index + 1) % _frames.Count;
        _target.KeepViewForNextSource();
        _target.LogicalPixelSize = null;
        _target.Source = _frames[_index].Frame;
        Schedule();
    }

    public void Dispose() => Stop();
}
