namespace MultiRoomPlayer.Server;

/// <summary>
/// Ein Zeitplan: zur Uhrzeit (HH:mm) an den Tagen (Bit 0 = Montag … Bit 6 = Sonntag, 0 = einmalig)
/// eine Aktion ("radio", "playlist", "queue", "stop") in einer Zone.
/// </summary>
internal sealed class Schedule
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public bool Enabled { get; set; } = true;
    public string Time { get; set; } = "";
    public int Days { get; set; }
    public string Action { get; set; } = "";
    public string Zone { get; set; } = Engine.MainZoneId;
    public RadioStation? Station { get; set; }
    public string? Playlist { get; set; }
    public bool Shuffle { get; set; }
    public int? Volume { get; set; }
    public bool FadeIn { get; set; }
    public int? StopAfter { get; set; }
    public DateTime? LastRun { get; set; }
    public string? LastResult { get; set; }
}

internal sealed record ScheduleLogEntry(DateTime At, string Name, string Result);
