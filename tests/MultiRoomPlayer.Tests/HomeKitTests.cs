/*
 * Drives the HomeKit bridge end to end: each test starts a RunningServer, turns the bridge on
 * through the HTTP API and talks to it with HomeController, which pairs, verifies and then reads
 * or writes characteristics. The helpers form the usual chain: Enabled writes a free port into
 * HOMEKIT_PORT and starts and enables the server, Bridge reads port and setup code from the
 * engine, and Paired runs pair-setup and pair-verify. The port travels through a process-wide
 * environment variable, so the class saves its value when constructed and Dispose writes it back.
 * Aid and Until poll for up to ten seconds because the bridge and the engine apply changes
 * asynchronously.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MultiRoomPlayer.AirPlay;
using MultiRoomPlayer.Server;
using MultiRoomPlayer.Stubs;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>The HomeKit bridge, driven by the controller stand-in (stubs/HomeController).</summary>
public class HomeKitTests : IDisposable
{
    /// <summary>
    /// Characteristic iids that the tests pass to Write and Read and compare with the iid of an
    /// incoming event row; the same two numbers serve the player, the speaker and the tile
    /// accessories.
    /// </summary>
    const int On = 9, Level = 10;
    // The bridge's port comes from HOMEKIT_PORT; after each test it is what it was before.
    readonly string? _port = Environment.GetEnvironmentVariable("HOMEKIT_PORT");
    /// <summary>
    /// xUnit creates one instance per test and disposes it afterwards, so every test leaves
    /// HOMEKIT_PORT as it found it, and passing null removes the variable again when it was unset
    /// before.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("HOMEKIT_PORT", _port);

    [Fact]
    public async Task EnablingStartsTheBridgeAndShowsCodePortAndQrCodes()
    {
        // The port must be chosen before the server starts because the bridge takes it from the
        // environment; the state is later expected to report this same port.
        int port = FreePort();
        Environment.SetEnvironmentVariable("HOMEKIT_PORT", port.ToString());
        await using var s = await RunningServer.Start();
        // Before the enable call the bridge is not running, so the later state shows that
        // enabling, not server start, launched it.
        Assert.False((await s.Get("/api/state")).GetProperty("homekit").GetProperty("running").GetBoolean());

        Assert.True((await s.Post("/api/homekit?enabled=true")).IsSuccessStatusCode);
        var hk = (await s.Get("/api/state")).GetProperty("homekit");
        Assert.True(hk.GetProperty("running").GetBoolean());
        Assert.Equal(port, hk.GetProperty("port").GetInt32());
        // The setup code must have the shape ddd-dd-ddd, for example 123-45-678; the setup URI is
        // checked only for its prefix.
        Assert.Matches(@"^\d{3}-\d{2}-\d{3}$", hk.GetProperty("setupCode").GetString());
        Assert.StartsWith("X-HM://", hk.GetProperty("setupUri").GetString());

        // Both the bridge's own QR image and the generic text QR endpoint must answer with SVG
        // markup.
        foreach (var path in new[] { "/api/homekit/qr.svg", "/api/qr.svg?text=hallo" })
        {
            var answer = await s.Http.GetAsync(path);
            Assert.Equal("image/svg+xml", answer.Content.Headers.ContentType?.MediaType);
            Assert.Contains("<svg", await answer.Content.ReadAsStringAsync());
        }
        // An empty text parameter is rejected with 400 instead of producing an image.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Http.GetAsync("/api/qr.svg?text=")).StatusCode);
    }

    [Fact]
    public async Task AWrongSetupCodeIsRefusedAndTheRightOneStillPairs()
    {
        await using var s = await Enabled();
        var (port, code) = Bridge(s);
        // The refused connection stays open: a wrong code must free the setup for the next one.
        using var wrong = new HomeController("127.0.0.1", port);
        // The wrong code always differs from the real one: if the real code is 123-45-679 the
        // attempt uses 123-45-670, otherwise 123-45-679.
        Assert.False(wrong.PairSetup(code == "123-45-679" ? "123-45-670" : "123-45-679"));
        Assert.Equal(2, wrong.LastError);
        // The second controller pairs while the refused one still holds its connection open.
        using var hc = new HomeController("127.0.0.1", port);
        Assert.True(hc.PairSetup(code));
        Assert.True((await s.Get("/api/state")).GetProperty("homekit").GetProperty("paired").GetBoolean());
    }

    [Fact]
    public async Task APairedBridgeRefusesAnotherSetupAndUnverifiedRequests()
    {
        await using var s = await Enabled();
        var (port, code) = Bridge(s);
        using var hc = new HomeController("127.0.0.1", port);
        Assert.True(hc.PairSetup(code));
        // Before pair-verify nothing but pairing is answered.
        Assert.Equal(470, hc.Request("GET", "/accessories").status);

        // This controller gets the bridge identity the first one learned, but its own controller
        // keys, so to the bridge it is a different controller.
        using var other = new HomeController("127.0.0.1", port, accessoryKey: hc.AccessoryKey, accessoryId: hc.AccessoryId);
        // Once a pairing exists, a new setup is refused even with the correct code.
        Assert.False(other.PairSetup(code));
        Assert.Equal(6, other.LastError);
        // A controller the bridge does not know cannot verify.
        Assert.False(other.PairVerify());
    }

    [Fact]
    public async Task TheControllerSwitchesThePlayerOnAndOffAndSetsItsLevel()
    {
        var music = RunningServer.NewDir();
        // ffmpeg writes a 30-second 440 Hz FLAC so the library has one track to play; the test
        // waits for the process so the file is complete before the scan.
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=30", Path.Combine(music, "ton.flac")]))
            ffmpeg.WaitForExit();
        // The speaker listens on its own loopback address and is started before the server so that
        // AddDevice can reach it.
        using var speaker = SpeakerStandIn.Start("127.0.0.3");
        await using var s = await Enabled(music);
        await s.Post("/api/rescan");
        // Waits until the scan has finished with exactly one file; switching on before that would
        // have nothing to play.
        await s.WaitState(st => st.GetProperty("libraryCount").GetInt32() == 1 && !st.GetProperty("scanning").GetBoolean());
        Assert.True(await s.Engine.AddDevice("127.0.0.3"));
        using var hc = Paired(s);
        // The player accessory is looked up by its name instead of assuming its aid.
        int player = Aid(hc, "MultiRoomPlayer");
        // Writes answer 204; level 65 must reach the engine's master volume and read back
        // unchanged.
        Assert.Equal(204, hc.Write(player, Level, 65));
        await Until(() => s.Engine.MasterVolume == 65);
        Assert.Equal(65, hc.Read($"{player}.{Level}")[0].GetProperty("value").GetDouble());

        // Switching on must start playback and bring at least half a second of audio to the
        // speaker.
        Assert.Equal(204, hc.Write(player, On, true));
        await Until(() => s.Engine.IsPlaying);
        await speaker.WaitAudio(0.5);
        Assert.Equal(1, hc.Read($"{player}.{On}")[0].GetProperty("value").GetInt32());
        // Switching off pauses: the state must show not playing and paused.
        Assert.Equal(204, hc.Write(player, On, false));
        await s.WaitState(st => !st.GetProperty("playing").GetBoolean() && st.GetProperty("paused").GetBoolean());
    }

    [Fact]
    public async Task ASpeakersAccessorySelectsThatSpeaker()
    {
        using var speaker = EngineCoreTests.InfoAnswerer("127.0.0.2", "Küche Links");
        await using var s = await Enabled();
        Assert.True(await s.Engine.AddDevice("127.0.0.2", "weg"));
        // The device starts unselected, so selection after the write shows the On write caused it.
        Assert.False(s.Engine.DeviceList().Single().Selected);
        using var hc = Paired(s);
        int aid = Aid(hc, "Küche Links");
        // On is written as the number 1 here and as true elsewhere; both forms answer 204.
        Assert.Equal(204, hc.Write(aid, On, 1));
        await Until(() => s.Engine.DeviceList().Single().Selected);
        // The speaker's Level sets that device's own volume, not the master volume.
        Assert.Equal(204, hc.Write(aid, Level, 30));
        await Until(() => s.Engine.DeviceList().Single().Volume == 30);
    }

    [Fact]
    public async Task AFavouriteTilePlaysItsStationAndTheNextTileSkips()
    {
        await using var s = await Enabled();
        RadioStation a = new() { Uuid = "a-1", Name = "Sender Eins", Url = "http://127.0.0.1:9/eins" },
            b = new() { Uuid = "b-2", Name = "Sender Zwei", Url = "http://127.0.0.1:9/zwei" };
        s.Engine.SetFavorite(a, true);
        s.Engine.SetFavorite(b, true);
        using var hc = Paired(s);

        // Each favourite shows up as a tile accessory named after the station; switching it on
        // plays that station, and switching on Next Track moves to the following favourite, b-2.
        Assert.Equal(204, hc.Write(Aid(hc, "Sender Eins"), On, true));
        await s.WaitState(st => Station(st) == "a-1");
        Assert.Equal(204, hc.Write(Aid(hc, "Next Track"), On, true));
        await s.WaitState(st => Station(st) == "b-2");
    }

    /// <summary>
    /// Gives the uuid of the current radio station, or null when the state's radio member is not a
    /// JSON object, for example JSON null.
    /// </summary>
    static string? Station(JsonElement state) =>
        state.GetProperty("radio") is { ValueKind: JsonValueKind.Object } r ? r.GetProperty("station").GetProperty("uuid").GetString() : null;

    [Fact]
    public async Task AChangeInTheEngineArrivesAsAnEvent()
    {
        await using var s = await Enabled();
        using var hc = Paired(s);
        int player = Aid(hc, "MultiRoomPlayer");
        // Subscribes to events on the player's level without writing a value.
        Assert.Equal(204, hc.Write(player, Level, events: true));
        // The bridge reports changes against its last poll; one before its first poll after the
        // subscription is its starting point, so the level changes again until an event comes.
        JsonElement? ev = null;
        // Levels run from 23 to 29: each round sets a new volume and waits up to two seconds for
        // an event, so after at most seven rounds the loop ends and the assertion decides.
        int level = 22;
        while (ev == null && ++level < 30)
        {
            await s.Post($"/api/volume?value={level}");
            ev = hc.NextEvent(TimeSpan.FromSeconds(2));
        }
        Assert.NotNull(ev);
        var row = ev.Value.EnumerateArray().Single();
        // The single event row must name the player's aid, the Level iid and exactly the last
        // level set, for example 23 when the first change already produced an event.
        Assert.Equal((player, Level, (double)level), (row.GetProperty("aid").GetInt32(), row.GetProperty("iid").GetInt32(), row.GetProperty("value").GetDouble()));
    }

    [Fact]
    public async Task ResetRemovesThePairingsAndTheCodePairsAgain()
    {
        await using var s = await Enabled();
        using var hc = Paired(s);
        // Reset must clear the paired flag and drop the count of pairings to 0, after which the
        // bridge closes the old controller's connection.
        Assert.True((await s.Post("/api/homekit/reset")).IsSuccessStatusCode);
        var hk = (await s.Get("/api/state")).GetProperty("homekit");
        Assert.False(hk.GetProperty("paired").GetBoolean());
        Assert.Equal(0, hk.GetProperty("pairings").GetInt32());
        await Until(() => !hc.Connected);
        // The same setup code pairs a new controller after the reset.
        using var again = Paired(s);
        Assert.True(again.Connected);
    }

    [Fact]
    public async Task ThePairingOutlivesARestart()
    {
        // Both server runs share one config folder so the pairing and the enabled flag can carry
        // over.
        var config = RunningServer.NewDir();
        Environment.SetEnvironmentVariable("HOMEKIT_PORT", FreePort().ToString());
        // Declared outside the first using block so the controller and the aid stay available
        // after the first server is disposed.
        HomeController first;
        int player;
        await using (var s = await RunningServer.Start(config))
        {
            await s.Post("/api/homekit?enabled=true");
            first = Paired(s);
            player = Aid(first, "MultiRoomPlayer");
        }
        first.Dispose();
        await using (var s = await RunningServer.Start(config))
        {
            // Enabled stays on, so the bridge starts with the server and knows the controller.
            Assert.True((await s.Get("/api/state")).GetProperty("homekit").GetProperty("paired").GetBoolean());
            // The new controller reuses the first one's id, secret key and bridge identity, so it
            // only needs pair-verify and no setup.
            using var again = new HomeController("127.0.0.1", Bridge(s).port, first.Id, first.SecretKey, first.AccessoryKey, first.AccessoryId);
            Assert.True(again.PairVerify());
            // The player accessory keeps the same aid across the restart.
            Assert.Equal(player, Aid(again, "MultiRoomPlayer"));
        }
    }

    [Fact]
    public async Task AnAddedGuestCannotManagePairingsAndTheLastAdminLeavingUnpairsAll()
    {
        await using var s = await Enabled();
        using var admin = Paired(s);
        var port = Bridge(s).port;
        // The guest knows the bridge identity but has no pairing yet; only the admin's pairings
        // request can admit it.
        using var guest = new HomeController("127.0.0.1", port, accessoryKey: admin.AccessoryKey, accessoryId: admin.AccessoryId);
        // The admin sends a TLV8 pairings request carrying the guest's id and the public key
        // derived from the guest's secret key, and must get 200.
        Assert.Equal(200, admin.Request("POST", "/pairings", Tlv8.Encode((0, [3]), (1, Encoding.UTF8.GetBytes(guest.Id)),
            (3, HapCrypto.PublicKey(guest.SecretKey)), (0x0B, [0]))).status);
        Assert.True(guest.PairVerify());
        // Once verified, the guest sends its own pairings request; the TLV8 answer must hold 2 in
        // item 7, the refusal expected for a guest.
        var refused = Tlv8.Decode(guest.Request("POST", "/pairings", Tlv8.Encode((0, [5]))).body);
        Assert.Equal(2, refused[7][0]);

        // The admin removes its own pairing; as it was the last admin, every pairing goes and both
        // connections close.
        Assert.Equal(200, admin.Request("POST", "/pairings", Tlv8.Encode((0, [4]), (1, Encoding.UTF8.GetBytes(admin.Id)))).status);
        await Until(() => !admin.Connected && !guest.Connected);
        Assert.Equal(0, (await s.Get("/api/state")).GetProperty("homekit").GetProperty("pairings").GetInt32());
    }

    // ---------------------------------------------------------------- helpers

    static int FreePort()
    {
        // Binding to port 0 makes the system choose a free port, which is read and the listener
        // stopped so the server can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static async Task<RunningServer> Enabled(string? music = null)
    {
        // Each call takes a new port, so each server's bridge gets its own.
        Environment.SetEnvironmentVariable("HOMEKIT_PORT", FreePort().ToString());
        var s = await RunningServer.Start(musicDir: music);
        await s.Post("/api/homekit?enabled=true");
        return s;
    }

    static (int port, string code) Bridge(RunningServer s)
    {
        // HomeKitState is a delegate on the engine and is invoked directly; its result is
        // serialised to JSON so port and setupCode are read by name whatever its type.
        var hk = s.Engine.HomeKitState!();
        var json = JsonSerializer.SerializeToElement(hk);
        return (json.GetProperty("port").GetInt32(), json.GetProperty("setupCode").GetString()!);
    }

    static HomeController Paired(RunningServer s)
    {
        // Returns a controller that has passed both setup and verify and can make accessory
        // requests; either step failing fails the calling test.
        var (port, code) = Bridge(s);
        var hc = new HomeController("127.0.0.1", port);
        Assert.True(hc.PairSetup(code));
        Assert.True(hc.PairVerify());
        return hc;
    }

    /// <summary>The aid of the accessory with this name; the bridge rebuilds its list within a tick.</summary>
    static int Aid(HomeController hc, string name)
    {
        // Polls every 200 ms for up to ten seconds because the accessory list is rebuilt
        // asynchronously; the deadline is checked after a full pass, so at least one pass always
        // happens.
        for (var end = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(200))
        {
            // An accessory matches when its first service has a characteristic of type "23" whose
            // value equals the name.
            foreach (var a in hc.Accessories().GetProperty("accessories").EnumerateArray())
                if (a.GetProperty("services")[0].GetProperty("characteristics").EnumerateArray()
                    .Any(c => c.GetProperty("type").GetString() == "23" && c.GetProperty("value").GetString() == name))
                    return a.GetProperty("aid").GetInt32();
            if (DateTime.UtcNow > end) throw new TimeoutException("no accessory " + name);
        }
    }

    static async Task Until(Func<bool> condition)
    {
        // Checks the condition every 100 ms and throws TimeoutException after ten seconds; a
        // condition that is already true returns without any delay.
        for (var end = DateTime.UtcNow.AddSeconds(10); !condition(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException();
    }
}
