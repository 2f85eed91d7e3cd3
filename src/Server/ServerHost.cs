/*
 * Sets up and configures the local web server for the player: static UI files, a JSON API, a
 * SignalR hub, an MCP endpoint and a WebSocket input that lets a browser stream its own audio to a
 * zone. Build registers one Engine, HomeKitBridge and AccessGuard as singletons, and every handler
 * works on those shared instances. Requests go through compression, static files and a password
 * gate for /api, /hub and /mcp before they reach an endpoint. Zone-targeted writes go through
 * InZone, which turns an unknown zone into a 404. StartBackground starts the scanning, licensing,
 * update and announcing work that runs alongside the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;

namespace MultiRoomPlayer.Server;

/// <summary>
/// Holds no state of its own; everything a handler needs comes from the singletons registered in
/// Build or from the request.
/// </summary>
internal static class ServerHost
{
    /// <summary>
    /// Resolves the zone from the query value. An unknown zone gets a 404 whose body lists the
    /// known zones, so the caller can retry with a valid name. A found zone runs the action and
    /// returns an empty 200. Exceptions thrown by the action are not caught here.
    /// </summary>
    private static IResult InZone(Engine e, string? zone, Action<Engine.Zone> act)
    {
        var z = e.FindZone(zone);
        if (z == null) return Results.NotFound(new { error = "No zone named '" + zone + "'", zones = e.ZoneList() });
        act(z); return Results.Ok();
    }

    /// <summary>
    /// Builds (but does not start) the local HTTP server that serves the UI and the JSON API.
    /// </summary>
    public static WebApplication Build(Engine engine, string[]? args = null, string? urls = null,
                                       Microsoft.Extensions.FileProviders.IFileProvider? webRoot = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args ?? Array.Empty<string>(),
            ContentRootPath = webRoot != null ? AppContext.BaseDirectory : null,
        });

        // Bind every interface on the chosen port, so other devices can reach the UI.
        // Precedence: explicit urls first, then the $ASPNETCORE_URLS environment variable,
        // then the default wildcard.
        string? envUrls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        string urlsResolved = urls ?? (!string.IsNullOrWhiteSpace(envUrls) ? envUrls.Trim()
                                                                           : $"http://0.0.0.0:{Engine.WebPort}");
        // HTTPS is optional; when a certificate is set up, its URLs replace the plain ones.
        var https = HttpsCert.AddTo(builder, urlsResolved, engine.ConfigDir);
        // A non-null result from HttpsCert always wins, even over explicit urls.
        if (https != null) builder.WebHost.UseUrls(https);
        else if (urls != null) builder.WebHost.UseUrls(urls);
        else if (string.IsNullOrWhiteSpace(envUrls)) builder.WebHost.UseUrls($"http://0.0.0.0:{Engine.WebPort}");
        // else: environment variable provides ASPNETCORE_URLS, and UseUrls left alone so Kestrel reads it itself
        if (webRoot != null) builder.Environment.WebRootFileProvider = webRoot;
        // The same engine instance is injected into every handler and hosted service, so all
        // requests share one player state.
        builder.Services.AddSingleton(engine);
        var homekit = new HomeKitBridge(engine);                      // HAP bridge
        builder.Services.AddSingleton(homekit);
        // Built here rather than through the container, so the delegate below can hold onto this
        // exact instance.
        var access = new AccessGuard(engine.ConfigDir);               // optional password for shared/public use
        builder.Services.AddSingleton(access);
        // A delegate rather than a copied bool, so the engine sees password changes made later
        // through the API.
        engine.AccessEnabled = () => access.Enabled;
        builder.Services.AddSignalR();
        builder.Services.AddHostedService<StateBroadcaster>();
        builder.Services.AddResponseCompression(o => o.EnableForHttps = true);   // the UI assets are text; gzip/brotli cuts first load a lot
        // MCP (Model Context Protocol) endpoint; tools take no session state, so a stateless transport is fine.
        builder.Services.AddMcpServer(o => { o.ServerInfo = new() { Name = "MultiRoomPlayer.example", Version = engine.Version }; })
                        .WithHttpTransport(o => o.Stateless = true)
                        .WithTools<PlayerTools>();

        // Services must all be registered before this line. After it only middleware and endpoints
        // can be added.
        var app = builder.Build();
        // Placed first so static files and API responses are both compressed.
        app.UseResponseCompression();
        // Serve index.html at the root URL.
        app.UseDefaultFiles();
        // index.html is never cached, hashed .js/.css chunks are cached for good,
        // everything else for an hour.
        // The same options serve the fallback below: routing picks the fallback endpoint for "/"
        // before the default-files middleware runs, so the page itself comes from there.
        var staticFiles = new StaticFileOptions
        {
            OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl =
                ctx.File.Name == "index.html" ? "no-cache"
                : (Regex.IsMatch(ctx.File.Name, @"-[A-Za-z0-9]{8,}\.(js|css)$") ? "public, max-age=31536000, immutable" : "public, max-age=3600"),
        };
        // Example: "index-a1B2c3D4.js" has a dash and eight or more letters or digits before the
        // extension, so it is cached for a year. "app.js" has no such suffix and gets one hour.
        app.UseStaticFiles(staticFiles);
        // Optional authentication (off until a password is set): the page may always load so the
        // login screen can show, every /api, /hub and /mcp request needs a valid token.
        app.MapGet("/api/auth/status", (AccessGuard a, HttpContext ctx) => new { enabled = a.Enabled, authed = a.IsAllowed(ctx) });
        // A locked-out login answers 429 so the client can tell it apart from a wrong password
        // (401). The reason string is passed through in the body either way.
        app.MapPost("/api/auth/login", (AccessGuard a, HttpContext ctx, LoginInput input) =>
        {
            var (ok, reason) = a.Login(ctx, input.Password);
            return ok ? Results.Ok(new { ok = true })
                      : Results.Json(new { ok = false, reason }, statusCode: reason == "locked" ? 429 : 401);
        });
        app.MapPost("/api/auth/logout", (AccessGuard a, HttpContext ctx) => { a.Logout(ctx); return Results.Ok(); });
        // Sets the password, or clears it when empty; behind the gate once a password is set.
        app.MapPost("/api/auth/password", (AccessGuard a, HttpContext ctx, LoginInput input) =>
        { a.SetPassword(ctx, input.Password); return Results.Ok(new { enabled = a.Enabled }); });
        // Runs before any endpoint runs, whatever order the endpoints were mapped in.
        // StartsWithSegments matches whole path segments, so "/api/state" is gated while "/apiary"
        // or "/index.html" is not. Only status and login are exempt, so logout and password
        // changes need a valid token once protection is on.
        app.Use(async (ctx, next) =>
        {
            var p = ctx.Request.Path;
            bool api = p.StartsWithSegments("/api") || p.StartsWithSegments("/hub") || p.StartsWithSegments("/mcp");
            bool exempt = p.StartsWithSegments("/api/auth/status") || p.StartsWithSegments("/api/auth/login");
            // Resolved per request from the container, which returns the same singleton registered
            // above.
            var guard = ctx.RequestServices.GetRequiredService<AccessGuard>();
            if (api && !exempt && !guard.IsAllowed(ctx))
            {
                ctx.Response.StatusCode = 401;
                // The Bearer challenge tells non-browser clients which scheme the API expects.
                ctx.Response.Headers.WWWAuthenticate = "Bearer realm=\"MultiRoomPlayer.example\"";
                await ctx.Response.WriteAsJsonAsync(new { error = "unauthorized" });
                return;
            }
            await next();
        });
        // Must come before the hub and the browser-input endpoint so WebSocket upgrades are
        // handled.
        app.UseWebSockets();
        app.MapHub<PlayerHub>("/hub");
        // Browser-play input endpoint: a browser sends its own playback here, and a zone plays it
        // on its speakers. Raw s16le 48 kHz stereo bytes as binary messages; optional {"title"}
        // text messages. Query: zone (id or name, required), name (display name), latency.
        // Tied to the connection: closing the socket or the source being released ends it.
        app.Map("/api/input/browser", async (HttpContext ctx, Engine e, string? zone, string? name, string? latency) =>
        {
            // A plain HTTP request gets 400 and a missing zone gets 404, both before the upgrade
            // is accepted.
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var z = e.FindZone(zone);
            if (z == null) { ctx.Response.StatusCode = 404; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // An unparseable or absent latency falls back to the normal sample latency.
            using var src = new PushPcmSource(AirPlay.AirPlayLatency.Parse(latency) ?? AirPlay.AirPlayLatency.NormalSamples);
            // A linked token makes the receive loop stop when the client drops the request and
            // also when the source closes itself.
            using var gone = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            // Cancel is wrapped so an exception from the token source cannot escape the source's
            // Closed event.
            src.Closed += () => { try { gone.Cancel(); } catch { } };
            // Example: a name of "  Kitchen laptop " becomes "Kitchen laptop". A blank name
            // becomes "Browser", and longer names are cut to 60 characters.
            var n = string.IsNullOrWhiteSpace(name) ? "Browser" : name.Trim()[..Math.Min(60, name.Trim().Length)];
            // When the zone refuses the input, the socket is closed with a policy-violation status
            // and the close reason tells the browser why.
            if (!z.PlayInput(src, n))
            {
                await ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.PolicyViolation,
                                    "no speakers or trial expired", CancellationToken.None);
                return;
            }
            // A binary message larger than 64 KiB arrives over several receives, and each piece is
            // written to the source as it comes.
            var buf = new byte[65536];
            try
            {
                while (ws.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    // Cancelling through the linked token ends this await with
                    // OperationCanceledException, which the catch below treats as a normal end.
                    var r = await ws.ReceiveAsync(buf, gone.Token);
                    if (r.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) break;
                    if (r.MessageType == System.Net.WebSockets.WebSocketMessageType.Binary) src.Write(buf.AsSpan(0, r.Count));
                    else if (r.EndOfMessage)
                        try { using var doc = System.Text.Json.JsonDocument.Parse(buf.AsMemory(0, r.Count));
                              // Only a text message that fits in one receive is parsed. Malformed
                              // JSON and a missing or non-string "title" are ignored.
                              if (doc.RootElement.TryGetProperty("title", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String)
                                  z.SetInputTitle(t.GetString()); } catch { }
                }
            }
            catch (OperationCanceledException) { }            // source released, or skip/stop
            catch (System.Net.WebSockets.WebSocketException) { }
            finally { src.Complete(); if (ws.State == System.Net.WebSockets.WebSocketState.Open)
                          try { await ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure,
                                                    src.Disposed ? "stopped" : "bye", CancellationToken.None); } catch { } }
        });
        // Also sits behind the password gate, since "/mcp" is one of the gated prefixes.
        app.MapMcp("/mcp");

        // Read
        app.MapGet("/api/state", (Engine e) => e.State());
        // The widget endpoints return data from the engine as is; the album and playlist lookups
        // map a null result to 404.
        app.MapGet("/api/widget/state", (Engine e) => e.WidgetState());
        app.MapGet("/api/update", (Engine e) => e.UpdateInfo());
        app.MapGet("/api/input/airplay", (Engine e) => e.AirPlayInputInfo());
        app.MapPost("/api/update/check", async (Engine e) => await e.CheckForUpdate());
        app.MapGet("/api/widget/search", (Engine e, string? q) => e.WidgetSearch(q));
        app.MapGet("/api/widget/albums", (Engine e, string? artist) => e.WidgetAlbums(artist));
        app.MapGet("/api/widget/artists", (Engine e) => e.WidgetArtists());
        app.MapGet("/api/widget/album", (Engine e, string? folder) =>
            e.WidgetAlbum(folder) is { } a ? Results.Ok(a) : Results.NotFound());
        app.MapGet("/api/widget/playlist", (Engine e, string id) =>
            e.WidgetPlaylist(id) is { } p ? Results.Ok(p) : Results.NotFound());
        // The widget page, never cached.
        app.MapGet("/widget", (Microsoft.AspNetCore.Hosting.IWebHostEnvironment env, HttpContext ctx) =>
        {
            // Read from the configured web root provider, so it also works when the UI is served
            // from an embedded file provider.
            var f = env.WebRootFileProvider.GetFileInfo("widget.html");
            if (!f.Exists) return Results.NotFound();
            // Set before the stream starts so the header goes out with the response.
            ctx.Response.Headers.CacheControl = "no-cache";
            return Results.Stream(f.CreateReadStream(), "text/html; charset=utf-8");
        });
        app.MapGet("/api/library", (Engine e) => e.Library());
        app.MapGet("/api/cover", (Engine e, string? zone) =>
            e.GetZone(zone).Cover() is var c && c.HasValue ? Results.File(c.Value.data, c.Value.type) : Results.NotFound());
        app.MapGet("/api/art/{id:int}", (Engine e, int id, int? size, HttpContext ctx) =>
        {
            // A null, zero or negative size compares false here, so the full picture is returned.
            // Only a positive size asks for a thumbnail.
            var art = size > 0 ? e.Thumb(id, size.Value) : e.Art(id);
            if (art is null) return Results.NotFound();
            // The browser revalidates each time; an unchanged picture costs only a 304.
            ctx.Response.Headers.CacheControl = "no-cache";               // revalidate (ETag -> 304)
            // Needs an exact string match between If-None-Match and the current ETag. Anything
            // else falls through and sends the full picture.
            if (ctx.Request.Headers.IfNoneMatch == art.Value.etag) return Results.StatusCode(304);
            ctx.Response.Headers.ETag = art.Value.etag;
            return Results.File(art.Value.data, art.Value.type);
        });

        // Zones
        app.MapGet("/api/zones", (Engine e) => e.ZoneList());
        // The response carries the new zone's id so the client can target it right away.
        app.MapPost("/api/zones/create", (Engine e, string? name) => Results.Ok(new { id = e.CreateZone(name).Id }));
        app.MapPost("/api/zones/rename", (Engine e, string? zone, string? name) =>
        {
            var z = e.FindZone(zone);
            // Returns 404 both for an unknown zone and when RenameZone reports failure.
            return z != null && e.RenameZone(z.Id, name) ? Results.Ok() : Results.NotFound();
        });
        app.MapPost("/api/zones/delete", (Engine e, string? zone) =>
        {
            var z = e.FindZone(zone);
            // The zone is resolved by id or name first; DeleteZone then works on its id.
            return z != null && e.DeleteZone(z.Id) ? Results.Ok() : Results.NotFound();
        });

        // Writes - zone-targeted (`zone` query param)
        app.MapPost("/api/play", (Engine e, int? id, string? zone) => InZone(e, zone, z => z.Play(id)));
        app.MapPost("/api/pause", (Engine e, string? zone) => InZone(e, zone, z => z.Pause()));
        app.MapPost("/api/toggle", (Engine e, string? zone) => InZone(e, zone, z => z.Toggle()));
        app.MapPost("/api/stop", (Engine e, string? zone) => InZone(e, zone, z => z.Stop()));
        // Skip takes a signed step: +1 for next here and -1 for previous below.
        app.MapPost("/api/next", (Engine e, string? zone) => InZone(e, zone, z => z.Skip(1)));
        app.MapPost("/api/prev", (Engine e, string? zone) => InZone(e, zone, z => z.Skip(-1)));
        app.MapPost("/api/seek", (Engine e, double seconds, string? zone) => InZone(e, zone, z => z.Seek(seconds)));
        app.MapPost("/api/volume", (Engine e, int value, string? zone) => InZone(e, zone, z => z.SetVolume(value)));
        app.MapPost("/api/shuffle", (Engine e, bool on, string? zone) => InZone(e, zone, z => z.SetShuffle(on)));
        app.MapPost("/api/history/clear", (Engine e, string? zone) => InZone(e, zone, z => z.ClearHistory()));
        // The minutes value goes to the zone unchecked; how zero or negative values are handled is
        // up to SetSleep.
        app.MapPost("/api/sleep", (Engine e, int minutes, string? zone) => InZone(e, zone, z => z.SetSleep(minutes)));

        app.MapGet("/api/schedules", (Engine e) => e.Schedules());
        // SaveSchedule returns the schedule id on success and null when the schedule is rejected,
        // which becomes 400.
        app.MapPost("/api/schedules", (Engine e, [FromBody] Schedule s) =>
            e.SaveSchedule(s) is { } id ? Results.Ok(new { id }) : Results.BadRequest());
        app.MapPost("/api/schedules/delete", (Engine e, string? id) => e.DeleteSchedule(id) ? Results.Ok() : Results.NotFound());
        // Returns the started value from RunScheduleNow; a null result means the schedule id is
        // unknown.
        app.MapPost("/api/schedules/run", (Engine e, string? id) => e.RunScheduleNow(id) is { } started ? Results.Ok(new { started }) : Results.NotFound());
        app.MapPost("/api/repeat", (Engine e, bool on, string? zone) => InZone(e, zone, z => z.SetRepeat(on)));
        app.MapPost("/api/system/play", (Engine e, string? app, string? zone) => InZone(e, zone, z =>
        {
            // Without an app name the no-argument overload is used. With one, only that
            // application's audio is played.
            if (app == null) z.PlaySystem(); else z.PlaySystem(app);
        }));
        app.MapGet("/api/system/apps", (Engine e) => e.ListAudioApps());
        app.MapPost("/api/airplay2-input", (Engine e, bool on) => { e.SetAirPlay2Input(on); return Results.Ok(); });
        app.MapPost("/api/crossfade", (Engine e, int? seconds, bool? album) => { e.SetCrossfade(seconds, album); return Results.Ok(); });

        // Devices / grouping (host-wide)
        app.MapPost("/api/devices/discover", async (Engine e) => { await e.Discover(); return Results.Ok(); });
        app.MapPost("/api/devices/add", async (Engine e, string host, string? zone) =>
            await e.AddDevice(host, e.FindZone(zone)?.Id) ? Results.Ok() : Results.NotFound());
        app.MapPost("/api/devices/gain", (Engine e, string host, int gain) => { e.SetDeviceGain(host, gain); return Results.Ok(); });
        app.MapPost("/api/devices/eq", (Engine e, string host, string? eq) =>
        {
            // Example: "3, x,-2" becomes [3, 0, -2], because items that are not numbers turn into
            // 0. A blank value passes null.
            e.SetDeviceEq(host, string.IsNullOrWhiteSpace(eq) ? null
                : eq.Split(',').Select(v => int.TryParse(v.Trim(), out var n) ? n : 0).ToArray());
            return Results.Ok();
        });
        app.MapPost("/api/devices/remove", (Engine e, string host) => { e.RemoveDevice(host); return Results.Ok(); });
        // Null selected or volume values are passed through to SetDevice as they are.
        app.MapPost("/api/devices/set", (Engine e, string host, bool? selected, double? volume, string? zone) =>
            InZone(e, zone, z => z.SetDevice(host, selected, volume)));

        // Queue
        app.MapPut("/api/queue", (Engine e, [FromBody] int[] ids, string? zone) => InZone(e, zone, z => z.SetQueue(ids)));
        app.MapPost("/api/queue/add", (Engine e, [FromBody] int[] ids, string? zone) => InZone(e, zone, z => z.QueueAdd(ids)));
        app.MapPost("/api/queue/next", (Engine e, [FromBody] int[] ids, string? zone) => InZone(e, zone, z => z.QueuePlayNext(ids)));
        app.MapPost("/api/queue/addall", (Engine e, string? zone) => InZone(e, zone, z => z.QueueAddAll()));

        // Library folders (host-wide)
        app.MapPost("/api/folders/setmany", (Engine e, [FromBody] string[] folders, bool included) => { e.SetFolders(folders, included); return Results.Ok(); });

        // Playlists
        app.MapGet("/api/playlists", (Engine e) => e.Playlists());
        app.MapGet("/api/playlist", (Engine e, string id) =>
        {
            // Client ids are resolved to a full playlist id first. Each playlist route below uses
            // only that resolved value.
            var full = e.FindPlaylistId(id);
            return full != null && e.Playlist(full) is { } p ? Results.Ok(p) : Results.NotFound();
        });
        app.MapPost("/api/playlist/save", (Engine e, string? name, [FromBody] int[]? ids) =>
            e.SavePlaylist(name, ids ?? e.QueueIds().ToArray()) is { } pid ? Results.Ok(new { id = pid }) : Results.BadRequest());
        app.MapPost("/api/playlist/add", (Engine e, string id, [FromBody] int[] ids) =>
        {
            var full = e.FindPlaylistId(id);
            return full != null && e.AddToPlaylist(full, ids) ? Results.Ok() : Results.NotFound();
        });
        app.MapPut("/api/playlist/tracks", (Engine e, string id, [FromBody] int[] ids) =>
        {
            var full = e.FindPlaylistId(id);
            return full != null && e.SetPlaylistTracks(full, ids) ? Results.Ok() : Results.NotFound();
        });
        app.MapPost("/api/playlist/rename", (Engine e, string id, string? name) =>
        {
            var full = e.FindPlaylistId(id);
            // The new id is returned, since renaming can change it.
            return full != null && e.RenamePlaylist(full, name) is { } ren ? Results.Ok(new { id = ren }) : Results.BadRequest();
        });
        app.MapPost("/api/playlist/delete", (Engine e, string id) =>
        {
            var full = e.FindPlaylistId(id);
            return full != null && e.DeletePlaylist(full) ? Results.Ok() : Results.NotFound();
        });
        app.MapPost("/api/playlist/play", (Engine e, string id, string? mode, bool? shuffle, string? zone) =>
        {
            var z = e.FindZone(zone);
            var full = e.FindPlaylistId(id);
            // Mode defaults to "replace" and shuffle to false. An unknown zone, unknown playlist
            // or refused start all give 404.
            return z != null && full != null && z.PlayPlaylist(full, mode ?? "replace", shuffle ?? false) ? Results.Ok() : Results.NotFound();
        });

        // Backup, restore and playlist export
        app.MapGet("/api/backup", (Engine e) =>
        {
            var json = e.ExportBackup();
            // A null export means the backup is not allowed without a licence, and it is reported
            // as 403. The download name carries the server's local date.
            return json == null
                ? Results.Json(new { error = "licensed" }, statusCode: 403)
                : Results.File(System.Text.Encoding.UTF8.GetBytes(json), "application/json",
                               $"multiroomplayer-backup-{DateTime.Now:yyyy-MM-dd}.json");
        });
        app.MapPost("/api/backup/restore", async (Engine e, HttpRequest req) =>
        {
            // Rejects a declared body over 20,000,000 bytes with 413. A request without
            // Content-Length passes this check.
            if (req.ContentLength is > 20_000_000) return Results.StatusCode(413);
            using var reader = new System.IO.StreamReader(req.Body);
            string? err = e.RestoreBackup(await reader.ReadToEndAsync());
            // The restart flag tells the client whether the host can restart itself to load the
            // restored data. An error of "licensed" maps to 403 and any other error to 400.
            return err == null ? Results.Ok(new { restart = Engine.RestartHandler != null })
                               : Results.Json(new { error = err }, statusCode: err == "licensed" ? 403 : 400);
        });
        app.MapGet("/api/playlist/export", (Engine e, string id) =>
        {
            var full = e.FindPlaylistId(id);
            if (full == null) return Results.NotFound();
            // ExportPlaylist returns null without a licence, reported like the backup's 403.
            if (e.ExportPlaylist(full) is not { } m) return Results.Json(new { error = "licensed" }, statusCode: 403);
            // The display name goes through M3u.FileName before ".m3u8" is appended.
            return Results.File(System.Text.Encoding.UTF8.GetBytes(m.m3u), "audio/x-mpegurl", M3u.FileName(m.name) + ".m3u8");
        });

        // Maintenance
        app.MapPost("/api/folders/set", (Engine e, string folder, bool included) => { e.SetFolder(folder ?? "", included); return Results.Ok(); });
        // Include/exclude an album/folder in generated .m3u playlists.
        app.MapPost("/api/folders/m3u", (Engine e, string folder, bool on) => { e.SetFolderM3u(folder ?? "", on); return Results.Ok(); });
        // The scan runs in the background, so 200 only means the scan was started.
        app.MapPost("/api/rescan", (Engine e) => { _ = Task.Run(e.Rescan); return Results.Ok(); });
        app.MapPost("/api/license/activate", async (Engine e, string key) =>
        {
            // Both the outcome and the engine's message are returned as JSON with status 200, even
            // when activation fails.
            var (ok, message) = await e.ActivateLicense(key);
            return Results.Json(new { ok, message });
        });
        app.MapPost("/api/license/deactivate", async (Engine e) => Results.Json(new { ok = await e.DeactivateLicense() }));
        // Radio: search the public radio-browser directory, play a station, or one of your stations.
        app.MapGet("/api/radio/search", (Engine e, string? q, string? country, string? tag, int? limit) =>
            e.RadioSearch(q, country, tag, limit ?? 60));
        app.MapGet("/api/radio/favorites", (Engine e) => e.Favorites());
        app.MapGet("/api/radio/icon/{uuid}", async (Engine e, string uuid, HttpContext ctx) =>
        {
            // An unknown station or missing icon gives 404 and no cache header.
            if (await e.RadioIcon(uuid) is not { } icon) return Results.NotFound();
            ctx.Response.Headers.CacheControl = "public, max-age=604800";      // icons are immutable per station
            return Results.File(icon.Data, icon.Mime);
        });
        app.MapPost("/api/radio/play", async (Engine e, string uuid, string? zone) =>
            await e.RadioByUuid(uuid) is { } st ? InZone(e, zone, z => z.PlayRadio(st)) : Results.NotFound());

        // Feedback & support: a support-diagnostics report and a feedback/report/suggestion sender.
        app.MapGet("/api/feedback/diagnostics", (Engine e) => Results.Text(e.Diagnostics()));
        app.MapPost("/api/feedback", async (Engine e, FeedbackInput f) =>
        {
            // A failed send returns 400 with the engine's message; success returns only the flag.
            var (ok, message) = await e.SendFeedback(f.Kind, f.Message, f.Email, f.Diagnostics, f.Lang);
            return ok ? Results.Ok(new { ok }) : Results.BadRequest(new { ok, message });
        });

        // HomeKit bridge (HAP). Settings: enable/disable, subset, show-next; reset; QR svg.
        app.MapPost("/api/homekit", (HomeKitBridge h, bool? enabled, string? kind, bool? radio, bool? next) =>
        {
            // All four settings are optional here. The response is the bridge's Info after the
            // change.
            h.Configure(enabled, kind, radio, next);
            return Results.Ok(h.Info());
        });
        app.MapPost("/api/homekit/reset", (HomeKitBridge h) => { h.ResetPairings(); return Results.Ok(); });
        app.MapGet("/api/qr.svg", (string? text) =>
        {
            // Renders a short text as an SVG QR code.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 300) return Results.BadRequest();
            // Medium error correction; GetGraphic(8) below draws each module 8 units wide.
            using var data = new QRCoder.QRCodeGenerator().CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
            return Results.Text(new QRCoder.SvgQRCode(data).GetGraphic(8), "image/svg+xml");
        });
        app.MapGet("/api/homekit/qr.svg", (HomeKitBridge h) => Results.Text(h.QrSvg(), "image/svg+xml"));

        // The bridge starts only once the server is listening, and both it and the AirPlay inputs
        // are stopped as the app shuts down.
        app.Lifetime.ApplicationStarted.Register(homekit.Start);
        app.Lifetime.ApplicationStopping.Register(homekit.Dispose);
        app.Lifetime.ApplicationStopping.Register(engine.StopAirPlayInputs);
        // Registered last so every path no route matches gets index.html with the same no-cache
        // rule, which lets client-side routes load the page.
        app.MapFallbackToFile("index.html", staticFiles);
        return app;
    }

    /// <summary>
    /// Runs a library scan with device discovery and a license check off the UI thread, and starts
    /// the update checks, the AirPlay inputs and announcing.
    /// </summary>
    public static void StartBackground(Engine engine)
    {
        // Discovery waits for the rescan in the same task. The licence check runs in parallel with
        // both.
        _ = Task.Run(async () => { engine.Rescan(); await engine.Discover(); });
        _ = Task.Run(engine.CheckLicense);
        // Every store has loaded by now; on a first run the files accepted as plain text are
        // written back encrypted.
        if (SecureStore.FirstRun) engine.ResaveStores();
        engine.StartUpdateChecks();
        engine.StartAirPlayInputs();
        engine.StartAnnounce();
    }
}
