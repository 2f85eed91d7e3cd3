namespace MultiRoomPlayer.Server;

// Placeholder until the library issue: only what the build and the start need.
internal sealed partial class Engine
{
    void LoadMeta() { }
    void ReadMeta(List<TrackInfo> tracks, CancellationTokenSource cts) { }
}
