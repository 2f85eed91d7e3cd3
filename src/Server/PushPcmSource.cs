namespace MultiRoomPlayer.Server;

/// <summary>
/// Eine Tonquelle, in die ein Eingang (Browser, AirPlay-Sender) PCM schreibt. Read blockiert nie:
/// liegt nichts vor, kommt Stille, denn der Strom zu den Lautsprechern darf nicht abreißen. Nach
/// Complete endet sie, sobald alles gelesen ist.
/// </summary>
internal sealed class PushPcmSource : IPcmSource
{
    private readonly object _lock = new();
    private byte[] _buf = new byte[1 << 16];
    private int _start, _count;
    private bool _complete;

    public PushPcmSource(int latency) => Latency = latency;
    public int Latency { get; }
    public bool Disposed { get; private set; }
    public event Action? Closed;

    public void Write(ReadOnlySpan<byte> pcm)
    {
        lock (_lock)
        {
            if (_count + pcm.Length > _buf.Length)
            {
                var bigger = new byte[Math.Max(_buf.Length * 2, _count + pcm.Length)];
                CopyOut(bigger.AsSpan(0, _count));
                _buf = bigger;
                _start = 0;
            }
            int end = (_start + _count) % _buf.Length;
            int first = Math.Min(pcm.Length, _buf.Length - end);
            pcm[..first].CopyTo(_buf.AsSpan(end));
            pcm[first..].CopyTo(_buf);
            _count += pcm.Length;
        }
    }

    /// <summary>Kopiert die ältesten Bytes nach target, ohne sie zu entnehmen.</summary>
    private void CopyOut(Span<byte> target)
    {
        int first = Math.Min(target.Length, _buf.Length - _start);
        _buf.AsSpan(_start, first).CopyTo(target);
        _buf.AsSpan(0, target.Length - first).CopyTo(target[first..]);
    }

    public void Complete() { lock (_lock) _complete = true; }

    public int Read(byte[] buffer)
    {
        lock (_lock)
        {
            if (_count == 0 && _complete) return 0;
            // Nur ganze Frames (4 Bytes), damit die Kanäle nicht vertauscht werden.
            int n = Math.Min(_count, buffer.Length) & ~3;
            CopyOut(buffer.AsSpan(0, n));
            _start = (_start + n) % _buf.Length;
            _count -= n;
            if (_complete) return n;
            // Der Schreiber ist zu spät: der Rest ist Stille.
            Array.Clear(buffer, n, buffer.Length - n);
            return buffer.Length;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (Disposed) return;
            Disposed = true;
        }
        Closed?.Invoke();
    }
}
