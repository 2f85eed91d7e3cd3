using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MultiRoomPlayer.AirPlay;
using MultiRoomPlayer.Server;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>
/// The zones as AirPlay receivers: the program's own sender (RaopGroup) plays into a
/// zone's receiver on the machine's network address, and the zone's speaker stand-in gets the audio.
/// </summary>
public class AirPlayInputTests
{
    /// <summary>Streams a tone with RaopGroup to the host for the given seconds.</summary>
    static Task Send(string host, int freq, double seconds) => Task.Run(() =>
    {
        // Failed must be empty, so a host that could not be reached fails the test here rather
        // than partway through streaming.
        using var group = RaopGroup.Connect([host], 50);
        Assert.Empty(group.Failed);
        // t counts stereo frames across every callback, so the sine continues smoothly from one
        // buffer into the next instead of restarting at phase zero.
        long t = 0;
        // The token fires after the given seconds and bounds how long Stream keeps asking for
        // audio.
        using var end = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        group.Stream(buf =>
        {
            // Each 4-byte step is one frame: one 16-bit little-endian sample for the left channel
            // and the same sample for the right.
            for (int i = 0; i < buf.Length; i += 4, t++)
            {
                // Amplitude 8000 stays well inside the 16-bit range; at 44100 Hz a 660 Hz period
                // spans about 66.8 frames.
                short v = (short)(8000 * Math.Sin(2 * Math.PI * freq * t / 44100));
                // The low byte goes to offsets i and i+2, the high byte to i+1 and i+3, giving
                // both channels the same value.
                buf[i] = buf[i + 2] = (byte)v;
                buf[i + 1] = buf[i + 3] = (byte)(v >> 8);
            }
            // Returns the full length because every byte of the buffer has been filled.
            return buf.Length;
        }, end.Token);
    });

    /// <summary>
    /// The first zone is main; its "system" entry is read only after a ValueKind check, since it is
    /// not always an object.
    /// </summary>
    static JsonElement Input(JsonElement state) => state.GetProperty("zones")[0].GetProperty("system");

    [Fact]
    public async Task TheOwnSenderPlaysIntoAZoneOverAirPlay1AndTheZoneSpeakerGetsIt()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        await using var s = await RunningServer.Start(background: true);
        Assert.Equal(HttpStatusCode.OK, (await s.Post("/api/devices/add?host=127.0.0.2")).StatusCode);
        var info = await s.Get("/api/input/airplay");
        var main = info.GetProperty("receivers").EnumerateArray().Single(r => r.GetProperty("zone").GetString() == "main");
        // Without the AirPlay 2 switch the main receiver is AirPlay 1 only, on port 5000.
        Assert.Equal((5000, false), (main.GetProperty("port").GetInt32(), main.GetProperty("airplay2").GetBoolean()));

        // A search the zone's own receiver answers drops a port an earlier AirPlay-1 speaker on this
        // address left behind; with no AirPlay 2 there the sender falls back to AirPlay 1 on port 5000.
        await AirPlayDiscovery.FindAsync(TimeSpan.FromSeconds(1.5));
        Assert.Null(AirPlayDiscovery.LegacyPort("10.77.0.1"));
        // The send runs in the background for 3 s while the test watches the server state and the
        // speaker.
        var sending = Send("10.77.0.1", 660, 3);
        var state = await s.WaitState(st => Input(st).ValueKind == JsonValueKind.Object && Input(st).GetProperty("input").GetBoolean());
        Assert.StartsWith("AirPlay", Input(state).GetProperty("appName").GetString());
        Assert.Equal("AirPlay 1", (await s.Get("/api/input/airplay")).GetProperty("receivers")[0].GetProperty("protocol").GetString());
        var audio = await speaker.WaitAudio(1.5);
        // The assertion expects PlaybackTests.Tone to pick 660 out of the candidates 440, 660 and
        // 880, proving that the sent tone, and not another, arrived.
        Assert.Equal(660, PlaybackTests.Tone(audio, audio.Length / 2 - 4410, 440, 660, 880));
        // Awaiting the send lets it finish and rethrows any exception from the streaming task.
        await sending;
        // The sender's TEARDOWN ends the input.
        await s.WaitState(st => Input(st).ValueKind != JsonValueKind.Object || !Input(st).GetProperty("input").GetBoolean());
    }

    [Fact]
    public async Task TheAirPlay2PathIsSwitchedOnAndStaysOnAfterARestart()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        // One config folder is shared by both server runs, so the second run reads what the first
        // one saved.
        var config = RunningServer.NewDir();
        await using (var first = await RunningServer.Start(config, background: true))
        {
            Assert.Equal(HttpStatusCode.OK, (await first.Post("/api/airplay2-input?on=true")).StatusCode);
            Assert.True((await first.Get("/api/state")).GetProperty("airplay2").GetBoolean());
        }
        // The second start on the same folder must still report the switch as on.
        await using var s = await RunningServer.Start(config, background: true);
        Assert.True((await s.Get("/api/state")).GetProperty("airplay2").GetBoolean());
        var main = (await s.Get("/api/input/airplay")).GetProperty("receivers")[0];
        // With AirPlay 2 switched on, the receiver moves to port 7000.
        Assert.Equal((7000, true), (main.GetProperty("port").GetInt32(), main.GetProperty("airplay2").GetBoolean()));
        Assert.Equal(HttpStatusCode.OK, (await s.Post("/api/devices/add?host=127.0.0.2")).StatusCode);

        // The receiver's own AirPlay 2 announcement tells the sender not to use AirPlay 1.
        Assert.Empty(await AirPlayDiscovery.FindAsync(TimeSpan.FromSeconds(1.5)));
        // No legacy port is remembered for the receiver's address here either, but this time the
        // sender ends up on AirPlay 2.
        Assert.Null(AirPlayDiscovery.LegacyPort("10.77.0.1"));
        var sending = Send("10.77.0.1", 440, 3);
        await s.WaitState(st => Input(st).ValueKind == JsonValueKind.Object && Input(st).GetProperty("input").GetBoolean());
        Assert.Equal("AirPlay 2", (await s.Get("/api/input/airplay")).GetProperty("receivers")[0].GetProperty("protocol").GetString());
        var audio = await speaker.WaitAudio(1.5);
        // 440 Hz here, unlike the 660 Hz of the AirPlay 1 test.
        Assert.Equal(440, PlaybackTests.Tone(audio, audio.Length / 2 - 4410, 440, 660, 880));
        await sending;
    }

    [Fact]
    public async Task AZoneWithoutSpeakersRefusesTheSenderAndTheOwnReceiversAreNoSpeakers()
    {
        // No device is added, so the main zone has no speaker.
        await using var s = await RunningServer.Start(background: true);
        var info = await s.Get("/api/input/airplay");
        // The receiver is announced even without speakers; only the main zone exists, so there is
        // exactly one receiver.
        Assert.True(info.GetProperty("announced").GetBoolean() && info.GetProperty("receivers").GetArrayLength() == 1);
        // Discovery must find nothing: the server's own announced receivers are not listed as
        // speakers.
        Assert.Empty(await AirPlayDiscovery.FindAsync(TimeSpan.FromSeconds(1.5)));
        // The refusal reaches Send as an IOException whose message names RECORD.
        var e = await Assert.ThrowsAsync<IOException>(() => Send("10.77.0.1", 440, 1));
        Assert.Contains("RECORD", e.Message);
    }

    [Fact]
    public async Task ReceiversFollowZonesCreatedRenamedAndDeleted()
    {
        await using var s = await RunningServer.Start(background: true);
        // Polls until the list has count names. It makes at most 52 queries 100 ms apart, then
        // returns whatever it has, so a failing assertion shows the actual list.
        async Task<List<string>> Names(int count)
        {
            for (int i = 0; ; i++)
            {
                var names = (await s.Get("/api/input/airplay")).GetProperty("receivers").EnumerateArray()
                    .Select(r => r.GetProperty("name").GetString()!).ToList();
                if (names.Count == count || i > 50) return names;
                await Task.Delay(100);
            }
        }
        var id = (await (await s.Post("/api/zones/create?name=Keller")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        Assert.Contains("Keller", await Names(2));
        await s.Post($"/api/zones/rename?zone={id}&name=Dach");
        // A rename keeps the count at two, so Names(2) returns at once; this loop waits for the
        // new name instead.
        for (int i = 0; i < 50 && !(await Names(2)).Contains("Dach"); i++) await Task.Delay(100);
        // Main stays first and the renamed zone keeps its place.
        Assert.Equal(["Main", "Dach"], await Names(2));
        await s.Post($"/api/zones/delete?zone={id}");
        Assert.Equal(["Main"], await Names(1));
    }

    /// <summary>A sender's DMAP title and its cover (SET_PARAMETER) show in the zone's state.</summary>
    [Fact]
    public async Task ASendersTitleAndCoverReachTheZone()
    {
        using var speaker = SpeakerStandIn.Start("127.0.0.2");
        await using var s = await RunningServer.Start(background: true);
        await s.Post("/api/devices/add?host=127.0.0.2");
        // Speaks RTSP directly to the AirPlay 1 receiver on port 5000 instead of through
        // RaopGroup, so the test controls each request.
        using var rtsp = new RtspConnection("10.77.0.1", 5000);
        const string uri = "rtsp://10.77.0.1/1";
        var sdp = "v=0\r\nm=audio 0 RTP/AVP 96\r\na=rtpmap:96 AppleLossless\r\na=fmtp:96 352 0 16 40 10 14 2 255 0 0 44100\r\n";
        // ANNOUNCE, SETUP and RECORD must each succeed, in this order, before the metadata
        // requests.
        Assert.Equal(200, rtsp.Request("ANNOUNCE", uri, Encoding.ASCII.GetBytes(sdp), "application/sdp").Status);
        Assert.Equal(200, rtsp.Request("SETUP", uri, null, null, new Dictionary<string, string> { ["Transport"] = "RTP/AVP/UDP;unicast;mode=record" }).Status);
        Assert.Equal(200, rtsp.Request("RECORD", uri).Status);
        // A DMAP item: the 4-byte ASCII tag, a 32-bit big-endian length, then the value bytes.
        static byte[] Item(string tag, byte[] value) =>
            [.. Encoding.ASCII.GetBytes(tag), (byte)(value.Length >> 24), (byte)(value.Length >> 16), (byte)(value.Length >> 8), (byte)value.Length, .. value];
        // An mlit container holding the title (minm) and the artist (asar).
        var dmap = Item("mlit", [.. Item("minm", Encoding.UTF8.GetBytes("Lied")), .. Item("asar", Encoding.UTF8.GetBytes("Band"))]);
        rtsp.Request("SET_PARAMETER", uri, dmap, "application/x-dmap-tagged");
        // A minimal JPEG body, just its start and end markers, sent as the cover.
        rtsp.Request("SET_PARAMETER", uri, [0xFF, 0xD8, 0xFF, 0xD9], "image/jpeg");
        // The zone shows artist then title, joined by an en dash.
        await s.WaitState(st => Input(st).ValueKind == JsonValueKind.Object
            && Input(st).GetProperty("title").GetString() == "Band – Lied" && Input(st).GetProperty("hasCover").GetBoolean());
    }
}
