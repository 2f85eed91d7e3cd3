using System.Diagnostics;

namespace MultiRoomPlayer.Server;

// Placeholder until the library issue: only what the build and the start need.
internal static class AudioFiles
{
    public static Func<string, IAudioFile?>? PlatformDecoder { get; set; }
    public static HashSet<string> PlatformExtensions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public static bool CanPlay(string path) => false;
    public static IAudioFile Open(string path) => throw new NotImplementedException();
    public static (TimeSpan Duration, int Channels) Probe(string path) => throw new NotImplementedException();
    public static ProcessStartInfo FfmpegStart(IEnumerable<string> args) => throw new NotImplementedException();
    public static TimeSpan AdtsDuration(string path) => throw new NotImplementedException();
}
