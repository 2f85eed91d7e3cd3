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

    [Fact]
    public async Task AZoneWithoutSpeakersClosesTheSocketWithThePolicyStatus()
    {
        await using var s = await RunningServer.Start();
        using var ws = await Open(s, "zone=main&name=Laptop");
        var r = await ws.ReceiveAsync(new byte[16], default);
        Assert.Equal(WebSocketMessageType.Close, r.MessageType);
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, ws.CloseStatus);
        Assert.Equal(JsonValueKind.Null, (await s.Get("/api/state")).GetProperty("zones")[0].GetProperty("system").ValueKind);
    }
}
