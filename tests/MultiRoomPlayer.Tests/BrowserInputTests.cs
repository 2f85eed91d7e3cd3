/*
 * Tests the browser input: a WebSocket on /api/input/browser carries s16le PCM at 48 kHz in binary
 * messages and metadata as JSON text, and the zone named in the query plays it on its speaker.
 * ZoneWithSpeaker builds a server with a second zone holding a SpeakerStandIn on 127.0.0.2. Open
 * connects the socket, and Tone makes the audio. The tests check the zone's "system" state, the
 * pitch and channel balance the speaker records, that stopping the zone closes the socket, and
 * that a zone without speakers closes it with PolicyViolation.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>The browser's audio as a zone's input (/api/input/browser, PushPcmSource).</summary>
public class BrowserInputTests
{
    static async Task<ClientWebSocket> Open(RunningServer s, string query)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(s.Http.BaseAddress!.ToString().Replace("http", "ws") + "api/input/browser?" + query), default);
        return ws;
    }

    /// <summary>A 1 kHz tone at 48 kHz, s16le stereo, as the page sends it.</summary>
    static byte[] Tone(double seconds)
    {
        // Four bytes per frame; 0.5 s gives 24000 frames, or 96000 bytes.
        var pcm = new byte[(int)(seconds * 48000) * 4];
        for (int i = 0; i < pcm.Length / 4; i++)
        {
            short v = (short)(12000 * Math.Sin(2 * Math.PI * 1000 * i / 48000.0));
            // TryWriteBytes uses the host's byte order; the same sample goes into the left and the
            // right slot.
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), v);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), v);
        }
        return pcm;
    }

    static async Task<(RunningServer, SpeakerStandIn)> ZoneWithSpeaker()
    {
        var speaker = SpeakerStandIn.Start("127.0.0.2", "Kueche");
        RunningServer? s = null;
        try
        {
            s = await RunningServer.Start();
            var id = (await (await s.Post("/api/zones/create?name=Küche")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
            Assert.True((await s.Post($"/api/devices/add?host=127.0.0.2&zone={id}")).IsSuccessStatusCode);
            return (s, speaker);
        }
        catch { if (s != null) await s.DisposeAsync(); speaker.Dispose(); throw; }
    }

    /// <summary>
    /// Zone 0 is main; the zone created by ZoneWithSpeaker is the second one.
    /// </summary>
    static JsonElement Kitchen(JsonElement state) => state.GetProperty("zones")[1];

    /// <summary>Odd message sizes split frames across writes; the speaker still gets the tone,
    /// in both channels alike and at its pitch after the 48 -> 44.1 kHz conversion.</summary>
    [Fact]
    public async Task TheBrowsersAudioPlaysOnTheZonesSpeakerWithNameAndTitleUntilTheSocketCloses()
    {
        var (s, speaker) = await ZoneWithSpeaker();
        await using var _ = s;
        using var __ = speaker;
        using var ws = await Open(s, "zone=Küche&name=Laptop");
        // First slower than real time, so the speaker runs dry on half frames; then a burst.
        var slow = Tone(0.5);
        // 999 is not a multiple of 4, so messages split frames. Each 999 bytes is about 5.2 ms of
        // audio at 192000 bytes/s, and the 10 ms pause after each makes this feed slower than real
        // time.
        for (int o = 0; o < slow.Length; o += 999, await Task.Delay(10))
            await ws.SendAsync(slow.AsMemory(o, Math.Min(999, slow.Length - o)), WebSocketMessageType.Binary, true, default);
        var pcm = Tone(3);
        // No delay here: three seconds of audio arrive as a burst.
        for (int o = 0; o < pcm.Length; o += 999)
            await ws.SendAsync(pcm.AsMemory(o, Math.Min(999, pcm.Length - o)), WebSocketMessageType.Binary, true, default);
        // The title goes as a text message after the audio.
        await ws.SendAsync("{\"title\":\"Sinus\"}"u8.ToArray(), WebSocketMessageType.Text, true, default);

        var sys = Kitchen(await s.WaitState(st => Kitchen(st).GetProperty("system") is { ValueKind: JsonValueKind.Object } y
                                                   && y.GetProperty("title").GetString() == "Sinus")).GetProperty("system");
        Assert.Equal("Laptop", sys.GetProperty("appName").GetString());
        Assert.True(sys.GetProperty("input").GetBoolean());

        await speaker.WaitAudio(5);
        // The writer is now late (everything sent has played): silence keeps the input on.
        await Task.Delay(1500);
        var got = speaker.Samples();
        // Samples are interleaved left, right, so each even index must equal the next.
        for (int i = 0; i < got.Length; i += 2) Assert.Equal(got[i], got[i + 1]);
        // Finds the last sample louder than 3000; & ~1 clears the low bit so the index lands on a
        // left sample.
        int end = Array.FindLastIndex(got, v => Math.Abs((int)v) > 3000) & ~1, crossings = 0;
        // Counts left-channel sign changes over 88200 frames, 2 s at 44.1 kHz, ending there. A 1
        // kHz tone changes sign 2000 times a second, so about 4000 are expected.
        for (int i = end - 2 * 88200; i < end; i += 2)
            if ((got[i] >= 0) != (got[i - 2] >= 0)) crossings++;
        Assert.InRange(crossings, 3960, 4040);                       // the burst's last 2 s: 1 kHz
        Assert.True(Kitchen(await s.Get("/api/state")).GetProperty("system").GetProperty("input").GetBoolean());
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        // Closing the socket clears the zone's system entry to null.
        await s.WaitState(st => Kitchen(st).GetProperty("system").ValueKind == JsonValueKind.Null);
    }

    [Fact]
    public async Task StoppingTheZoneClosesTheBrowsersSocket()
    {
        var (s, speaker) = await ZoneWithSpeaker();
        await using var _ = s;
        using var __ = speaker;
        using var ws = await Open(s, "zone=Küche");
        // A single message of half a second of audio is enough to start the input.
        await ws.SendAsync(Tone(0.5), WebSocketMessageType.Binary, true, default);
        await s.WaitState(st => Kitchen(st).GetProperty("system") is { ValueKind: JsonValueKind.Object } y
                                && y.GetProperty("appName").GetString() == "Browser");
        await s.Post("/api/stop?zone=Küche");
        // The released source cancels the server's pending receive, which aborts the socket.
        try { await ws.ReceiveAsync(new byte[64], new CancellationTokenSource(10000).Token); } catch (WebSocketException) { }
        Assert.NotEqual(WebSocketState.Open, ws.State);
        // After the stop the zone reports "Gestoppt".
        Assert.Equal("Gestoppt", Kitchen(await s.Get("/api/state")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task AZoneWithoutSpeakersClosesTheSocketWithThePolicyStatus()
    {
        await using var s = await RunningServer.Start();
        // The main zone has no device, so the server refuses this input.
        using var ws = await Open(s, "zone=main&name=Laptop");
        // The first receive already gets the close frame.
        var r = await ws.ReceiveAsync(new byte[16], default);
        Assert.Equal(WebSocketMessageType.Close, r.MessageType);
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, ws.CloseStatus);
        // The refused input never shows in the main zone's state.
        Assert.Equal(JsonValueKind.Null, (await s.Get("/api/state")).GetProperty("zones")[0].GetProperty("system").ValueKind);
    }
}
