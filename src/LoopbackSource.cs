/*
 * Captures whatever the PC is playing and serves it as 44.1 kHz 16-bit stereo PCM. Capture
 * callbacks push raw bytes into a two-second buffer, and each read pulls them through the channel
 * and rate conversion chain. Recording starts in the constructor, so data is flowing before the
 * first read.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using MultiRoomPlayer.Server;

namespace MultiRoomPlayer;

/// <summary>System output via WasapiLoopbackCapture — whatever the PC is playing, converted
/// to 44.1 kHz / 16-bit stereo.</summary>
internal sealed class LoopbackSource : IPcmSource
{
    private readonly WasapiLoopbackCapture _capture = new();
    private readonly IWaveProvider _pcm;

    public LoopbackSource()
    {
        // If reads fall behind, overflowing data is dropped instead of throwing, and ReadFully
        // pads an empty buffer with silence.
        var buffer = new BufferedWaveProvider(_capture.WaveFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully = true,
        };
        _capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);

        ISampleProvider sp = buffer.ToSampleProvider();
        if (sp.WaveFormat.Channels == 1)
            sp = new MonoToStereoSampleProvider(sp);
        else if (sp.WaveFormat.Channels > 2)
            sp = new MultiplexingSampleProvider(new[] { sp }, 2); // first two channels
        // A 48 kHz device, for example, is resampled down to 44100 here, after the channel count
        // is already two.
        if (sp.WaveFormat.SampleRate != 44100)
            sp = new WdlResamplingSampleProvider(sp, 44100);
        _pcm = new SampleToWaveProvider16(sp);

        _capture.StartRecording();
    }

    // keep whole stereo frames
    public int Read(byte[] buffer) => _pcm.Read(buffer, 0, buffer.Length) & ~3;

    public void Dispose()
    {
        // Disposing still runs even if stopping fails.
        try { _capture.StopRecording(); } catch { /* device may already be gone */ }
        _capture.Dispose();
    }
}
