namespace MultiRoomPlayer.Server;

// Placeholder until the radio issue: only what the build needs.
internal sealed class RadioSource : IDisposable
{
    public RadioSource(string url) => throw new NotImplementedException();
    public string State => "error";
    public string? Error => null;
    public string? Title => null;
    public int Read(byte[] buffer) => 0;
    public void Dispose() { }
}
