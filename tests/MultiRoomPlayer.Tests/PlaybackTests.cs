using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MultiRoomPlayer.AirPlay;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>
/// Playing the library on AirPlay speakers: the speaker stand-in (stubs/Speaker) on its
/// own loopback address receives what the zones send; its WAV is checked for the track's tone.
/// </summary>
public class PlaybackTests : IDisposable
{
    // Equalizer curves are static per address: none may reach the next test.
    public void Dispose() { Equalizer.Set("127.0.0.2", null); Equalizer.Set("10.77.0.1", null); }

    /// <summary>A server whose library holds one sine track per frequency (titles are the frequencies).</summary>
    internal static async Task<(RunningServer Server, Dictionary<int, int> Ids)> Library(double seconds, params int[] freqs)
    {
        // A fresh directory per call, so tracks from another test never show up in this library.
        var music = RunningServer.NewDir();
        foreach (int f in freqs)
        {
            var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
            // "-y" overwrites without asking, "-ac 2" makes the track stereo, and the title
            // metadata holds the frequency, which the id map below is built from.
            foreach (var a in (string[])["-y", "-v", "error", "-f", "lavfi", "-i", $"sine=frequency={f}:duration={seconds}",
                         "-ac", "2", "-metadata", $"title={f}", "-metadata", "album=Tones", Path.Combine(music, $"{f}.flac")])
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            p.WaitForExit();
            // A nonzero exit means ffmpeg could not write the file; failing here keeps a broken
            // library out of the test.
            Assert.Equal(0, p.ExitCode);
        }
        var s = await RunningServer.Start(musicDir: music);
        // Rescans directly on the engine instead of through the HTTP endpoint, so the library is
        // filled before it is read.
        s.Engine.Rescan();
        var lib = await s.Get("/api/library");
        // Parses each title back to its frequency. A title that is not a number would throw, and
        // two equal titles would make ToDictionary throw.
        var ids = lib.GetProperty("tracks").EnumerateArray()
            .ToDictionary(t => int.Parse(t.GetProperty("title").GetString()!), t => t.GetProperty("id").GetInt32());
        return (s, ids);
    }

    /// <summary>Goertzel power of one frequency over 0.1 s of the left channel.</summary>
    internal static double Power(short[] s, int frame, double f)
    {
        // This is the Goertzel coefficient 2·cos(2πf/44100) for 44.1 kHz audio; s1 and s2 hold the
        // filter's last two outputs.
        double c = 2 * Math.Cos(2 * Math.PI * f / 44100), s1 = 0, s2 = 0;
        // Reads 4410 frames (0.1 s) from the given frame. Samples are interleaved stereo, so frame
        // i's left sample sits at index 2·i. The loop stops early at the end of the buffer, so a
        // window near the end sums fewer samples.
        for (int i = frame; i < frame + 4410 && 2 * i < s.Length; i++)
            (s2, s1) = (s1, s[2 * i] + c * s1 - s2);
        // The squared magnitude at f from the final two filter states. It grows with the square of
        // the amplitude, which is why the thresholds elsewhere are large, such as 1e12.
        return s1 * s1 + s2 * s2 - c * s1 * s2;
    }

    /// <summary>
    /// MaxBy returns the candidate with the highest power; on a tie it keeps the first one listed.
    /// </summary>
    internal static int Tone(short[] s, int frame, params int[] freqs) => freqs.MaxBy(f => Power(s, frame, f));

    static async Task Ok(RunningServer s, string path) => Assert.Equal(HttpStatusCode.OK, (await s.Post(path)).StatusCode);

    static JsonElement Zone(JsonElement state, string id) =>
        state.GetProperty("zones").EnumerateArray().First(z => z.GetProperty("id").GetString() == id);

    /// <summary>Full and short (last of a track) frames come back bit for bit through the receiving decoder.</summary>
    [Theory]
    [InlineData(352)]
    [InlineData(17)]
    public void AlacFramesDecodeBitForBit(int frames)
    {
        // The random generator is seeded with the frame count, so every run encodes the same
        // bytes. Each frame is 4 bytes, two 16-bit channels.
        var pcm = new byte[frames * 4];
        new Random(frames).NextBytes(pcm);
        var alac = MultiRoomPlayer.AirPlay.Alac.EncodeUncompressed(pcm, frames);
        // The buffer is sized for 352 frames whether the packet is full or short; the assertion
        // below compares only the part that was filled.
        var back = new byte[352 * 4];
        // Decode must report exactly the number of frames that were encoded, 352 for a full packet
        // and 17 for a short one.
        Assert.Equal(frames, new MultiRoomPlayer.AirPlay.AlacDecoder([352, 0, 16, 40, 10, 14, 2, 255, 0, 0, 44100]).Decode(alac, alac.Length, back));
        Assert.Equal(pcm, back[..pcm.Length]);
    }

    [Fact]
    public async Task PlayOnAirPlay2PathWritesTheTrackToTheSpeaker()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        var (s, ids) = await Library(3, 440);
        await using var _ = s;
        await Ok(s, "/api/devices/add?host=127.0.0.2");
        await Ok(s, $"/api/play?id={ids[440]}");
        var audio = await speaker.WaitAudio(1.5);
        // Frame 22050 is 0.5 s into the received audio. The 440 Hz track must beat 660 and 880
        // there.
        Assert.Equal(440, Tone(audio, 22050, 440, 660, 880));
        Assert.Equal("AirPlay 2", speaker.Info().GetProperty("protocol").GetString());
        // Waits until the playback position passes 0.5 s before reading which track the state
        // calls current.
        var state = await s.WaitState(st => st.GetProperty("position").GetDouble() > 0.5);
        Assert.Equal(ids[440], state.GetProperty("current").GetProperty("id").GetInt32());
    }

    /// <summary>A speaker that speaks only AirPlay 1 is found by mDNS and played over RAOP on its announced port.</summary>
    [Fact]
    public async Task PlayOnAirPlay1PathAfterDiscovery()
    {
        using var speaker = SpeakerStandIn.Start("10.77.0.1", "Alt", airplay1: true, announce: true, port: 5100);
        var (s, ids) = await Library(3, 440);
        await using var _ = s;
        await Ok(s, "/api/devices/discover");
        // Discovery must have recorded the announced port 5100 for this address.
        Assert.Equal(5100, AirPlayDiscovery.LegacyPort("10.77.0.1"));
        await Ok(s, "/api/devices/set?host=10.77.0.1&selected=true");
        await Ok(s, $"/api/play?id={ids[440]}");
        var audio = await speaker.WaitAudio(1.5);
        Assert.Equal(440, Tone(audio, 22050, 440, 660, 880));
        Assert.Equal("AirPlay 1", speaker.Info().GetProperty("protocol").GetString());
    }

    [Fact]
    public async Task DiscoverFindsTheSpeakerAndKeepsItsZoneGainAndEq()
    {
        using var speaker = SpeakerStandIn.Start("10.77.0.1", "Küche", announce: true);
        await using var s = await RunningServer.Start();
        var zone = s.Engine.CreateZone("Oben").Id;
        await Ok(s, "/api/devices/discover");
        var d = (await s.Get("/api/state")).GetProperty("devices").EnumerateArray().Single();
        Assert.Equal(("10.77.0.1", "Küche"), (d.GetProperty("host").GetString(), d.GetProperty("name").GetString()));
        await Ok(s, $"/api/devices/set?host=10.77.0.1&selected=true&zone={zone}");
        await Ok(s, "/api/devices/gain?host=10.77.0.1&gain=2");
        await Ok(s, "/api/devices/eq?host=10.77.0.1&eq=1,2,3,0,0,0,0,0,0,0");
        // A second discovery finds the same speaker again. The checks below show that it keeps the
        // zone, gain and third EQ band set between the two discoveries.
        await Ok(s, "/api/devices/discover");
        d = (await s.Get("/api/state")).GetProperty("devices").EnumerateArray().Single();
        Assert.Equal(zone, d.GetProperty("zone").GetString());
        Assert.Equal(2, d.GetProperty("gain").GetInt32());
        Assert.Equal(3, d.GetProperty("eq")[2].GetInt32());
    }

    [Fact]
    public async Task AddByAddressNamesTheSpeakerOrSaysItDoesNotAnswer()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2", "Bad");
        await using var s = await RunningServer.Start();
        await Ok(s, "/api/devices/add?host=127.0.0.2");
        var d = (await s.Get("/api/state")).GetProperty("devices").EnumerateArray().Single();
        Assert.Equal("Bad", d.GetProperty("name").GetString());
        Assert.True(d.GetProperty("selected").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await s.Post("/api/devices/add?host=127.0.0.9")).StatusCode);
        Assert.Contains("127.0.0.9 antwortet nicht", (await s.Get("/api/state")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task SpeakersAreSelectedPerZoneAndRemoved()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        await using var s = await RunningServer.Start();
        var zone = s.Engine.CreateZone("Bad").Id;
        await Ok(s, "/api/devices/add?host=127.0.0.2");
        await Ok(s, $"/api/devices/set?host=127.0.0.2&selected=true&volume=30&zone={zone}");
        var d = (await s.Get("/api/state")).GetProperty("devices")[0];
        Assert.Equal((zone, 30.0), (d.GetProperty("zone").GetString(), d.GetProperty("volume").GetDouble()));
        // The created zone is read as the second entry of the zone list, and its hosts must
        // include the speaker.
        Assert.Contains("127.0.0.2", (await s.Get("/api/zones"))[1].GetProperty("hosts").EnumerateArray().Select(h => h.GetString()));
        await Ok(s, $"/api/devices/set?host=127.0.0.2&selected=false&zone={zone}");
        // Deselecting the speaker clears its zone to JSON null; the device itself stays in the
        // list until it is removed below.
        Assert.Equal(JsonValueKind.Null, (await s.Get("/api/state")).GetProperty("devices")[0].GetProperty("zone").ValueKind);
        await Ok(s, "/api/devices/remove?host=127.0.0.2");
        Assert.Empty((await s.Get("/api/state")).GetProperty("devices").EnumerateArray());
    }

    [Fact]
    public async Task TwoSpeakersPlayWhileOneThatDoesNotAnswerIsReported()
    {
        using var a = SpeakerStandIn.Start("127.0.0.2");
        using var b = SpeakerStandIn.Start("127.0.0.3");
        using var dead = SpeakerStandIn.Start("127.0.0.4");
        var (s, ids) = await Library(3, 660);
        await using var _ = s;
        foreach (var h in (string[])["127.0.0.2", "127.0.0.3", "127.0.0.4"]) await Ok(s, $"/api/devices/add?host={h}");
        // The third speaker was added while it still answered and is shut down before play, so the
        // session meets a speaker that has gone away.
        dead.Dispose();
        await Ok(s, $"/api/play?id={ids[660]}");
        Assert.Equal(660, Tone(await a.WaitAudio(1.5), 22050, 440, 660, 880));
        Assert.Equal(660, Tone(await b.WaitAudio(1.5), 22050, 440, 660, 880));
        // The other two speakers still get the tone, and the dead one only shows up in the status
        // text.
        await s.WaitState(st => st.GetProperty("status").GetString()!.Contains("127.0.0.4"));
    }

    [Fact]
    public async Task PauseResumesAtThePositionToggleAndStop()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        var (s, ids) = await Library(8, 440);
        await using var _ = s;
        await Ok(s, "/api/devices/add?host=127.0.0.2");
        await Ok(s, $"/api/play?id={ids[440]}");
        await s.WaitState(st => st.GetProperty("position").GetDouble() >= 2.5);
        await Ok(s, "/api/pause");
        var paused = await s.WaitState(st => st.GetProperty("paused").GetBoolean() && !st.GetProperty("playing").GetBoolean());
        double at = paused.GetProperty("position").GetDouble();
        // The track is 8 s long and pause came after the position reached 2.5 s, so the paused
        // position must fall between 2.5 and 4.
        Assert.InRange(at, 2.5, 4);
        long before = speaker.Samples().Length;
        await Ok(s, "/api/toggle");
        // The position counts what is heard: the speakers' latency (1.5 s) behind the source.
        var resumed = await s.WaitState(st => st.GetProperty("playing").GetBoolean() && st.GetProperty("position").GetDouble() > 0);
        // at − 1.6 allows for the 1.5 s speaker latency plus a margin; at + 0.5 allows a little
        // progress before the state is read.
        Assert.InRange(resumed.GetProperty("position").GetDouble(), at - 1.6, at + 0.5);
        // before / 88200 turns the samples already received into seconds, since 44.1 kHz stereo is
        // 88200 samples a second. Adding one asks for a further second, which proves audio flows
        // again after the resume.
        await speaker.WaitAudio(before / 88200.0 + 1);
        // The second toggle pauses again, so toggle must switch between pause and resume.
        await Ok(s, "/api/toggle");
        await s.WaitState(st => st.GetProperty("paused").GetBoolean());
        await Ok(s, "/api/stop");
        var stopped = await s.WaitState(st => !st.GetProperty("playing").GetBoolean() && !st.GetProperty("paused").GetBoolean());
        Assert.Equal("Gestoppt", stopped.GetProperty("status").GetString());
    }

    [Fact]
    public async Task NextPreviousSeekAndTheEndOfTheQueue()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        var (s, ids) = await Library(4, 440, 660, 880);
        await using var _ = s;
        await Ok(s, "/api/devices/add?host=127.0.0.2");
        await s.Http.PutAsJsonAsync("/api/queue", new[] { ids[440], ids[660], ids[880] });
        // Returns 0 when no track is current (the "current" property is not an object), so the
        // waits below can tell "nothing playing" apart from a track id.
        int Current(JsonElement st) => st.GetProperty("current").ValueKind == JsonValueKind.Object ? st.GetProperty("current").GetProperty("id").GetInt32() : 0;
        await Ok(s, $"/api/play?id={ids[440]}");
        await s.WaitState(st => Current(st) == ids[440] && st.GetProperty("playing").GetBoolean());
        await Ok(s, "/api/next");
        await s.WaitState(st => Current(st) == ids[660]);
        // prev from the second track goes back to the first, not to the start of the same track.
        await Ok(s, "/api/prev");
        await s.WaitState(st => Current(st) == ids[440]);
        await Ok(s, "/api/next");
        await Ok(s, "/api/next");
        await s.WaitState(st => Current(st) == ids[880]);
        // Near the end of the last track: it ends and nothing follows.
        await Ok(s, "/api/seek?seconds=3");
        // The second argument allows a longer wait, which covers the rest of the track plus the
        // speaker latency.
        var end = await s.WaitState(st => !st.GetProperty("playing").GetBoolean(), 10);
        Assert.Equal("Ende der Wiedergabeliste", end.GetProperty("status").GetString());
        var audio = speaker.Samples();
        // audio.Length / 2 is the number of frames, and taking 8820 frames (0.2 s) off places the
        // 0.1 s window just before the end, where the last track must be the one heard.
        Assert.Equal(880, Tone(audio, audio.Length / 2 - 8820, 440, 660, 880));
        // A track whose file is gone is skipped; the session plays on with the one after it.
        File.Delete(Path.Combine(s.MusicDir, "660.flac"));
        await Ok(s, $"/api/play?id={ids[440]}");
        await s.WaitState(st => Current(st) == ids[440] && st.GetProperty("playing").GetBoolean());
        await Ok(s, "/api/next");
        // With 660.flac deleted, next from 440 must land on 880 and keep playing.
        await s.WaitState(st => Current(st) == ids[880] && st.GetProperty("playing").GetBoolean());
    }

    [Fact]
    public async Task ShuffleAndRepeatPickTheNextTrack()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        var (s, ids) = await Library(3, 440, 660, 880);
        await using var _ = s;
        await Ok(s, "/api/devices/add?host=127.0.0.2");
        await s.Http.PutAsJsonAsync("/api/queue", new[] { ids[440], ids[660], ids[880] });
        int Current(JsonElement st) => st.GetProperty("current").ValueKind == JsonValueKind.Object ? st.GetProperty("current").GetProperty("id").GetInt32() : 0;
        // The last track has no next one, except shuffled.
        await Ok(s, "/api/shuffle?on=true");
        await Ok(s, $"/api/play?id={ids[880]}");
        await s.WaitState(st => Current(st) == ids[880] && st.GetProperty("playing").GetBoolean());
        await Ok(s, "/api/next");
        // With shuffle on, next from the last track must pick some other track; c != 0 ensures a
        // track is current at all.
        await s.WaitState(st => Current(st) is var c && c != ids[880] && c != 0);
        await Ok(s, "/api/shuffle?on=false");
        await Ok(s, "/api/repeat?on=true");
        await Ok(s, $"/api/play?id={ids[880]}");
        await s.WaitState(st => Current(st) == ids[880]);
        // Repeat: after the last track the queue starts again.
        await s.WaitState(st => Current(st) == ids[440] && st.GetProperty("playing").GetBoolean(), 10);
    }

    [Fact]
    public async Task ZoneVolumeSpeakerVolumeAndGainReachTheSpeaker()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        var (s, ids) = await Library(8, 440);
        await using var _ = s;
        await Ok(s, "/api/devices/add?host=127.0.0.2");
        await Ok(s, "/api/volume?value=50");
        await Ok(s, $"/api/play?id={ids[440]}");
        async Task Volume(double db)
        {
            // Polls the speaker's reported volume for up to 100 × 100 ms until it is a number
            // equal to db; the assertion after the loop fails with the real value if the time runs
            // out.
            for (int i = 0; i < 100 && speaker.Info().GetProperty("volume") is var v && (v.ValueKind != JsonValueKind.Number || v.GetDouble() != db); i++)
                await Task.Delay(100);
            Assert.Equal(db, speaker.Info().GetProperty("volume").GetDouble());
        }
        // The expected values all fit dB = −30·(1 − p/100), where p is the zone volume times the
        // speaker volume plus the gain points. For example, 50 % of 50 % gives p = 25 and −22.5
        // dB; adding 10 points gives 35 and −19.5 dB.
        await Volume(-15);                                      // 100 % of 50 %
        await Ok(s, "/api/devices/set?host=127.0.0.2&volume=50");
        await Volume(-22.5);                                    // 50 % of 50 %
        await Ok(s, "/api/devices/gain?host=127.0.0.2&gain=3"); // +10 points
        await Volume(-19.5);
        await Ok(s, "/api/volume?value=80");
        // The zone moves to 80 % with the speaker at 50 % and gain at +10 points: p = 40 + 10 =
        // 50, which gives −15 dB again.
        await Volume(-15);
    }

    [Fact]
    public async Task AnEqCurveChangesTheAudio()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        var (s, ids) = await Library(8, 440);
        await using var _ = s;
        await Ok(s, "/api/devices/add?host=127.0.0.2");
        await Ok(s, $"/api/play?id={ids[440]}");
        var flat = await speaker.WaitAudio(1.5);
        await Ok(s, "/api/devices/eq?host=127.0.0.2&eq=0,0,0,-12,-12,-12,0,0,0,0");
        // Waits for 1.5 s more than the flat capture held, so the second capture ends well after
        // the new curve took effect.
        var cut = await speaker.WaitAudio(flat.Length / 88200.0 + 1.5);
        double before = Power(flat, flat.Length / 2 - 8820, 440), after = Power(cut, cut.Length / 2 - 8820, 440);
        // Both windows lie 0.2 s before the end of their capture. The 440 Hz power must drop to
        // under a tenth with the middle bands cut by 12 dB.
        Assert.True(after < before / 10, $"{before} -> {after}");
        await Ok(s, "/api/devices/eq?host=127.0.0.2");   // the curve lives per address, beyond this server
        // An eq request with no curve clears the curve for the address; the static Equalizer then
        // holds none for it.
        Assert.Null(Equalizer.For("127.0.0.2"));
    }

    [Fact]
    public async Task CrossfadeMixesTheEndOfOneTrackIntoTheNext()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        var (s, ids) = await Library(5, 440, 880);
        await using var _ = s;
        await Ok(s, "/api/devices/add?host=127.0.0.2");
        // album=true: also between tracks of one album (folder).
        await Ok(s, "/api/crossfade?seconds=2&album=true");
        await s.Http.PutAsJsonAsync("/api/queue", new[] { ids[440], ids[880] });
        await Ok(s, $"/api/play?id={ids[440]}");
        var audio = await speaker.WaitAudio(6);
        // Somewhere both tones sound at once.
        bool mixed = Enumerable.Range(0, audio.Length / 8820 - 1).Any(w =>
            Power(audio, w * 4410, 440) > 1e12 && Power(audio, w * 4410, 880) > 1e12);
        Assert.True(mixed);
    }

    [Fact]
    public async Task ASpeakerMovedToAnotherZoneLeavesItsPlaybackAndTheLastOnePauses()
    {
        using var a = SpeakerStandIn.Start("127.0.0.2");
        using var b = SpeakerStandIn.Start("127.0.0.3");
        var (s, ids) = await Library(8, 440);
        await using var _ = s;
        var zone = s.Engine.CreateZone("Garten").Id;
        await Ok(s, "/api/devices/add?host=127.0.0.2");
        await Ok(s, "/api/devices/add?host=127.0.0.3");
        await Ok(s, $"/api/play?id={ids[440]}");
        await b.WaitAudio(1);
        await Ok(s, $"/api/devices/set?host=127.0.0.3&selected=true&zone={zone}");
        // b stops once what it still had in flight is written: its size holds for a second.
        long moved = b.Samples().Length;
        for (var (still, end) = (DateTime.UtcNow, DateTime.UtcNow.AddSeconds(20)); DateTime.UtcNow - still < TimeSpan.FromSeconds(1) && DateTime.UtcNow < end; await Task.Delay(100))
            if (b.Samples().Length is var n && n != moved) (moved, still) = (n, DateTime.UtcNow);
        var before = a.Samples().Length;
        // a keeps receiving at least a further second of audio while b's count stays fixed, so
        // only the moved speaker left the main zone's playback.
        await a.WaitAudio(before / 88200.0 + 1);
        Assert.Equal(moved, b.Samples().Length);
        Assert.True(Zone(await s.Get("/api/state"), "main").GetProperty("playing").GetBoolean());
        await Ok(s, "/api/devices/set?host=127.0.0.2&selected=false");
        // Deselecting the last speaker of the main zone pauses the zone rather than stopping it.
        await s.WaitState(st => Zone(st, "main").GetProperty("paused").GetBoolean());
    }
}
