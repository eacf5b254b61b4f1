using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static GalleRex.Core.Capture.MediaInterop;
using static GalleRex.Core.Capture.MediaInterop.Flags;

namespace GalleRex.Core.Capture;

/// <summary>
/// Audio loopback via WASAPI. The source format is decoded explicitly (PCM16 / PCM24 / 32-bit PCM /
/// IEEE float) per declared channel count (mono duplicated to stereo) and resampled to the target
/// rate by linear interpolation - a stateful resampler, because resampling per buffer with a fresh
/// index would bend the signal at every buffer boundary.
/// </summary>
internal sealed partial class AudioCapture : IDisposable
{
    private nint _enumerator, _device, _client, _capture;
    public int SampleRate { get; }
    private readonly int _srcRate, _srcChannels, _srcBits, _blockAlign;
    private readonly bool _float;
    private double _resamplePos;
    public const int Channels = 2;

    private unsafe void Convert(byte* data, int frames, bool silent, List<short> output)
    {
        // Source -> stereo frames at _srcRate (mono duplicated to both channels).
        // Stereo scratch buffer, allocated on the stack whenever the buffer stays within the usual
        // stack budget (8192 frames x 2 ch x 2 bytes = 32 KB) and heap-allocated only when a WASAPI
        // buffer exceeds that.
        Span<short> stereo = frames <= 8192 ? stackalloc short[frames * 2] : new short[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            short l = 0, r = 0;
            if (!silent)
            {
                byte* frame = data + i * _blockAlign;
                l = Sample(frame, 0);
                r = _srcChannels > 1 ? Sample(frame, 1) : l;
            }
            stereo[i * 2] = l;
            stereo[i * 2 + 1] = r;
        }
        if (_srcRate == SampleRate)
        {
            for (int i = 0; i < stereo.Length; i++) output.Add(stereo[i]);
            return;
        }
        double step = (double)_srcRate / SampleRate;
        while (_resamplePos < frames)
        {
            int i = (int)_resamplePos;
            double t = _resamplePos - i;
            short l0 = stereo[i * 2], l1 = i + 1 < frames ? stereo[(i + 1) * 2] : l0;
            short r0 = stereo[i * 2 + 1], r1 = i + 1 < frames ? stereo[(i + 1) * 2 + 1] : r0;
            output.Add((short)(l0 + (l1 - l0) * t));
            output.Add((short)(r0 + (r1 - r0) * t));
            _resamplePos += step;
        }
        _resamplePos -= frames;
    }

    private unsafe short Sample(byte* frame, int channel)
    {
        if (_float)
            return (short)Math.Clamp(*(float*)((int*)frame + channel) * 32767f, short.MinValue, short.MaxValue);
        return _srcBits switch
        {
            16 => ((short*)frame)[channel],
            // 24-bit integer: take the upper two of the three little-endian bytes:
            24 => (short)(frame[channel * 3 + 1] | (frame[channel * 3 + 2] << 8)),
            // 32-bit PCM: take the upper sixteen bits:
            _ => (short)(((int*)frame)[channel] >> 16),
        };
    }

    public void Dispose()
    {
        Stop();
        Release(ref _capture);
        Release(ref _client);
        Release(ref _device);
        Release(ref _enumerator);
    }
}
