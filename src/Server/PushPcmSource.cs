namespace MultiRoomPlayer.Server;

// Placeholder until the inputs issue: only what the build needs.
internal sealed class PushPcmSource : IPcmSource
{
    public PushPcmSource(int latency) => Latency = latency;
    public int Latency { get; }
    public bool Disposed { get; private set; }
    public event Action? Closed;
    public void Write(ReadOnlySpan<byte> pcm) => throw new NotImplementedException();
    public void Complete() { }
    public int Read(byte[] buffer) => 0;
    public void Dispose() { Disposed = true; Closed?.Invoke(); }
}
