namespace MultiRoomPlayer.Server;

// Placeholder until the radio issue: only what the build and the start need.
internal sealed class RadioBrowser
{
    public Task<List<RadioStation>> Search(string query, string country, string tag, int limit) => throw new NotImplementedException();
    public Task<RadioStation?> ByUuid(string uuid) => throw new NotImplementedException();
    public Task<(byte[] Data, string Mime)?> Icon(string uuid) => throw new NotImplementedException();
    public void Remember(RadioStation station) { }
    public void Click(string uuid) { }
}
