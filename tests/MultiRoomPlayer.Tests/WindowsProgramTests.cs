using System.Net.Http.Json;
using System.Text.Json;
using MultiRoomPlayer.Server;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>The Windows program's sound capture cannot run here; what runs off Windows is the way
/// Program.cs hands it to the engine (Engine.AppAudio, Engine.SystemSoundFactory) and the routes
/// /api/system/apps and /api/system/play on top. The Windows pieces are replaced by test doubles.</summary>
public class WindowsProgramTests
{
    sealed class Apps(Func<IReadOnlyList<AudioAppInfo>> list) : IAppAudio
    {
        public IReadOnlyList<AudioAppInfo> List() => list();
        public IPcmSource Open(string exe) => throw new InvalidOperationException("no speaker, nothing opens");
        public string TitleOf(string exe) => "YouTube";
    }

    [Fact]
    public async Task OneProgramsSoundIsListedAndChosenForAZone()
    {
        await using var s = await RunningServer.Start();
        var listed = new List<AudioAppInfo> { new("chrome", "Google Chrome", "YouTube", true) };
        Engine.AppAudio = new Apps(() => listed);
        Engine.SystemSoundFactory = () => throw new InvalidOperationException("no speaker, nothing opens");
        try
        {
            var apps = await s.Get("/api/system/apps");
            Assert.Equal("Google Chrome", apps[0].GetProperty("name").GetString());

            var id = (await (await s.Post("/api/zones/create?name=Kueche")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
            Assert.True((await s.Post("/api/system/play?app=Chrome.exe&zone=Kueche")).IsSuccessStatusCode);
            var zone = (await s.Get("/api/state")).GetProperty("zones").EnumerateArray().First(z => z.GetProperty("id").GetString() == id);
            // The exe is named as the page sends it; the zone shows the program's name from the list.
            Assert.Equal("Chrome", zone.GetProperty("system").GetProperty("app").GetString());
            Assert.Equal("Google Chrome", zone.GetProperty("system").GetProperty("appName").GetString());
            Assert.Equal("Kein Lautsprecher ausgewählt", zone.GetProperty("status").GetString());

            // A failing mixer query (COM error) leaves the list empty instead of failing the route.
            Engine.AppAudio = new Apps(() => throw new System.Runtime.InteropServices.COMException("Mixer"));
            Assert.Equal(0, (await s.Get("/api/system/apps")).GetArrayLength());
        }
        finally
        {
            Engine.AppAudio = null;
            Engine.SystemSoundFactory = null;
        }
    }
}
