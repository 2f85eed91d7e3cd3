using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MultiRoomPlayer.Server;

/// <summary>Ein Eingang, dessen Ton von außen kommt (Browser, AirPlay-Sender): Write schiebt s16le
/// Stereo in der Rate der Quelle (Browser 48 kHz, AirPlay 44,1 kHz), Read liefert 44,1 kHz und
/// blockiert nie - fehlt Ton, kommt Stille, damit die Lautsprecher verbunden bleiben.</summary>
internal sealed class PushPcmSource : IPcmSource
{
    // Before playing (and after running dry) this much is gathered first, so a writer whose
    // packets arrive unevenly does not crackle.
    private static readonly TimeSpan Prefill = TimeSpan.FromMilliseconds(100);
    private readonly BufferedWaveProvider _buffer;
    private readonly IWaveProvider _pcm;
    private readonly byte[] _carry = new byte[4];
    private int _carried;
    private bool _waiting = true;
    private volatile bool _complete;
    private int _closed;

    public PushPcmSource(int latency, int rate = 48000)
    {
        Latency = latency;
        // A full buffer drops new data instead of throwing; reads pad short data with silence.
        _buffer = new BufferedWaveProvider(new WaveFormat(rate, 16, 2))
        { BufferDuration = TimeSpan.FromSeconds(4), DiscardOnBufferOverflow = true, ReadFully = true };
        _pcm = rate == 44100 ? _buffer
            : new SampleToWaveProvider16(new WdlResamplingSampleProvider(_buffer.ToSampleProvider(), 44100));
    }

    /// <summary>Verzögerung der Lautsprecher in Samples bei 44,1 kHz (AirPlayLatency).</summary>
    public int Latency { get; }
    public bool Disposed { get; private set; }
    /// <summary>Einmal beim Dispose: der Eingang ist beendet (Stopp, andere Wiedergabe).</summary>
    public event Action? Closed;

    public void Write(ReadOnlySpan<byte> pcm)
    {
        // Only whole frames go in; a frame split across two writes (a socket receive can end
        // anywhere) is held back, or left and right would swap for the rest of the stream.
        lock (_carry)
        {
            if (_carried > 0)
            {
                int n = Math.Min(4 - _carried, pcm.Length);
                pcm[..n].CopyTo(_carry.AsSpan(_carried));
                _carried += n; pcm = pcm[n..];
                if (_carried < 4) return;
                _buffer.AddSamples(_carry, 0, 4);
                _carried = 0;
            }
            int whole = pcm.Length & ~3;
            if (whole > 0) _buffer.AddSamples(pcm[..whole].ToArray(), 0, whole);
            pcm[whole..].CopyTo(_carry);
            _carried = pcm.Length - whole;
        }
    }

    /// <summary>Der Schreiber ist fertig: Read liefert noch den Rest und dann 0.</summary>
    public void Complete() => _complete = true;

    public int Read(byte[] buffer)
    {
        if (_complete) { if (_buffer.BufferedBytes == 0) return 0; _waiting = false; }
        if (_waiting && _buffer.BufferedDuration < Prefill)
        {
            Array.Clear(buffer);
            return buffer.Length & ~3;
        }
        int n = _pcm.Read(buffer, 0, buffer.Length & ~3);
        _waiting = _buffer.BufferedBytes == 0;
        return n;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        Disposed = true;
        Closed?.Invoke();
    }
}
