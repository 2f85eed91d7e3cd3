/*
 * Exercises the served web app end to end. Each test starts a RunningServer, and some start a
 * second one on the same config folder to check what survives a restart. The nested Hub class
 * speaks SignalR's JSON protocol over a raw WebSocket. It queues pushes that arrive while it waits
 * for a call's completion, so later State calls still see them. Send issues requests without a
 * cookie jar, so authentication comes only from a cookie or bearer token passed in explicitly. One
 * test launches the server program as a separate process so it can run with a different platform
 * value.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using MultiRoomPlayer.Server;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>The page, the widget, live state over the hub, the password gate and HTTPS.</summary>
public class WebTests
{
    /// <summary>SignalR's JSON protocol over a plain WebSocket, as the page speaks it.</summary>
    sealed class Hub : IAsyncDisposable
    {
        /// <summary>
        /// One socket per Hub; _id numbers the invocations sent on it so each completion can be
        /// matched to its call.
        /// </summary>
        readonly ClientWebSocket _ws = new();
        int _id;
        public static async Task<Hub> Connect(Uri http, string? cookie = null)
        {
            var h = new Hub();
            if (cookie != null) h._ws.Options.SetRequestHeader("Cookie", cookie);
            // Keeps host and port from the HTTP base address and only switches the scheme to ws.
            await h._ws.ConnectAsync(new UriBuilder(new Uri(http, "/hub")) { Scheme = "ws" }.Uri, default);
            // The handshake, like every SignalR JSON message, is a JSON text ended by the 0x1E
            // record separator that Send appends.
            await h.Send(new { protocol = "json", version = 1 });
            // The server accepts the handshake by replying with an empty JSON object; anything
            // else fails the connect.
            Assert.Equal("{}", (await h.Next()).GetRawText());
            return h;
        }
        Task Send(object o) => _ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o) + "\u001e"), WebSocketMessageType.Text, true, default);
        readonly Queue<string> _pending = new();
        readonly Queue<JsonElement> _skipped = new();      // pushes that came while waiting for a completion
        public async Task<JsonElement> Next()
        {
            while (_pending.Count == 0)
            {
                // Each receive is bounded to 10 s by the token; a silent server makes ReceiveAsync
                // throw instead of hanging the test.
                var buf = new byte[1 << 20]; int n = 0;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                ValueWebSocketReceiveResult r;
                // Keeps reading frames into the same buffer at offset n until the message ends.
                do { r = await _ws.ReceiveAsync(buf.AsMemory(n), cts.Token); n += r.Count; } while (!r.EndOfMessage);
                // One WebSocket message can hold several records, so they are split on the
                // separator and queued for later Next calls.
                foreach (var m in Encoding.UTF8.GetString(buf, 0, n).Split('\u001e', StringSplitOptions.RemoveEmptyEntries)) _pending.Enqueue(m);
            }
            return JsonDocument.Parse(_pending.Dequeue()).RootElement;
        }
        /// <summary>The next pushed state that matches.</summary>
        public async Task<JsonElement> State(Func<JsonElement, bool> until)
        {
            while (true)
            {
                // Messages set aside by Invoke are looked at before new ones are read, so a push
                // that arrived during a call is not lost.
                var m = _skipped.Count > 0 ? _skipped.Dequeue() : await Next();
                // Type 1 is a server-to-client invocation; only the "state" target counts, and all
                // other messages, such as pings, are dropped.
                if (m.GetProperty("type").GetInt32() == 1 && m.GetProperty("target").GetString() == "state"
                    && m.GetProperty("arguments")[0] is var s && until(s)) return s;
            }
        }
        /// <summary>Calls a hub method and returns its completion's result.</summary>
        public async Task<JsonElement> Invoke(string target, params object?[] args)
        {
            // Ids are 1, 2, 3 and so on per connection, sent as strings as the protocol expects.
            var id = (++_id).ToString();
            await Send(new { type = 1, invocationId = id, target, arguments = args });
            while (true)
            {
                var m = await Next();
                // Type 3 is a completion; anything that is not this call's completion is kept in
                // _skipped for State.
                if (m.GetProperty("type").GetInt32() != 3 || m.GetProperty("invocationId").GetString() != id) { _skipped.Enqueue(m); continue; }
                Assert.False(m.TryGetProperty("error", out var err), err.ToString());
                // A call with no result yields a default JsonElement, whose ValueKind is
                // Undefined.
                return m.TryGetProperty("result", out var res) ? res : default;
            }
        }
        public async ValueTask DisposeAsync() { try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default); } catch { } _ws.Dispose(); }
    }

    [Fact]
    public async Task PageIsServedUncachedAndTheWidgetToo()
    {
        await using var s = await RunningServer.Start();
        var page = await s.Http.GetAsync("/");
        // The page and the widget must both carry "no-cache".
        Assert.Equal("no-cache", page.Headers.CacheControl?.ToString());
        var html = await page.Content.ReadAsStringAsync();
        // The page reaches the API's jobs; a few that are easy to forget.
        foreach (var route in new[] { "/hub", "/api/auth/password", "/api/devices/eq", "/api/homekit/qr.svg", "/api/backup/restore", "/api/license/activate", "/api/feedback", "SetMusicDir", "DismissUpdate", "SetFavoriteOrder" })
            Assert.Contains(route, html);
        var widget = await s.Http.GetAsync("/widget");
        Assert.Equal("no-cache", widget.Headers.CacheControl?.ToString());
        Assert.Contains("/api/widget/search", await widget.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task HubSendsStateOnConnectAndAfterAChange()
    {
        await using var s = await RunningServer.Start();
        await using var hub = await Hub.Connect(s.Http.BaseAddress!);
        var first = await hub.State(_ => true);
        // The hub pushes state as soon as it connects, and a fresh config starts at volume 40.
        Assert.Equal(40, first.GetProperty("volume").GetInt32());
        // The change goes through REST, so the push proves the hub sends state after changes from
        // other clients too.
        await s.Post("/api/volume?value=17");
        await hub.State(st => st.GetProperty("volume").GetInt32() == 17);
    }

    /// <summary>
    /// Builds a station whose uuid, name and URL all derive from the one id.
    /// </summary>
    static RadioStation Station(string uuid) => new() { Uuid = uuid, Name = "Sender " + uuid, Url = "http://127.0.0.1/" + uuid };

    static string[] Favs(JsonElement state) => state.GetProperty("favorites").EnumerateArray().Select(f => f.GetProperty("uuid").GetString()!).ToArray();

    [Fact]
    public async Task FavouritesFromTheHubAreKeptAcrossARestart()
    {
        // The same config folder is used by both servers so the second sees what the first saved.
        var config = RunningServer.NewDir();
        await using (var s = await RunningServer.Start(config))
        await using (var hub = await Hub.Connect(s.Http.BaseAddress!))
        {
            foreach (var u in new[] { "a", "b", "c" }) await hub.Invoke("SetFavorite", Station(u), true);
            await hub.Invoke("SetFavorite", Station("b"), false);
            // The cast keeps the array as one hub argument instead of letting params spread it
            // into several.
            await hub.Invoke("SetFavoriteOrder", (object)new[] { "c" });
            // After removing b the list is a, c; ordering with just c puts c first and keeps a
            // after it, giving c, a.
            Assert.Equal(["c", "a"], Favs(await hub.State(st => Favs(st).Length == 2 && Favs(st)[0] == "c")));
        }
        await using var again = await RunningServer.Start(config);
        Assert.Equal(["c", "a"], Favs(await again.Get("/api/state")));
        // The widget's state is a snapshot: a favourite added before it is serialized is not in it.
        var widget = again.Engine.WidgetState();
        // The favourite is added after the snapshot is taken but before it is serialized below.
        again.Engine.SetFavorite(Station("d"), true);
        Assert.Equal(["c", "a"], Favs(JsonSerializer.SerializeToElement(widget)));
    }

    /// <summary>The update server's stand-in, where LicenceTests points MRP_LICENSE_URL for the whole run.</summary>
    static async Task<Microsoft.AspNetCore.Builder.WebApplication> UpdateServer(string version)
    {
        // Binds a fixed address and port, so each test below disposes one update server before
        // starting the next.
        var app = MultiRoomPlayer.Stubs.LicenseServer.Build("http://127.0.0.9:5099", version, Path.Combine(RunningServer.NewDir(), "f.jsonl"));
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task DismissUpdateHidesOnlyThatVersionsNotice()
    {
        var config = RunningServer.NewDir();
        await using (var s = await RunningServer.Start(config))
        {
            await using (var v1 = await UpdateServer("99.0.0"))
                await s.Post("/api/update/check");
            await using (var hub = await Hub.Connect(s.Http.BaseAddress!))
            {
                await hub.Invoke("DismissUpdate", "99.0.0");
                // Dismissing sets the dismissed flag but leaves available true, so the update is
                // still known, only its notice is hidden.
                Assert.True((await hub.State(st => st.GetProperty("update").GetProperty("dismissed").GetBoolean())).GetProperty("update").GetProperty("available").GetBoolean());
            }
            await using (var v2 = await UpdateServer("99.1.0"))                  // a newer one shows again
                Assert.False((await (await s.Post("/api/update/check")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("dismissed").GetBoolean());
        }
        // Read after the server is disposed, showing that the dismissed version was saved in
        // settings.json through SecureStore.
        Assert.Contains("\"UpdateDismissed\": \"99.0.0\"", SecureStore.ReadText(Path.Combine(config, "settings.json")));
    }

    [Fact]
    public async Task SetMusicDirIsRefusedOnDocker()
    {
        // The test process runs with platform "docker", so this test sees the refusing path.
        Assert.Equal("docker", Engine.Platform);
        await using var s = await RunningServer.Start();
        await using var hub = await Hub.Connect(s.Http.BaseAddress!);
        Assert.False((await hub.Invoke("SetMusicDir", RunningServer.NewDir())).GetBoolean());
        // The refused call leaves the reported music folder as it was.
        Assert.Equal(s.MusicDir, (await s.Get("/api/state")).GetProperty("musicDir").GetString());
    }

    /// <summary>The platform is read once per process, so the allowed path runs the server program itself as Linux.</summary>
    [Fact]
    public async Task SetMusicDirChangesTheFolderAndRescansOnLinux()
    {
        // Binds port 0 to get a free port from the OS, then releases it for the child process to
        // use.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // Starts the server program itself as a separate process, configured only through
        // environment variables.
        var psi = new ProcessStartInfo("dotnet", [typeof(ServerHost).Assembly.Location]) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["MRP_PLATFORM"] = "linux";
        psi.Environment["CONFIG_DIR"] = RunningServer.NewDir();
        psi.Environment["MUSIC_DIR"] = RunningServer.NewDir();
        psi.Environment["ASPNETCORE_URLS"] = $"http://127.0.0.1:{port}";
        psi.Environment["MRP_UPDATE_CHECK"] = "0";
        using var p = Process.Start(psi)!;
        // Both pipes are redirected, so they are read and discarded to keep the child from
        // blocking on full output buffers.
        p.OutputDataReceived += (_, _) => { }; p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        try
        {
            var uri = new Uri($"http://127.0.0.1:{port}");
            using var http = new HttpClient { BaseAddress = uri };
            JsonElement st = default;
            // Retries up to 100 times with a 200 ms pause after each failure, about 20 s, until
            // the child answers.
            for (int i = 0; i < 100 && st.ValueKind == JsonValueKind.Undefined; i++)
                try { st = await http.GetFromJsonAsync<JsonElement>("/api/state"); } catch { await Task.Delay(200); }
            Assert.Equal("linux", st.GetProperty("platform").GetString());
            await using var hub = await Hub.Connect(uri);
            // A folder that does not exist is refused even on Linux.
            Assert.False((await hub.Invoke("SetMusicDir", "/gibt/es/nicht")).GetBoolean());
            var music = RunningServer.NewDir();
            // The library version before the change lets the wait below detect the rescan.
            int before = (await http.GetFromJsonAsync<JsonElement>("/api/state")).GetProperty("libraryVersion").GetInt32();
            Assert.True((await hub.Invoke("SetMusicDir", music)).GetBoolean());
            // Waits for a push that shows both the new folder and a higher library version.
            await hub.State(x => x.GetProperty("musicDir").GetString() == music && x.GetProperty("libraryVersion").GetInt32() > before);
        }
        finally { p.Kill(true); await p.WaitForExitAsync(); }
    }

    /// <summary>A request without the client's cookie jar; the cookie (or a Bearer token) only when given.</summary>
    static async Task<HttpResponseMessage> Send(RunningServer s, HttpMethod m, string path, string? cookie = null, object? body = null, string? bearer = null)
    {
        // UseCookies false means the handler sends no stored cookies, only the header set below.
        using var http = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = s.Http.BaseAddress };
        using var req = new HttpRequestMessage(m, path) { Content = body == null ? null : JsonContent.Create(body) };
        if (cookie != null) req.Headers.Add("Cookie", cookie);
        if (bearer != null) req.Headers.Add("Authorization", "Bearer " + bearer);
        return await http.SendAsync(req);
    }

    /// <summary>
    /// Keeps the name=value part of the one Set-Cookie header and drops its attributes.
    /// </summary>
    static string Cookie(HttpResponseMessage r) => r.Headers.GetValues("Set-Cookie").Single().Split(';')[0];

    [Fact]
    public async Task PasswordGuardsApiHubAndMcpUntilCleared()
    {
        await using var s = await RunningServer.Start();
        // With no password set yet, setting one needs no login.
        var set = await Send(s, HttpMethod.Post, "/api/auth/password", body: new { password = "geheim" });
        // The setter stays logged in through the cookie it got.
        var setCookie = Cookie(set);
        Assert.Equal(HttpStatusCode.OK, (await Send(s, HttpMethod.Get, "/api/state", setCookie)).StatusCode);

        // Without a cookie, the API, the hub negotiation, MCP and the password change are all
        // refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(s, HttpMethod.Get, "/api/state")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(s, HttpMethod.Post, "/hub/negotiate?negotiateVersion=1")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(s, HttpMethod.Post, "/mcp", body: new { jsonrpc = "2.0", id = 1, method = "tools/list" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(s, HttpMethod.Post, "/api/auth/password", body: new { password = "" })).StatusCode);
        var status = await (await Send(s, HttpMethod.Get, "/api/auth/status")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(status.GetProperty("enabled").GetBoolean());
        Assert.False(status.GetProperty("authed").GetBoolean());
        // The page stays reachable without login so it can show the login screen.
        Assert.Equal(HttpStatusCode.OK, (await Send(s, HttpMethod.Get, "/")).StatusCode);     // the login screen loads

        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(s, HttpMethod.Post, "/api/auth/login", body: new { password = "falsch" })).StatusCode);
        var cookie = Cookie(await Send(s, HttpMethod.Post, "/api/auth/login", body: new { password = "geheim" }));
        Assert.Equal(HttpStatusCode.OK, (await Send(s, HttpMethod.Get, "/api/state", cookie)).StatusCode);
        // The cookie's value after '=' also works as a Bearer token.
        Assert.Equal(HttpStatusCode.OK, (await Send(s, HttpMethod.Get, "/api/state", bearer: cookie.Split('=')[1])).StatusCode);
        await using (var hub = await Hub.Connect(s.Http.BaseAddress!, cookie))
            Assert.True((await hub.State(_ => true)).GetProperty("access").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await Send(s, HttpMethod.Post, "/api/auth/logout", cookie)).StatusCode);
        // After logout the same cookie is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(s, HttpMethod.Get, "/api/state", cookie)).StatusCode);

        // Only a logged-in client can clear the password; afterwards the API is open without a
        // cookie.
        Assert.Equal(HttpStatusCode.OK, (await Send(s, HttpMethod.Post, "/api/auth/password", setCookie, new { password = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send(s, HttpMethod.Get, "/api/state")).StatusCode);
    }

    [Fact]
    public async Task RepeatedWrongPasswordsLockEvenTheRightOneOutAndTheSettingSurvivesARestart()
    {
        var config = RunningServer.NewDir();
        await using (var s = await RunningServer.Start(config))
        {
            await Send(s, HttpMethod.Post, "/api/auth/password", body: new { password = "geheim" });
            // Five wrong passwords in a row, each refused with 401.
            for (int i = 0; i < 5; i++)
                Assert.Equal(HttpStatusCode.Unauthorized, (await Send(s, HttpMethod.Post, "/api/auth/login", body: new { password = "rate" + i })).StatusCode);
            // After those five, even the right password is answered with 429.
            Assert.Equal(HttpStatusCode.TooManyRequests, (await Send(s, HttpMethod.Post, "/api/auth/login", body: new { password = "geheim" })).StatusCode);
        }
        // The access file begins with the MRPENC1: prefix rather than plain JSON.
        Assert.StartsWith("MRPENC1:", File.ReadAllText(Path.Combine(config, "access.json")));
        await using var again = await RunningServer.Start(config);
        // The password still applies after a restart on the same config.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(again, HttpMethod.Get, "/api/state")).StatusCode);
        // The new server lets the right password in, so the lockout is not carried over.
        Assert.Equal(HttpStatusCode.OK, (await Send(again, HttpMethod.Post, "/api/auth/login", body: new { password = "geheim" })).StatusCode);
    }

    /// <summary>
    /// Runs once with a PFX file and once with a PEM certificate and key pair.
    /// </summary>
    [Theory, InlineData(true), InlineData(false)]
    public async Task HttpsAnswersWithACertificateInTheConfigFolder(bool pfx)
    {
        var config = RunningServer.NewDir();
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from one day before to one day after now, so it is current while the test runs.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        if (pfx) File.WriteAllBytes(Path.Combine(config, "https.pfx"), cert.Export(X509ContentType.Pfx));
        else
        {
            File.WriteAllText(Path.Combine(config, "https.crt"), cert.ExportCertificatePem());
            File.WriteAllText(Path.Combine(config, "https.key"), key.ExportPkcs8PrivateKeyPem());
        }

        await using var s = await RunningServer.Start(config);
        // Single fails unless exactly one HTTPS address is listening.
        var https = s.App.Urls.Single(u => u.StartsWith("https://"));
        Assert.Contains(s.App.Urls, u => u.StartsWith("http://"));                  // plain HTTP stays
        string? seen = null;
        using var client = new HttpClient(new HttpClientHandler
        { ServerCertificateCustomValidationCallback = (_, c, _, _) => (seen = c?.Thumbprint) == cert.Thumbprint });
        var page = await client.GetAsync(https + "/");
        Assert.True(page.IsSuccessStatusCode);
        Assert.Equal(cert.Thumbprint, seen);
        var lan = (await s.Get("/api/state")).GetProperty("lanHttpsUrls").EnumerateArray().Select(u => new Uri(u.GetString()!)).ToList();
        Assert.NotEmpty(lan);
        // Every LAN HTTPS address uses the https scheme and the same port as the HTTPS listener.
        Assert.All(lan, u => Assert.Equal(("https", new Uri(https).Port), (u.Scheme, u.Port)));
    }

    [Fact]
    public async Task WithoutACertificateNothingListensOnHttps()
    {
        await using var s = await RunningServer.Start();
        Assert.DoesNotContain(s.App.Urls, u => u.StartsWith("https://"));
        // Without a certificate the state lists no LAN HTTPS addresses.
        Assert.Empty((await s.Get("/api/state")).GetProperty("lanHttpsUrls").EnumerateArray());
    }
}
