/*
 * Wraps the station directory's JSON API behind one shared HttpClient: Search and ByUuid fetch
 * station lists through Stations, which parses each entry and records it in _known via Remember.
 * ByUuid and Icon fall back to or reuse those remembered stations, so a station seen once still
 * has its favicon address when the directory is unreachable. Logos are fetched once per uuid and
 * then kept in memory. Network failures are logged or ignored and become an empty list or null,
 * never an exception to the caller.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace MultiRoomPlayer.Server;

/// <summary>
/// Das öffentliche Senderverzeichnis radio-browser.info (JSON-API): Suche, Sender per uuid, Logos
/// und der Klick-Zähler. MRP_RADIO_DIRECTORY setzt eine andere Adresse (Spiegel, Stand-in).
/// </summary>
internal sealed class RadioBrowser
{
    /// <summary>
    /// Static, so every instance shares one client and its connection pool.
    /// </summary>
    static readonly HttpClient Http = NewClient();
    /// <summary>
    /// Any non-empty value of the environment variable replaces the default base; the trailing
    /// slash is trimmed so the paths appended later join with exactly one slash.
    /// </summary>
    readonly string _base = (Environment.GetEnvironmentVariable("MRP_RADIO_DIRECTORY") is { Length: > 0 } u
        ? u : "https://all.api.radio-browser.info").TrimEnd('/');
    // Sender, die schon einmal gesehen wurden: das Logo braucht die favicon-Adresse, Favoriten
    // und gespielte Sender stehen nicht unbedingt (noch) im Verzeichnis.
    readonly ConcurrentDictionary<string, RadioStation> _known = new();
    /// <summary>
    /// Only successful fetches are stored, so a failed logo is fetched again next time; entries are
    /// never removed.
    /// </summary>
    readonly ConcurrentDictionary<string, (byte[] Data, string Mime)> _icons = new();

    static HttpClient NewClient()
    {
        // The 15-second timeout applies to every request, the logo downloads from station servers
        // included.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The directory asks every client to name itself in the User-Agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"MultiRoomPlayer/{Licensing.Version}");
        return http;
    }

    public async Task<List<RadioStation>> Search(string query, string country, string tag, int limit)
    {
        // Null arguments become empty parameters; the limit is clamped, so 0 becomes 1 and 1000
        // becomes 500; results come ordered by votes, highest first, with broken stations hidden.
        var url = $"{_base}/json/stations/search?name={Uri.EscapeDataString(query ?? "")}" +
                  $"&country={Uri.EscapeDataString(country ?? "")}&tag={Uri.EscapeDataString(tag ?? "")}" +
                  $"&limit={Math.Clamp(limit, 1, 500)}&hidebroken=true&order=votes&reverse=true";
        try { return await Stations(url); }
        catch (Exception e)
        {
            Engine.Log("Radiosuche fehlgeschlagen: " + e.Message);
            return [];
        }
    }

    public async Task<RadioStation?> ByUuid(string uuid)
    {
        try
        {
            // An empty answer or an error both fall through to the remembered copy, which may also
            // be null.
            if ((await Stations($"{_base}/json/stations/byuuid/{Uri.EscapeDataString(uuid)}")).FirstOrDefault() is { } s)
                return s;
        }
        catch (Exception e) { Engine.Log("Radioverzeichnis nicht erreichbar: " + e.Message); }
        return _known.GetValueOrDefault(uuid);
    }

    /// <summary>Senderlogo (Bild und Typ), einmal geholt und dann aus dem Speicher; null ohne Logo.</summary>
    public async Task<(byte[] Data, string Mime)?> Icon(string uuid)
    {
        if (_icons.TryGetValue(uuid, out var hit)) return hit;
        // The remembered station is tried before the directory, which saves a request for stations
        // seen in a search.
        var station = _known.GetValueOrDefault(uuid) ?? await ByUuid(uuid);
        if (string.IsNullOrWhiteSpace(station?.Favicon)
            || !Uri.TryCreate(station.Favicon, UriKind.Absolute, out var url)) return null;
        try
        {
            using var resp = await Http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            var data = await resp.Content.ReadAsByteArrayAsync();
            // Many station servers send logos as octet-stream; the file ending names the type then.
            var mime = resp.Content.Headers.ContentType?.MediaType is { } m && m.StartsWith("image/") ? m
                : Path.GetExtension(url.AbsolutePath).ToLowerInvariant() switch
                {
                    ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif",
                    ".ico" => "image/x-icon", ".svg" => "image/svg+xml", ".webp" => "image/webp", _ => null,
                };
            // An unknown type or an empty body is not cached, so it is retried on the next call.
            if (mime is null || data.Length == 0) return null;
            _icons[uuid] = (data, mime);
            return (data, mime);
        }
        catch { return null; }
    }

    public void Remember(RadioStation station)
    {
        // Stations without a uuid are not remembered; a later copy of the same uuid replaces the
        // earlier one.
        if (station.Uuid.Length > 0) _known[station.Uuid] = station;
    }

    /// <summary>Meldet dem Verzeichnis, dass der Sender gehört wird (sein Beliebtheitszähler).</summary>
    public void Click(string uuid)
    {
        if (string.IsNullOrEmpty(uuid)) return;
        // Fire-and-forget: the caller does not wait, and the response and any error are discarded.
        _ = Task.Run(async () =>
        {
            try { using var _ = await Http.GetAsync($"{_base}/json/url/{Uri.EscapeDataString(uuid)}"); }
            catch { }
        });
    }

    async Task<List<RadioStation>> Stations(string url)
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
        var list = new List<RadioStation>();
        foreach (var j in doc.RootElement.EnumerateArray())
        {
            // Only non-empty string values count and they are trimmed, so whitespace alone yields
            // "" rather than null.
            string? Text(string name) => j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                && v.GetString() is { Length: > 0 } t ? t.Trim() : null;
            // A missing value, a non-number or a number outside int range yields 0.
            int Number(string name) => j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out var n) ? n : 0;
            var s = new RadioStation
            {
                Uuid = Text("stationuuid") ?? "",
                Name = Text("name") ?? "",
                Url = Text("url_resolved") ?? Text("url") ?? "",
                Favicon = Text("favicon"), Homepage = Text("homepage"),
                Country = Text("country"), CountryCode = Text("countrycode"),
                Tags = Text("tags"), Codec = Text("codec"),
                Bitrate = Number("bitrate"), Votes = Number("votes"),
            };
            Remember(s);
            list.Add(s);
        }
        return list;
    }
}
