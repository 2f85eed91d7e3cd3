/*
 * Drives the server's MCP endpoint through the ModelContextProtocol client and checks each tool
 * call against what the HTTP API reports afterwards. Every test first builds its state over HTTP:
 * zones, speakers, playlists or a scanned library. It then connects a client and calls tools by
 * name with anonymous argument objects. Connect and Call wrap the SDK. NewZone and ZoneIn read
 * zone ids and zone entries from the server's JSON. The tests check tool listing, playback and
 * volume in a named zone, the schedule round trip, refusal of bad input, and error texts that list
 * the names that do exist.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>The MCP endpoint (/mcp, stateless streamable HTTP) and its tools, through the SDK's own client.</summary>
public class McpTests
{
    /// <summary>
    /// Joins "/mcp" onto the running server's base address and uses the streamable HTTP mode, so
    /// the client talks to the server under test and not to a fixed host.
    /// </summary>
    static async Task<McpClient> Connect(RunningServer s) => await McpClient.CreateAsync(new HttpClientTransport(
        new HttpClientTransportOptions { Endpoint = new Uri(s.Http.BaseAddress!, "/mcp"), TransportMode = HttpTransportMode.StreamableHttp }));

    static async Task<(bool Error, string Text)> Call(McpClient c, string tool, object args)
    {
        // Turns the anonymous argument object into JSON and then into a name-to-value dictionary,
        // which is the shape CallToolAsync takes for tool arguments.
        var r = await c.CallToolAsync(tool, JsonSerializer.SerializeToElement(args).Deserialize<Dictionary<string, object?>>());
        // A null IsError counts as success, so Error is true only when the server flags the
        // result. Only text blocks are kept, joined by newlines; any other content type is dropped
        // from Text.
        return (r.IsError == true, string.Join("\n", r.Content.OfType<TextContentBlock>().Select(b => b.Text)));
    }

    /// <summary>
    /// Creates a zone over HTTP and returns the "id" from the JSON reply, which later calls use to
    /// find that zone in the state.
    /// </summary>
    static async Task<string> NewZone(RunningServer s, string name)
        => (await (await s.Post($"/api/zones/create?name={name}")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;

    /// <summary>
    /// Single throws unless exactly one zone in the state carries the id, so a missing or
    /// duplicated zone fails the test here.
    /// </summary>
    static JsonElement ZoneIn(JsonElement state, string id) => state.GetProperty("zones").EnumerateArray().Single(z => z.GetProperty("id").GetString() == id);

    [Fact]
    public async Task ToolsAreListedAndPlayPauseAndVolumeReachTheNamedZone()
    {
        var music = RunningServer.NewDir();
        // Writes a 30 s, 440 Hz sine to ton.wav with ffmpeg and waits for it to exit, so the
        // rescan that follows finds exactly one file.
        using (var ff = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=30", Path.Combine(music, "ton.wav")]))!)
            ff.WaitForExit();
        using var speaker = SpeakerStandIn.Start("127.0.0.2", "Kueche");
        await using var s = await RunningServer.Start(musicDir: music);
        await s.Post("/api/rescan");
        // Waits until the library holds the one track and scanning has finished, so "play" has
        // something to play.
        await s.WaitState(st => st.GetProperty("libraryCount").GetInt32() == 1 && !st.GetProperty("scanning").GetBoolean());
        var id = await NewZone(s, "Küche");
        Assert.True((await s.Post($"/api/devices/add?host=127.0.0.2&zone={id}")).IsSuccessStatusCode);

        await using var c = await Connect(s);
        var tools = (await c.ListToolsAsync()).Select(t => t.Name).ToList();
        Assert.Contains("play", tools);
        Assert.Contains("add_schedule", tools);
        // The tool list must not expose anything whose name mentions licences, backups, HomeKit or
        // passwords.
        Assert.DoesNotContain(tools, t => t.Contains("license") || t.Contains("backup") || t.Contains("homekit") || t.Contains("password"));

        // The zone is named in lower case here while it was created as "Küche", so this call
        // checks that zone names are matched without regard to case.
        Assert.False((await Call(c, "play", new { zone = "küche" })).Error);
        await s.WaitState(st => ZoneIn(st, id).GetProperty("playing").GetBoolean());
        await speaker.WaitAudio(1);
        Assert.False((await Call(c, "set_volume", new { volume = 25, zone = "Küche" })).Error);
        Assert.False((await Call(c, "pause", new { zone = "Küche" })).Error);
        var state = await s.Get("/api/state");
        Assert.True(ZoneIn(state, id).GetProperty("paused").GetBoolean());
        Assert.Equal(25, ZoneIn(state, id).GetProperty("volume").GetInt32());
        // The main zone must keep its volume of 40, which shows that set_volume changed only the
        // named zone.
        Assert.Equal(40, ZoneIn(state, "main").GetProperty("volume").GetInt32());
    }

    [Fact]
    public async Task ScheduleWithDaysMoFrIsStoredThenRunAndDeletedByName()
    {
        await using var s = await RunningServer.Start();
        var id = await NewZone(s, "Bad");
        await using var c = await Connect(s);
        // Stores a stop schedule for weekdays at 6:30 in zone "Bad". The checks below show that
        // the day range becomes a bitmask, the zone name becomes its id, and the time is padded to
        // "06:30".
        Assert.False((await Call(c, "add_schedule", new { time = "6:30", action = "stop", days = "mo-fr", name = "Wecker", zone = "Bad" })).Error);
        var plan = (await s.Get("/api/schedules")).EnumerateArray().Single();
        Assert.Equal(0b0011111, plan.GetProperty("days").GetInt32());        // Montag .. Freitag
        Assert.Equal(id, plan.GetProperty("zone").GetString());
        Assert.Equal("06:30", plan.GetProperty("time").GetString());

        // The schedule is named in lower case, so lookup by name ignores case. The text is the
        // reply the stop action gives when it runs.
        Assert.Equal("blendet aus", (await Call(c, "run_schedule", new { schedule = "wecker" })).Text);
        Assert.False((await Call(c, "delete_schedule", new { schedule = "Wecker" })).Error);
        Assert.Empty((await s.Get("/api/schedules")).EnumerateArray());
    }

    [Fact]
    public async Task UnknownDaysOrScheduleAreRefusedAndStoreNothing()
    {
        await using var s = await RunningServer.Start();
        await using var c = await Connect(s);
        // An unknown day token must make the tool fail, and the error text must quote the rejected
        // spec back.
        var bad = await Call(c, "add_schedule", new { time = "6:30", action = "stop", days = "mo-xx" });
        Assert.True(bad.Error);
        Assert.Contains("mo-xx", bad.Text);
        Assert.Empty((await s.Get("/api/schedules")).EnumerateArray());
        // Running a schedule name that does not exist is reported as an error, not ignored.
        Assert.True((await Call(c, "run_schedule", new { schedule = "nie" })).Error);
    }

    [Fact]
    public async Task WrongZoneOrPlaylistNameAnswersWithTheNamesThatExist()
    {
        await using var s = await RunningServer.Start();
        await NewZone(s, "Küche");
        // Saves an empty playlist called "Abendmusik", so a wrong playlist name has one real name
        // to list.
        Assert.True((await s.Post("/api/playlist/save?name=Abendmusik", Array.Empty<int>())).IsSuccessStatusCode);
        await using var c = await Connect(s);

        var zone = await Call(c, "pause", new { zone = "Keller" });
        Assert.True(zone.Error);
        Assert.Contains("Keller", zone.Text);
        // The error for an unknown zone lists the zones that exist, both the built-in main zone
        // ("Main") and the one created above.
        Assert.Contains("Main", zone.Text);
        Assert.Contains("Küche", zone.Text);

        var list = await Call(c, "play_playlist", new { playlist = "Morgenmusik" });
        Assert.True(list.Error);
        Assert.Contains("Abendmusik", list.Text);
    }
}
