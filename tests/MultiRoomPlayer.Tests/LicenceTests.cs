/*
 * Tests licensing and what depends on it: trial days and their expiry, activation, gating of
 * backup, restore and export, the update check, diagnostics, feedback and the encryption of
 * settings on first run. Tests that need the licence service start StandIn, a web app that
 * LicenseServer builds on a fixed loopback URL, and the module initialiser points every server at
 * that URL. Tests without StandIn find nothing listening there and check the offline answers.
 * Trial state is preset by writing license.json into a fresh config folder before the server
 * starts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using MultiRoomPlayer.Server;
using MultiRoomPlayer.Stubs;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>Licence and trial, update check, backup, diagnostics and feedback, against stubs/LicenseServer.</summary>
public class LicenceTests
{
    /// <summary>
    /// The licence service address: every server in the process uses it, and StandIn listens on it.
    /// </summary>
    const string Url = "http://127.0.0.9:5099";
    /// <summary>
    /// The status text every zone must show once the trial has run out.
    /// </summary>
    const string Expired = "Testzeit abgelaufen - bitte Lizenz eingeben";

    // Licensing reads MRP_LICENSE_URL once, into a static HttpClient, whichever test touches it
    // first: set before any test of the assembly runs.
    [ModuleInitializer]
    internal static void PointAtStandIn() => Environment.SetEnvironmentVariable("MRP_LICENSE_URL", Url);

    /// <summary>
    /// Wraps the app LicenseServer builds, with its own feedback file and a signal completed when a
    /// trial request is refused.
    /// </summary>
    sealed class StandIn : IAsyncDisposable
    {
        public WebApplication App = null!;
        /// <summary>
        /// LicenseServer writes received feedback here, one JSON object per line, which the
        /// feedback test reads back.
        /// </summary>
        public string Feedback = Path.Combine(RunningServer.NewDir(), "feedback.jsonl");
        /// <summary>
        /// RunContinuationsAsynchronously keeps the waiting test from running inline inside the
        /// request pipeline when TrySetResult fires.
        /// </summary>
        public readonly TaskCompletionSource TrialRefused = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public static async Task<StandIn> Start(string version = "99.0.0")
        {
            var s = new StandIn();
            s.App = LicenseServer.Build(Url, version, s.Feedback);
            // After next() the response status is known; a 403 for /api/trial completes
            // TrialRefused, and TrySetResult lets a second refusal pass without throwing.
            s.App.Use(async (ctx, next) =>
            {
                await next();
                if (ctx.Request.Path == "/api/trial" && ctx.Response.StatusCode == 403) s.TrialRefused.TrySetResult();
            });
            await s.App.StartAsync();
            return s;
        }
        /// <summary>
        /// Stops the host before disposing it.
        /// </summary>
        public async ValueTask DisposeAsync() { await App.StopAsync(); await App.DisposeAsync(); }
    }

    /// <summary>
    /// Writes license.json with the given trial start and last-seen times into a new config folder
    /// for a server to start on.
    /// </summary>
    static string ConfigWithTrial(DateTime start, DateTime lastSeen)
    {
        var dir = RunningServer.NewDir();
        File.WriteAllText(Path.Combine(dir, "license.json"),
            JsonSerializer.Serialize(new { TrialStartUtc = start, LastSeenUtc = lastSeen }));
        return dir;
    }

    static async Task<JsonElement> Json(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task FreshInstallShowsThreeTrialDaysAfterTheRefusedTrialSync()
    {
        await using var stand = await StandIn.Start();
        await using var s = await RunningServer.Start(background: true);
        // The trial sync runs in the background and is refused.
        await stand.TrialRefused.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var lic = (await s.Get("/api/state")).GetProperty("license");
        Assert.Equal("Trial", lic.GetProperty("state").GetString());
        // A fresh install has 3 trial days left and licensedTo is JSON null.
        Assert.Equal(3, lic.GetProperty("trialDaysLeft").GetInt32());
        Assert.Equal(JsonValueKind.Null, lic.GetProperty("licensedTo").ValueKind);
    }

    [Fact]
    public async Task ExpiredTrialStopsPlayRadioAndTheInputs()
    {
        // A trial started and last seen 30 days ago is far past its three days.
        var config = ConfigWithTrial(DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddDays(-30));
        await using var s = await RunningServer.Start(config);
        Assert.Equal("TrialExpired", (await s.Get("/api/state")).GetProperty("license").GetProperty("state").GetString());

        // Two zones beside the main one, so three zones are checked below.
        var radioZone = (await Json(await s.Post("/api/zones/create?name=Radio"))).GetProperty("id").GetString();
        var inputZone = (await Json(await s.Post("/api/zones/create?name=Eingang"))).GetProperty("id").GetString();
        s.Engine.SetFavorite(new RadioStation { Uuid = "sender", Name = "Sender", Url = "http://127.0.0.1:9/stream" }, true);
        // The factory is only called once playing starts, which the trial check prevents.
        Engine.SystemSoundFactory = () => throw new InvalidOperationException("must not capture");
        // The static factory is shared by the whole process, so finally puts null back for later
        // tests.
        try
        {
            // Every play request still answers with success; the refusal shows only in the zone
            // states.
            Assert.True((await s.Post("/api/play")).IsSuccessStatusCode);
            Assert.True((await s.Post($"/api/radio/play?uuid=sender&zone={radioZone}")).IsSuccessStatusCode);
            Assert.True((await s.Post($"/api/system/play?zone={inputZone}")).IsSuccessStatusCode);
        }
        finally { Engine.SystemSoundFactory = null; }

        var zones = (await s.Get("/api/state")).GetProperty("zones").EnumerateArray().ToList();
        Assert.Equal(3, zones.Count);
        Assert.All(zones, z => Assert.Equal(Expired, z.GetProperty("status").GetString()));
        Assert.All(zones, z => Assert.False(z.GetProperty("playing").GetBoolean()));
        // CanPlayInput gives the short reason, without the request to enter a licence that the
        // status text adds.
        Assert.False(s.Engine.FindZone(inputZone)!.CanPlayInput(out var reason));
        Assert.Equal("Testzeit abgelaufen", reason);
    }

    [Fact]
    public async Task TurningTheClockBackDoesNotRegainTrialDays()
    {
        // Started a day ago, but last seen five days ahead: the clock was set back.
        var config = ConfigWithTrial(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(5));
        // Last seen lies after now, so the trial counts as expired with 0 days left although it
        // began only a day ago.
        await using var s = await RunningServer.Start(config);
        var lic = (await s.Get("/api/state")).GetProperty("license");
        Assert.Equal("TrialExpired", lic.GetProperty("state").GetString());
        Assert.Equal(0, lic.GetProperty("trialDaysLeft").GetInt32());
    }

    [Fact]
    public async Task ActivationAnswersTheRefusalAndDeactivationFalse()
    {
        await using var stand = await StandIn.Start();
        await using var s = await RunningServer.Start();
        // StandIn refuses the key; the answer has ok false and a message quoting the key.
        var act = await Json(await s.Post("/api/license/activate?key=ABCD-1234"));
        Assert.False(act.GetProperty("ok").GetBoolean());
        Assert.Equal("Lizenzschlüssel „ABCD-1234“ ist nicht gültig.", act.GetProperty("message").GetString());
        // Deactivating with no licence gives false, and the state stays Trial.
        Assert.False((await Json(await s.Post("/api/license/deactivate"))).GetProperty("ok").GetBoolean());
        Assert.Equal("Trial", (await s.Get("/api/state")).GetProperty("license").GetProperty("state").GetString());
    }

    [Fact]
    public async Task ActivationWithoutServerSaysSo()
    {
        await using var s = await RunningServer.Start();
        // No StandIn runs, so activation fails with a message beginning with Keine Verbindung.
        var act = await Json(await s.Post("/api/license/activate?key=ABCD-1234"));
        Assert.False(act.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Keine Verbindung", act.GetProperty("message").GetString());
    }

    [Fact]
    public async Task BackupRestoreAndPlaylistExportAre403WithoutLicence()
    {
        await using var s = await RunningServer.Start();
        // Setting a volume makes settings.json exist; its text is kept to show the refused restore
        // leaves it untouched.
        await s.Post("/api/volume?value=33");
        var settings = Path.Combine(s.ConfigDir, "settings.json");
        var before = File.ReadAllText(settings);
        // RestartHandler is replaced by a flag, so a restore that went through would show as
        // restarted; the old handler is put back in finally.
        bool restarted = false;
        var handler = Engine.RestartHandler;
        Engine.RestartHandler = () => restarted = true;
        try
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await s.Http.GetAsync("/api/backup")).StatusCode);
            // A files map from name to content, here settings.json with Volume 99.
            var backup = JsonSerializer.Serialize(new { files = new Dictionary<string, string> { ["settings.json"] = "{\"Volume\":99}" } });
            var restore = await s.Http.PostAsync("/api/backup/restore", new StringContent(backup));
            Assert.Equal(HttpStatusCode.Forbidden, restore.StatusCode);
            // The forbidden answer carries the error licensed.
            Assert.Equal("licensed", (await Json(restore)).GetProperty("error").GetString());
        }
        finally { Engine.RestartHandler = handler; }
        Assert.False(restarted);
        Assert.Equal(before, File.ReadAllText(settings));

        var id = (await Json(await s.Post("/api/playlist/save?name=Liste", Array.Empty<int>()))).GetProperty("id").GetString();
        // Export of an existing list is 403 without a licence, while an unknown id gives 404, so
        // the id is checked before the licence.
        Assert.Equal(HttpStatusCode.Forbidden, (await s.Http.GetAsync($"/api/playlist/export?id={id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/api/playlist/export?id=keine")).StatusCode);
    }

    [Fact]
    public async Task UpdateCheckReportsTheStandInsNewerVersion()
    {
        await using var s = await RunningServer.Start();
        // Before StandIn starts, the check reports no update and a non-null error.
        var offline = await Json(await s.Post("/api/update/check"));
        Assert.False(offline.GetProperty("available").GetBoolean());
        Assert.NotEqual(JsonValueKind.Null, offline.GetProperty("error").ValueKind);

        // With StandIn announcing 99.0.0, the check reports that as latest and available, with a
        // null error.
        await using var stand = await StandIn.Start("99.0.0");
        var update = await Json(await s.Post("/api/update/check"));
        Assert.Equal("99.0.0", update.GetProperty("latest").GetString());
        Assert.True(update.GetProperty("available").GetBoolean());
        Assert.Equal(JsonValueKind.Null, update.GetProperty("error").ValueKind);
    }

    [Fact]
    public async Task DiagnosticsReportHoldsStateAndLogButNoSetupCode()
    {
        await using var s = await RunningServer.Start();
        // A marker line the report must contain.
        Engine.Log("Diagnosetest 4711");
        // POST /api/homekit without parameters answers with the setup code, read only to show it
        // stays out of the report.
        var setupCode = (await Json(await s.Post("/api/homekit"))).GetProperty("setupCode").GetString();
        var report = await s.Http.GetStringAsync("/api/feedback/diagnostics");
        Assert.Contains("MultiRoomPlayer " + Licensing.Version, report);
        Assert.Contains("Lizenz: Trial, Testtage übrig: 3", report);
        Assert.Contains(s.MusicDir, report);
        Assert.Contains("main \"Main\"", report);
        Assert.Contains("Diagnosetest 4711", report);
        Assert.False(string.IsNullOrEmpty(setupCode));
        Assert.DoesNotContain(setupCode!, report);
    }

    [Fact]
    public async Task FeedbackArrivesAtTheStandInWithTheReport()
    {
        await using var stand = await StandIn.Start();
        await using var s = await RunningServer.Start();
        // diagnostics true attaches the report, which must carry the licence line; StandIn's
        // feedback file must then hold exactly one line.
        var sent = await s.Post("/api/feedback", new { kind = "bug", message = "Ton knackt", email = "a@example.org", diagnostics = true, lang = "de" });
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        var got = JsonDocument.Parse(File.ReadAllLines(stand.Feedback).Single()).RootElement;
        Assert.Equal("Ton knackt", got.GetProperty("message").GetString());
        Assert.Equal("bug", got.GetProperty("kind").GetString());
        Assert.Contains("Lizenz: Trial", got.GetProperty("diagnostics").GetString());

        // A blank message gives 400, and the file still has only the one line.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Post("/api/feedback", new { message = " " })).StatusCode);
        Assert.Single(File.ReadAllLines(stand.Feedback));
    }

    [Fact]
    public async Task FeedbackWithoutServerIsRefused()
    {
        await using var s = await RunningServer.Start();
        // Without StandIn the feedback is refused with 400 and a message beginning with Keine
        // Verbindung.
        var sent = await s.Post("/api/feedback", new { message = "Hallo" });
        Assert.Equal(HttpStatusCode.BadRequest, sent.StatusCode);
        Assert.StartsWith("Keine Verbindung", (await Json(sent)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task FirstRunWritesPlainSettingsBackEncrypted()
    {
        // Plain settings and a plain M3U8 list are written before the first start.
        var config = RunningServer.NewDir();
        var settings = Path.Combine(config, "settings.json");
        var list = Path.Combine(config, "playlists", "Liste.m3u8");
        File.WriteAllText(settings, "{\"Volume\":55}");
        Directory.CreateDirectory(Path.GetDirectoryName(list)!);
        File.WriteAllText(list, "#EXTM3U\nA/b.flac\n");
        await using (var first = await RunningServer.Start(config, background: true))
        {
            Assert.Equal(55, (await first.Get("/api/state")).GetProperty("volume").GetInt32());
            // During the first run both files are written back with the MRPENC1: prefix.
            Assert.StartsWith("MRPENC1:", File.ReadAllText(settings));
            Assert.StartsWith("MRPENC1:", File.ReadAllText(list));
        }
        // The second run no longer accepts plain text; the encrypted files still hold volume and list.
        await using var second = await RunningServer.Start(config);
        // The list's one entry A/b.flac does not exist in the music folder, so missing is 1.
        Assert.Equal(55, (await second.Get("/api/state")).GetProperty("volume").GetInt32());
        Assert.Equal(1, (await second.Get("/api/playlist?id=Liste")).GetProperty("missing").GetInt32());
    }
}
