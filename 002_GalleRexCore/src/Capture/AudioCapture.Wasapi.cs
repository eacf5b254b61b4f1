/*
 * The WASAPI half of AudioCapture: the constructor opens the default endpoint - the render device
 * in loopback for the system sound, the capture device for the microphone - and takes the source
 * format from the device's mix format. Start and Stop run the stream; Read drains every waiting
 * packet through Convert into interleaved 16-bit stereo at SampleRate.
 */
using System.Runtime.InteropServices;
using static GalleRex.Core.Capture.MediaInterop;
using static GalleRex.Core.Capture.MediaInterop.Flags;

namespace GalleRex.Core.Capture;

internal sealed partial class AudioCapture
{
    private bool _running;

    public unsafe AudioCapture(AudioSource source)
    {
        var mic = source == AudioSource.Microphone;
        nint format = 0;
        try
        {
            _enumerator = CreateDeviceEnumerator();
            _device = GetDefaultAudioEndpoint(_enumerator, mic ? eCapture : eRender, eConsole);
            _client = ActivateAudioClient(_device);
            format = GetMixFormat(_client);
            var wf = (WAVEFORMATEX*)format;
            _srcRate = (int)wf->nSamplesPerSec;
            _srcChannels = wf->nChannels;
            _srcBits = wf->wBitsPerSample;
            _blockAlign = wf->nBlockAlign;
            _float = wf->wFormatTag == WAVE_FORMAT_IEEE_FLOAT
                || (wf->wFormatTag == WAVE_FORMAT_EXTENSIBLE && ((WAVEFORMATEXTENSIBLE*)format)->SubFormat == KSDATAFORMAT_SUBTYPE_IEEE_FLOAT);
            // The AAC encoder takes 44.1 or 48 kHz; any other device rate is resampled to 48 kHz.
            SampleRate = _srcRate == 44100 ? 44100 : 48000;
            // One second of device buffer (in 100-ns units) outlasts any pause between two reads.
            InitializeAudioClient(_client, mic ? 0 : AUDCLNT_STREAMFLAGS_LOOPBACK, 10_000_000, format);
            _capture = GetCaptureClient(_client);
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            Marshal.FreeCoTaskMem(format);
        }
    }

    public void Start()
    {
        StartAudioClient(_client);
        _running = true;
    }

    /// <summary>Appends every packet the device holds, converted, to <paramref name="output"/>.</summary>
    public unsafe void Read(List<short> output)
    {
        while (GetNextPacketSize(_capture) > 0)
        {
            GetBuffer(_capture, out var data, out var frames, out var flags);
            try { Convert((byte*)data, frames, (flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0, output); }
            finally { ReleaseBuffer(_capture, frames); }
        }
    }

    /// <summary>Stops a running stream; without a running stream it does nothing.</summary>
    public void Stop()
    {
        if (!_running) return;
        _running = false;
        StopAudioClient(_client);
    }
}
