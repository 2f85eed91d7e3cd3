using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MultiRoomPlayer.Server;
using RadioDirectory;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>Internet radio against the directory stand-in: search, icons, playing stations, favourites.</summary>
public class RadioTests
{
    const string Pop = "5a0f0c1e-7d41-4b8e-9f0a-000000000001", Jazz = "5a0f0c1e-7d41-4b8e-9f0a-000000000002",
        Oldies = "5a0f0c1e-7d41-4b8e-9f0a-000000000003", Kaputt = "5a0f0c1e-7d41-4b8e-9f0a-000000000004",
        Wackel = "5a0f0c1e-7d41-4b8e-9f0a-000000000005";

    /// <summary>The directory stand-in on 127.0.0.5 and a server whose MRP_RADIO_DIRECTORY points at it.</summary>
    static async Task<(DirectoryServer Dir, RunningServer Server)> Start()
    {
        var dir = await DirectoryServer.Start("127.0.0.5");
        // The variable must be set before RunningServer.Start, since that is when the engine reads
        // it.
        Environment.SetEnvironmentVariable("MRP_RADIO_DIRECTORY", dir.BaseUrl);
        try { return (dir, await RunningServer.Start()); }
        catch { await dir.DisposeAsync(); throw; }
        // The engine reads it once at its start; later servers get the default again.
        finally { Environment.SetEnvironmentVariable("MRP_RADIO_DIRECTORY", null); }
    }

    static async Task<List<string?>> Names(RunningServer s, string query)
        => (await s.Get("/api/radio/search?" + query)).EnumerateArray().Select(x => x.GetProperty("name").GetString()).ToList();

    [Fact]
    public async Task SearchFindsStationsByNameCountryAndTag()
    {
        var (dir, s) = await Start();
        await using var _ = dir; await using var __ = s;
        var pop = (await s.Get("/api/radio/search?q=stand-in pop")).EnumerateArray().Single();
        Assert.Equal(Pop, pop.GetProperty("uuid").GetString());
        Assert.Equal(dir.StreamUrl + "/" + Pop, pop.GetProperty("url").GetString());
        Assert.Equal("DE", pop.GetProperty("countryCode").GetString());
        Assert.Equal(128, pop.GetProperty("bitrate").GetInt32());
        Assert.Equal(["Stand-in Jazz"], await Names(s, "country=Austria"));
        // Sorted by votes, most first.
        Assert.Equal(["Stand-in Pop", "Stand-in Oldies"], await Names(s, "tag=pop"));
        // Both filters must hold: only the pop station from France is left.
        Assert.Equal(["Stand-in Oldies"], await Names(s, "tag=pop&country=France"));
        Assert.Empty(await Names(s, "q=gibtsnicht"));
    }

    [Fact]
    public async Task IconIsTheStationsImageOrNotFound()
    {
        var (dir, s) = await Start();
        await using var _ = dir; await using var __ = s;
        var icon = await s.Http.GetAsync("/api/radio/icon/" + Pop);
        Assert.Equal("image/png", icon.Content.Headers.ContentType?.MediaType);
        // Bytes 1 to 3 of a PNG file are the ASCII letters "PNG", which confirms that real image
        // data came back and not just the header.
        Assert.Equal("PNG"u8.ToArray(), (await icon.Content.ReadAsByteArrayAsync())[1..4]);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/api/radio/icon/" + Oldies)).StatusCode);
        // A station with no icon, the broken station and an unknown uuid all give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/api/radio/icon/" + Kaputt)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/api/radio/icon/unbekannt")).StatusCode);
    }

    /// <summary>The directory, a speaker stand-in on 127.0.0.2 in the main zone, and the server.</summary>
    static async Task<(DirectoryServer Dir, SpeakerStandIn Box, RunningServer Server)> StartWithSpeaker()
    {
        var (dir, s) = await Start();
        SpeakerStandIn? box = null;
        try
        {
            box = SpeakerStandIn.Start("127.0.0.2");
            Assert.True((await s.Post("/api/devices/add?host=127.0.0.2")).IsSuccessStatusCode);
            return (dir, box, s);
        }
        catch { box?.Dispose(); await s.DisposeAsync(); await dir.DisposeAsync(); throw; }
    }

    static Task<JsonElement> WaitRadio(RunningServer s, Func<JsonElement, bool> until)
        => s.WaitState(st => st.GetProperty("radio") is { ValueKind: JsonValueKind.Object } r && until(r));

    static string? Text(JsonElement radio, string name)
        => radio.GetProperty(name).ValueKind == JsonValueKind.String ? radio.GetProperty(name).GetString() : null;

    static bool Playing(JsonElement radio, string uuid, string? title = null)
        => Text(radio.GetProperty("station"), "uuid") == uuid && Text(radio, "state") == "playing"
           && (title == null || Text(radio, "title") == title);

    [Fact]
    public async Task PlayStreamsTheStationToTheSpeakerAndAFailingStationShowsItsError()
    {
        var (dir, box, s) = await StartWithSpeaker();
        await using var _ = dir; using var __ = box; await using var ___ = s;
        Assert.True((await s.Post("/api/radio/play?uuid=" + Pop)).IsSuccessStatusCode);
        await WaitRadio(s, r => Playing(r, Pop, "Erste Band - Erstes Lied"));
        var audio = await box.WaitAudio(2);
        // Skips the first 44100 samples (half a second of stereo) and requires a peak above 1000,
        // which rules out silence.
        Assert.True(audio.Skip(44100).Max(x => Math.Abs((int)x)) > 1000);   // the tone, not silence
        // Playing one station must have counted exactly one click at the directory.
        Assert.Equal(1, dir.Stations.Single(x => x.Stationuuid == Pop).Clickcount);

        Assert.True((await s.Post("/api/radio/play?uuid=" + Kaputt)).IsSuccessStatusCode);
        // The zone's status takes the error once the speakers' session has ended.
        var state = await s.WaitState(st => st.GetProperty("status").GetString()!.StartsWith("Stand-in Kaputt"));
        Assert.Equal("Stand-in Kaputt: Sender antwortet mit 404 Not Found", state.GetProperty("status").GetString());
        Assert.Equal("error", Text(state.GetProperty("radio"), "state"));
        Assert.Equal("Sender antwortet mit 404 Not Found", Text(state.GetProperty("radio"), "error"));
        // An unknown uuid is refused with 404, unlike a known station whose stream fails, which is
        // accepted and reports its error in the state.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Post("/api/radio/play?uuid=unbekannt")).StatusCode);
    }

    [Fact]
    public async Task AacThroughFfmpegAndAnOldIcyServerBehindAPlaylistPlayToo()
    {
        var (dir, box, s) = await StartWithSpeaker();
        await using var _ = dir; using var __ = box; await using var ___ = s;
        await s.Post("/api/radio/play?uuid=" + Jazz);
        await WaitRadio(s, r => Playing(r, Jazz, "Quartett - Blauer Ton"));
        await s.Post("/api/radio/play?uuid=" + Oldies);
        // Switching from one station to another needs no stop in between; the second station's
        // title must appear.
        await WaitRadio(s, r => Playing(r, Oldies, "Chanson - Très ancienne"));
        var audio = await box.WaitAudio(3);
        // The last 44100 samples (half a second) must carry signal, so the second station is still
        // sounding at the end of the capture.
        Assert.True(audio.Skip(audio.Length - 44100).Max(x => Math.Abs((int)x)) > 1000);
    }

    [Fact]
    public async Task ADroppedStreamIsConnectedAgainWithoutAGap()
    {
        var (dir, box, s) = await StartWithSpeaker();
        await using var _ = dir; using var __ = box; await using var ___ = s;
        await s.Post("/api/radio/play?uuid=" + Wackel);
        var station = dir.Stations.Single(x => x.Stationuuid == Wackel);
        // Each connection gives about 4 s of audio (2 s burst, 2 s paced), so 9 s need three.
        var audio = await box.WaitAudio(9, 30);
        // At least three listeners means the stream was reconnected at least twice.
        Assert.True(station.Listeners >= 3);
        var radio = (await s.Get("/api/state")).GetProperty("radio");
        Assert.Equal("playing", Text(radio, "state"));
        // No second of the received tone after the start is silent.
        for (var at = 88200; at + 88200 <= audio.Length; at += 88200)
            Assert.True(audio.Skip(at).Take(88200).Max(x => Math.Abs((int)x)) > 1000, $"silence at {at / 88200} s");
    }

    [Fact]
    public async Task FavouritesPlayWithoutTheDirectoryAndNextAndPrevStepThroughThem()
    {
        var (dir, box, s) = await StartWithSpeaker();
        await using var _ = dir; using var __ = box; await using var ___ = s;
        // Own stations the directory does not know: only the favourites can answer their uuids.
        foreach (var (uuid, stream) in new[] { ("eigen-1", Pop), ("eigen-2", Jazz), ("eigen-3", Pop) })
            s.Engine.SetFavorite(new RadioStation { Uuid = uuid, Name = "Sender " + uuid, Url = dir.StreamUrl + "/" + stream }, true);
        Assert.True((await s.Post("/api/radio/play?uuid=eigen-2")).IsSuccessStatusCode);
        await WaitRadio(s, r => Playing(r, "eigen-2"));
        // next and prev move through the favourites in the order they were added and wrap round:
        // from eigen-2, next gives 3, then next wraps to 1, prev wraps back to 3, and prev gives
        // 2.
        foreach (var (step, uuid) in new[] { ("next", "eigen-3"), ("next", "eigen-1"), ("prev", "eigen-3"), ("prev", "eigen-2") })
        {
            await s.Post("/api/" + step);
            await WaitRadio(s, r => Playing(r, uuid));
        }
    }

    [Fact]
    public async Task AFileWithLengthAndIcyMetadataEndsAfterOnePlay()
    {
        var (dir, box, s) = await StartWithSpeaker();
        await using var _ = dir; using var __ = box; await using var ___ = s;
        var mp3 = Path.Combine(Path.GetTempPath(), $"icy-{Guid.NewGuid():N}.mp3");
        // Writes a 2 s MP3 without an ID3 tag or Xing header, so the body is bare MP3 frames.
        using (var ff = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-c:a", "libmp3lame", "-b:a", "128k", "-id3v2_version", "0", "-write_xing", "0", mp3]))
            ff.WaitForExit();
        var audio = File.ReadAllBytes(mp3);
        File.Delete(mp3);
        // Content-Length counts the audio and the (empty) metadata block after every 8192 bytes.
        var body = audio.Chunk(8192).SelectMany(c => c.Length == 8192 ? [.. c, (byte)0] : c).ToArray();
        // Port 0 lets the system choose a free port; the favourite's URL takes the real one from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Parse("127.0.0.6"), 0);
        listener.Start();
        var connections = 0;
        var serving = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await listener.AcceptTcpClientAsync();
                Interlocked.Increment(ref connections);
                var net = c.GetStream();
                var buf = new byte[4096];
                // Reads once to take in the request and does not parse it; the reply is the same
                // whatever was asked.
                await net.ReadAsync(buf);
                await net.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\nicy-metaint: 8192\r\nContent-Length: {body.Length}\r\n\r\n"));
                // Sends the headers, with a Content-Length that counts the added metadata bytes,
                // and then the whole body. The connection closes when the using ends, and the loop
                // counts any further connection.
                await net.WriteAsync(body);
            }
        });
        using var ____ = listener;
        s.Engine.SetFavorite(new RadioStation { Uuid = "datei", Name = "Datei", Url = $"http://{listener.LocalEndpoint}/ton.mp3" }, true);
        await s.Post("/api/radio/play?uuid=datei");
        await box.WaitAudio(1);
        // Read to its end, the file is done: no second connection plays it again.
        await Task.Delay(4000);
        // The stream had a length and was read to its end, so the server must not have connected a
        // second time during the 4 s wait.
        Assert.Equal(1, connections);
    }
}
