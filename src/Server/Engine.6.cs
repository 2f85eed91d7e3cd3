namespace MultiRoomPlayer.Server;

// Placeholder until the inputs issue: only what the build and the start need.
internal sealed partial class Engine
{
    public bool AirPlay2ForZones => _airplay2Input;
    public void StartAirPlayInputs() { }
    public void StartAnnounce() { }
    public object AirPlayInputInfo() => throw new NotImplementedException();
    public void SetAirPlay2Input(bool on) => throw new NotImplementedException();
}

internal static class AirPlayReceiver
{
    public static bool AnnounceAirPlay2 => false;
}
