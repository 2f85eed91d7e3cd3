namespace MultiRoomPlayer.AirPlay;

// Placeholder until the playback issue: only what the build needs.
internal static class Alac
{
    public static byte[] EncodeUncompressed(byte[] pcm, int frames) => throw new NotImplementedException();
}
