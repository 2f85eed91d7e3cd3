using NLayer;

namespace MultiRoomPlayer.Server;

/// <summary>
/// MP3-Datei ueber NLayer als 44,1 kHz-Stereo-PCM: die Frames werden dekodiert und linear
/// auf die Haus-Samplerate umgerechnet.
/// </summary>
internal sealed class Mp3Stream : IAudioFile
{
    readonly MpegFile _file;
    readonly int _channels;
    readonly double _step;      // Eingangsframes je Ausgangsframe
    readonly float[] _block;
    int _blockPos, _blockLen;
    float _l0, _r0, _l1, _r1;
    /// <summary>
    /// Starting at 2 makes Read pull two input frames first, so _l0/_l1 hold real samples before
    /// the first interpolation.
    /// </summary>
    double _frac = 2; // Zwei leere Startschritte zum Einfüllen der Linearinterpolation

    public Mp3Stream(string path) : this(new MpegFile(path)) { }
    /// <summary>Live-Stream (Radio): NLayer liest ihn vorwärts, ohne Länge und Suche.</summary>
    public Mp3Stream(Stream stream) : this(new MpegFile(stream)) { }
    Mp3Stream(MpegFile file)
    {
        _file = file;
        // At least one channel is assumed, so stepping and block sizing never use 0.
        _channels = Math.Max(1, _file.Channels);
        // For example, 48000 Hz gives a step of 1.0884 input frames per output frame, and 22050 Hz
        // gives 0.5, so each input frame yields two output frames.
        _step = _file.SampleRate / 44100.0;
        _block = new float[4096 * _channels];
    }
    public TimeSpan Position => _file.Time;
    public TimeSpan Length => _file.Duration;
    public void Seek(TimeSpan position)
    {
        if (position < TimeSpan.Zero) position = TimeSpan.Zero;
        if (position > _file.Duration) position = _file.Duration;
        _file.Time = position;
        _blockPos = _blockLen = 0;
        // Interpolation state is reset, so no sample from before the seek is blended into the new
        // position.
        _frac = 2;
    }
    bool NextInput(out float l, out float r)
    {
        if (_blockPos >= _blockLen)
        {
            _blockLen = _file.ReadSamples(_block, 0, _block.Length);
            _blockPos = 0;
            // A read shorter than one frame counts as the end of the stream.
            if (_blockLen < _channels) { l = r = 0; return false; }
        }
        l = _block[_blockPos];
        r = _channels > 1 ? _block[_blockPos + 1] : l; // Mono -> beide Kanäle
        _blockPos += _channels;
        return true;
    }
    /// <summary>Rechnet Frames in die 44,1-kHz-Haus-Samplerate um (lineare Interpolation).</summary>
    public int Read(byte[] buffer)
    {
        // Each output frame is 4 bytes: two 16-bit little-endian samples, left then right. A
        // trailing odd remainder of the buffer is left untouched.
        var frames = buffer.Length / 4; var produced = 0;
        while (produced < frames)
        {
            while (_frac >= 1)            // neuen Eingangsframe holen
            {
                _l0 = _l1; _r0 = _r1;
                if (!NextInput(out _l1, out _r1)) return produced * 4; // Ende
                _frac -= 1;
            }
            Put(buffer, produced * 4, _l0 + (_l1 - _l0) * (float)_frac);
            Put(buffer, produced * 4 + 2, _r0 + (_r1 - _r0) * (float)_frac);
            _frac += _step;
            produced++;
        }
        return produced * 4;
    }
    static void Put(byte[] buf, int pos, float v)
    {
        // Clamping keeps decoded values slightly above 1.0 from wrapping around when converted to
        // short.
        var s = (short)Math.Clamp(v * 32767, short.MinValue, short.MaxValue);
        buf[pos] = (byte)s; buf[pos + 1] = (byte)(s >> 8);
    }
    public void Dispose() => _file.Dispose();
}
