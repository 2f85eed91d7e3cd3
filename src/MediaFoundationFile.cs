using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using MultiRoomPlayer.Server;

namespace MultiRoomPlayer;

/// <summary>Any audio Windows Media Foundation can read — M4A/AAC, MP3, FLAC, WAV — decoded
/// to the engine's 44.1 kHz / 16-bit / stereo stream format.</summary>
internal sealed class MediaFoundationFile : IAudioFile
{
    private readonly MediaFoundationReader _reader;
    private readonly bool _adts;
    private readonly TimeSpan _length;
    private ISampleProvider _pcm = null!;
    private TimeSpan _start;     // position of the last seek; decoded bytes count on from there
    private long _bytes;
    private float[] _float = Array.Empty<float>();

    private MediaFoundationFile(string path)
    {
        _reader = new MediaFoundationReader(path);
        // Raw .aac files are ADTS streams without an index; their length is taken from
        // the frames, falling back to Media Foundation's total time.
        _adts = Path.GetExtension(path).Equals(".aac", StringComparison.OrdinalIgnoreCase);
        // A non-positive ADTS length falls back to Media Foundation's total time below.
        _length = _adts ? AudioFiles.AdtsDuration(path) : _reader.TotalTime;
        if (_length.Ticks <= 0)
            _length = _reader.TotalTime;
        // Build failing would otherwise leak the open reader.
        try { Build(); } catch { _reader.Dispose(); throw; }
    }

    public static MediaFoundationFile? TryOpen(string path)
    {
        // Any open or decode failure yields null instead of an exception.
        try { return new MediaFoundationFile(path); }
        catch { return null; }
    }

    private void Build()
    {
        ISampleProvider sp = _reader.ToSampleProvider();
        if (sp.WaveFormat.Channels == 1)
            sp = new MonoToStereoSampleProvider(sp);
        else if (sp.WaveFormat.Channels > 2)
            sp = new MultiplexingSampleProvider(new[] { sp }, 2);
        if (sp.WaveFormat.SampleRate != 44100)
            sp = new WdlResamplingSampleProvider(sp, 44100);
        _pcm = sp;
    }

    /// <summary>
    /// 4 bytes per stereo 16-bit frame: 176 400 bytes after a seek to 10 s reads as 11 s.
    /// </summary>
    public TimeSpan Position => _start + TimeSpan.FromSeconds(_bytes / 4 / 44100d);
    public TimeSpan Length => _length;

    public void Seek(TimeSpan position)
    {
        if (position < TimeSpan.Zero)
            position = TimeSpan.Zero;
        if (position > _length)
            position = _length;
        // Containers seek directly. ADTS has no index, so always decode from
        // zero and discard to the target — the rebuild resets WDL's filter state, too.
        _reader.CurrentTime = _adts ? TimeSpan.Zero : position;
        // A new chain after each seek so the resampler carries no samples from before the jump.
        Build();
        _start = _adts ? TimeSpan.Zero : position;
        _bytes = 0;
        if (_adts)
        {
            // Target converted to whole frames, then bytes: 2.5 s → 110 250 frames → 441 000 bytes
            // to discard.
            long pad = (long)(position.TotalSeconds * 44100d) * 4;
            var sink = new byte[64 * 1024];
            while (pad > 0)
            {
                // The last chunk uses an exact-size buffer so no byte past the target is consumed.
                int n = Read(pad < sink.Length ? new byte[pad] : sink);
                // Stops early at end of stream, leaving Position short of the target.
                if (n <= 0) break;
                pad -= n;
            }
        }
    }

    public int Read(byte[] buffer)
    {
        int frames = buffer.Length / 4;
        if (_float.Length < frames * 2)
            _float = new float[frames * 2];
        int got = 0;
        // Loops because a provider may return fewer samples than asked before the end.
        while (got < frames * 2)
        {
            int n = _pcm.Read(_float, got, frames * 2 - got);
            if (n <= 0)
                break;
            got += n;
        }
        // Drops a trailing odd sample so only whole stereo frames are returned.
        got &= ~1;
        for (int i = 0; i < got; i++)
        {
            // Scale to 16-bit and clamp, since +1.0 would be 32768 and overflow.
            int v = Math.Clamp((int)MathF.Round(_float[i] * 32768f), -32768, 32767);
            // Little-endian: low byte first.
            buffer[2 * i] = (byte)v;
            buffer[2 * i + 1] = (byte)(v >> 8);
        }
        _bytes += got * 2;
        return got * 2;
    }

    public void Dispose() => _reader.Dispose();
}
