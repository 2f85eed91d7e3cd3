using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MultiRoomPlayer.AirPlay;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>The server's start and the engine's core: state, zones, schedules, sleep timer, saved settings.</summary>
public class EngineCoreTests : IDisposable
{
    // Equalizer curves are static per address: none may reach the next test.
    public void Dispose() => Equalizer.Set("127.0.0.2", null);

    [Fact]
    public async Task FreshConfigFolderStartsAndAnswersState()
    {
        await using var s = await RunningServer.Start();
        var state = await s.Get("/api/state");
        // A fresh folder starts at volume 40, with main as the first zone.
        Assert.Equal(40, state.GetProperty("volume").GetInt32());
        Assert.Equal("main", state.GetProperty("zones")[0].GetProperty("id").GetString());
        // The start writes store.v2 into the config folder before any change is made.
        Assert.True(File.Exists(Path.Combine(s.ConfigDir, "store.v2")));
    }

    [Fact]
    public async Task ZonesAreCreatedRenamedAndDeletedButNotTheMainZone()
    {
        await using var s = await RunningServer.Start();
        var id = (await (await s.Post("/api/zones/create?name=Kueche")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        Assert.Contains(await Names(s), n => n == "Kueche");

        // A 50-character name is accepted but cut to 40 characters.
        var longName = new string('x', 50);
        Assert.True((await s.Post($"/api/zones/rename?zone={id}&name={longName}")).IsSuccessStatusCode);
        Assert.Contains(await Names(s), n => n == new string('x', 40));
        // Unknown zone ids answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Post("/api/zones/rename?zone=nirgends&name=a")).StatusCode);

        // The main zone cannot be deleted and answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Post("/api/zones/delete?zone=main")).StatusCode);
        Assert.True((await s.Post($"/api/zones/delete?zone={id}")).IsSuccessStatusCode);
        Assert.Equal(["Main"], await Names(s));
    }

    static async Task<List<string?>> Names(RunningServer s)
        => (await s.Get("/api/zones")).EnumerateArray().Select(z => z.GetProperty("name").GetString()).ToList();

    [Fact]
    public async Task SchedulesAreSavedListedRunAndDeleted()
    {
        await using var s = await RunningServer.Start();
        // Zone "weg" does not exist, so the saved schedule falls back to main; "7:05" is stored as
        // "07:05".
        var saved = await s.Post("/api/schedules", new { time = "7:05", action = "stop", zone = "weg", days = 31 });
        var id = (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        var plan = (await s.Get("/api/schedules")).EnumerateArray().Single();
        Assert.Equal("07:05", plan.GetProperty("time").GetString());
        Assert.Equal("main", plan.GetProperty("zone").GetString());

        // An unknown action and an unparseable time are both rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Post("/api/schedules", new { time = "8:00", action = "tanzen" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Post("/api/schedules", new { time = "abends", action = "stop" })).StatusCode);

        // Running the stop schedule by hand reports "blendet aus" as what it started.
        var run = await (await s.Post($"/api/schedules/run?id={id}")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("blendet aus", run.GetProperty("started").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await s.Post("/api/schedules/run?id=nichts")).StatusCode);

        Assert.True((await s.Post($"/api/schedules/delete?id={id}")).IsSuccessStatusCode);
        Assert.Empty((await s.Get("/api/schedules")).EnumerateArray());
        // A second delete of the same id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Post($"/api/schedules/delete?id={id}")).StatusCode);
    }

    [Fact]
    public async Task SleepTimerShowsInTheZoneAndZeroClearsIt()
    {
        await using var s = await RunningServer.Start();
        await s.Post("/api/sleep?minutes=30");
        var sleep = (await s.Get("/api/state")).GetProperty("zones")[0].GetProperty("sleep").GetInt32();
        // 30 minutes is 1800 s; the range allows up to 10 s to pass before the state is read.
        Assert.InRange(sleep, 1790, 1800);
        await s.Post("/api/sleep?minutes=0");
        Assert.Equal(JsonValueKind.Null, (await s.Get("/api/state")).GetProperty("zones")[0].GetProperty("sleep").ValueKind);
    }

    [Fact]
    public async Task WhatOneRunSavesTheNextRunReadsBack()
    {
        var config = RunningServer.NewDir();
        // The answerer names the device Wohnzimmer, which the second run must read back.
        using var speaker = InfoAnswerer("127.0.0.2", "Wohnzimmer");
        string zoneId;
        // The first run changes each kind of saved setting: volume, crossfade, a new zone, the
        // device's zone, gain and equalizer, and a schedule.
        await using (var s = await RunningServer.Start(config))
        {
            await s.Post("/api/volume?value=55");
            await s.Post("/api/crossfade?seconds=5&album=true");
            zoneId = (await (await s.Post("/api/zones/create?name=Bad")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
            Assert.True((await s.Post($"/api/devices/add?host=127.0.0.2&zone={zoneId}")).IsSuccessStatusCode);
            await s.Post("/api/devices/gain?host=127.0.0.2&gain=3");
            await s.Post("/api/devices/eq?host=127.0.0.2&eq=1,2,3,4,5,6,7,8,9,10");
            await s.Post("/api/schedules", new { time = "06:30", action = "queue", zone = zoneId });
        }
        // The curve outlives the server: cleared, only the load can bring it back.
        Equalizer.Set("127.0.0.2", null);
        // A second run on the same folder must report every setting from the first.
        await using (var s = await RunningServer.Start(config))
        {
            var state = await s.Get("/api/state");
            Assert.Equal(55, state.GetProperty("volume").GetInt32());
            Assert.Equal(5, state.GetProperty("crossfade").GetInt32());
            Assert.True(state.GetProperty("crossfadeAlbum").GetBoolean());
            Assert.Equal("Bad", state.GetProperty("zones")[1].GetProperty("name").GetString());
            var device = state.GetProperty("devices")[0];
            Assert.Equal("Wohnzimmer", device.GetProperty("name").GetString());
            Assert.Equal(zoneId, device.GetProperty("zone").GetString());
            Assert.Equal(3, device.GetProperty("gain").GetInt32());
            // The tenth equalizer band holds 10, the last value sent.
            Assert.Equal(10, device.GetProperty("eq")[9].GetInt32());
            // The curve was cleared between runs, so only loading the store can have set it again.
            Assert.NotNull(Equalizer.For("127.0.0.2"));
            Assert.Equal(zoneId, state.GetProperty("schedules")[0].GetProperty("zone").GetString());
        }
    }

    /// <summary>Answers GET /info on port 7000 of the address with a binary plist that names it.</summary>
    internal static IDisposable InfoAnswerer(string address, string name)
    {
        // Binds port 7000 on the given address, where the server asks for /info.
        var listener = new TcpListener(IPAddress.Parse(address), 7000);
        listener.Start();
        var body = BPlist.Write(new Dictionary<string, object?> { ["name"] = name });
        _ = Task.Run(async () =>
        {
            // Serves one connection at a time: it reads up to 4096 bytes once without parsing
            // them, answers with the plist and closes the connection.
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                await stream.ReadAsync(new byte[4096]);
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/x-apple-binary-plist\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head.Concat(body).ToArray());
            }
        });
        // Returns the listening socket, so disposing it closes the listener.
        return listener.Server;
    }
}
