using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;

namespace MultiRoomPlayer.Server;

/// <summary>
/// Live-Verbindung der Seite: schickt beim Verbinden den Zustand ("state") und nimmt die
/// Schreibzugriffe an, für die es keine Route gibt.
/// </summary>
internal sealed class PlayerHub(Engine engine) : Hub
{
    public override Task OnConnectedAsync() => Clients.Caller.SendAsync("state", StateBroadcaster.Snapshot(engine));

    public void SetFavorite(RadioStation station, bool on) => engine.SetFavorite(station, on);
    public void SetFavoriteOrder(string[] uuids) => engine.SetFavoriteOrder(uuids);
    public void DismissUpdate(string? version) => engine.DismissUpdate(version);
    /// <summary>False on Docker (fixed /music) or for a folder that does not exist.</summary>
    public bool SetMusicDir(string path) => engine.SetMusicDir(path);
}

/// <summary>Fragt den Zustand zweimal pro Sekunde ab und schickt ihn allen, wenn er sich geändert hat.</summary>
internal sealed class StateBroadcaster(Engine engine, IHubContext<PlayerHub> hub) : BackgroundService
{
    // The same names as the JSON API (camelCase), so the page reads both alike.
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static JsonElement Snapshot(Engine e) => JsonSerializer.SerializeToElement(e.State(), Web);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        string last = "";
        using var tick = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        while (await tick.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                var state = Snapshot(engine);
                var raw = state.GetRawText();
                if (raw == last) continue;
                last = raw;
                await hub.Clients.All.SendAsync("state", state, stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Engine.Log("Statusversand: " + ex.Message); }
        }
    }
}
