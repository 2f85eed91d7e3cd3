/*
 * Starts the real server in-process for a test, the way the server program wires it: a config
 * folder, an Engine over a music folder, and ServerHost built with the page embedded in the server
 * assembly, listening on an OS-chosen loopback port. Start returns a handle whose HttpClient
 * already points at that port. Get, Post and WaitState are thin JSON helpers over it. DisposeAsync
 * stops the engine before the web app, so the engine stops before the host stops serving.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;
using MultiRoomPlayer.Server;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MultiRoomPlayer.Tests;

/// <summary>
/// The server as ServerMain joins it (config folder, engine, ServerHost with the embedded page),
/// on a free loopback port; a fresh config and music folder unless given.
/// </summary>
internal sealed class RunningServer : IAsyncDisposable
{
    public Engine Engine { get; private init; } = null!;
    public WebApplication App { get; private init; } = null!;
    public HttpClient Http { get; private init; } = null!;
    public string ConfigDir { get; private init; } = "";
    public string MusicDir { get; private init; } = "";

    public static string NewDir()
    {
        // Takes the first 8 hex characters of a dash-free Guid, so each call gives a new empty
        // folder under the temp path.
        var dir = Path.Combine(Path.GetTempPath(), "mrp-test-" + Guid.NewGuid().ToString("n")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static async Task<RunningServer> Start(string? configDir = null, string? musicDir = null, bool background = false)
    {
        // Passing an existing folder lets a test start a second server on the same config and
        // check what survived a restart.
        configDir ??= NewDir();
        musicDir ??= NewDir();
        // This is a static setting, so every server started in the process shares it; the assembly
        // attribute above turns off parallel tests so only one test sets it at a time.
        Licensing.StoreDir = configDir;
        var engine = new Engine(musicDir, configDir);
        var files = new ManifestEmbeddedFileProvider(typeof(ServerHost).Assembly, "Server/wwwroot");
        // Port 0 lets the OS pick a free port; after StartAsync, app.Urls holds the real address
        // used for the client below.
        var app = ServerHost.Build(engine, [], "http://127.0.0.1:0", files);
        await app.StartAsync();
        // The background work starts only when asked, so most tests see only what their own
        // requests change.
        if (background) ServerHost.StartBackground(engine);
        return new RunningServer
        {
            Engine = engine, App = app, ConfigDir = configDir, MusicDir = musicDir,
            Http = new HttpClient { BaseAddress = new Uri(app.Urls.First()), Timeout = TimeSpan.FromSeconds(30) },
        };
    }

    public async Task<JsonElement> Get(string path) => await Http.GetFromJsonAsync<JsonElement>(path);

    public async Task<HttpResponseMessage> Post(string path, object? body = null)
        => body == null ? await Http.PostAsync(path, null) : await Http.PostAsJsonAsync(path, body);

    /// <summary>Polls until the condition holds on the state, or fails after the timeout.</summary>
    public async Task<JsonElement> WaitState(Func<JsonElement, bool> until, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var state = await Get("/api/state");
            if (until(state)) return state;
            // The deadline is checked after the condition, so at least one poll always runs; the
            // last state seen goes into the exception message.
            if (DateTime.UtcNow > end) throw new TimeoutException("state never matched: " + state);
            await Task.Delay(200);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the engine before the host so its work ends while the app still exists, then
        // releases the client last.
        Engine.Stop();
        await App.StopAsync();
        await App.DisposeAsync();
        Http.Dispose();
    }
}
