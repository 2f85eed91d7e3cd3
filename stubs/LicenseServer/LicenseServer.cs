using System.Text.Json;
using System.Text.Json.Nodes;

namespace MultiRoomPlayer.Stubs;

/// <summary>
/// Stand-in for the vendor's licence and update server (Licensing.BaseUrl, not here). It holds no
/// signing key, so it refuses every trial, activation, validation and deactivation with a JSON
/// error; it answers /api/version with the version it was started with and appends each feedback
/// it receives as one JSON line to a file.
/// Start: dotnet run --project stubs/LicenseServer -- [url] [version] [feedback file]
/// </summary>
public static class LicenseServer
{
    public static int Main(string[] args)
    {
        var app = Build(args.ElementAtOrDefault(0) ?? "http://127.0.0.1:5099", args.ElementAtOrDefault(1) ?? "1.0.0",
            args.ElementAtOrDefault(2) ?? "feedback.jsonl");
        app.Run();
        return 0;
    }

    /// <summary>The server on <paramref name="url"/> (port 0: a free one, see app.Urls after the start).</summary>
    public static WebApplication Build(string url, string version, string feedbackFile)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var gate = new object();

        // Licensing reads "error" from a refusal; 400 when a field the program always sends is missing.
        Refuse("/api/trial", "machineId", "Testzeitraum kann hier nicht bestätigt werden.");
        Refuse("/api/license/activate", "licenseKey", "Lizenzschlüssel „{0}“ ist nicht gültig.");
        Refuse("/api/license/validate", "token", "Lizenz ungültig.");
        Refuse("/api/license/deactivate", "token", "Keine aktive Lizenz zu diesem Token.");

        app.MapGet("/api/version", () => Results.Json(new { version }));
        app.MapPost("/api/feedback", async (HttpRequest req) =>
        {
            var body = await Body(req);
            if (string.IsNullOrWhiteSpace(body?["message"]?.GetValue<string>()))
                return Results.Json(new { error = "Nachricht fehlt." }, statusCode: 400);
            body!["received"] = DateTime.UtcNow;
            lock (gate) File.AppendAllText(feedbackFile, body.ToJsonString() + "\n");
            return Results.Json(new { ok = true });
        });
        return app;

        void Refuse(string route, string field, string error) => app.MapPost(route, async (HttpRequest req) =>
        {
            var body = await Body(req);
            var value = body?[field] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
            return value is null
                ? Results.Json(new { error = $"Feld {field} fehlt." }, statusCode: 400)
                : Results.Json(new { error = string.Format(error, value) }, statusCode: 403);
        });
    }

    static async Task<JsonObject?> Body(HttpRequest req)
    {
        try { return JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
