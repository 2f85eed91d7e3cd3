// Stand-in for the public radio-browser directory (its JSON API: station search, by-uuid, click
// counter) and for the stream servers of its stations, none of which are reachable here. The
// stations come from stations.json; their streams loop small local audio files (made with ffmpeg
// when missing) at the station's bitrate, with ICY metadata. A station with "icy": true answers
// with the old SHOUTcast status line "ICY 200 OK"; "playlist" puts a .pls or .m3u in front of the
// stream; "dropAfter" hangs up after that many seconds; a station without "file" answers 404.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace RadioDirectory;

public sealed class Station
{
    public string Stationuuid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Country { get; set; } = "";
    public string Countrycode { get; set; } = "";
    public string Tags { get; set; } = "";
    public string Codec { get; set; } = "";
    public int Bitrate { get; set; }
    public int Votes { get; set; }
    public string Homepage { get; set; } = "";
    public string? Icon { get; set; }
    public string? File { get; set; }
    public bool Icy { get; set; }
    public string? Playlist { get; set; }
    public string[] Titles { get; set; } = [];
    /// <summary>Seconds after which the stream server hangs up on a listener (0: never), as a flaky station does.</summary>
    public int DropAfter { get; set; }
    public int Clickcount, Listeners;
}

public sealed class DirectoryServer : IAsyncDisposable
{
    const int MetaInt = 8192;
    readonly WebApplication _app;
    readonly TcpListener _streams;
    readonly CancellationTokenSource _stop = new();
    readonly string _audioDir;
    public List<Station> Stations { get; }
    /// <summary>The directory's address (what MRP_RADIO_DIRECTORY takes).</summary>
    public string BaseUrl { get; private set; } = "";
    /// <summary>Address of the stream server (http://ip:port); each station at /{uuid}.</summary>
    public string StreamUrl { get; }

    public static async Task Main(string[] args)
    {
        string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        await using var server = await Start(Arg("--ip", "127.0.0.1"), int.Parse(Arg("--port", "8090")), Arg("--audio", ""));
        Console.WriteLine($"directory {server.BaseUrl}, streams {server.StreamUrl}");
        var done = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, e => { e.Cancel = true; done.TrySetResult(); });
        await done.Task;
    }

    /// <summary>Starts the directory on ip:port (0: any free port) and the stream server on port + 1 (or any).</summary>
    public static async Task<DirectoryServer> Start(string ip = "127.0.0.1", int port = 0, string audioDir = "")
    {
        var server = new DirectoryServer(ip, port, audioDir);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Urls.First();
        _ = server.AcceptStreams();
        return server;
    }

    DirectoryServer(string ip, int port, string audioDir)
    {
        _audioDir = audioDir.Length > 0 ? audioDir : Path.Combine(Path.GetTempPath(), "radio-directory-audio");
        Directory.CreateDirectory(_audioDir);
        using (var json = Resource("stations.json")!)
            Stations = JsonSerializer.Deserialize<List<Station>>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        foreach (var file in Stations.Select(s => s.File).OfType<string>().Distinct()) MakeAudio(file);
        _streams = new TcpListener(IPAddress.Parse(ip), port == 0 ? 0 : port + 1);
        _streams.Start();
        StreamUrl = $"http://{ip}:{((IPEndPoint)_streams.LocalEndpoint).Port}";

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://{ip}:{port}");
        _app = builder.Build();
        _app.MapGet("/json/stations/search", (string? name, string? country, string? countrycode, string? tag,
            int? limit, int? offset, string? order, bool? reverse) =>
        {
            bool Has(string field, string? wanted) => string.IsNullOrEmpty(wanted) || field.Contains(wanted, StringComparison.OrdinalIgnoreCase);
            var hits = Stations.Where(s => Has(s.Name, name) && Has(s.Country, country)
                && (string.IsNullOrEmpty(countrycode) || s.Countrycode.Equals(countrycode, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(tag) || s.Tags.Split(',').Any(t => Has(t, tag))));
            Func<Station, object> key = order switch { "votes" => s => s.Votes, "clickcount" => s => s.Clickcount, _ => s => s.Name };
            hits = reverse == true ? hits.OrderByDescending(key) : hits.OrderBy(key);
            return hits.Skip(offset ?? 0).Take(limit ?? 100000).Select(Json).ToList();
        });
        _app.MapGet("/json/stations/byuuid/{uuids}", (string uuids) => ByUuid(uuids));
        _app.MapGet("/json/stations/byuuid", (string uuids) => ByUuid(uuids));
        _app.MapGet("/json/url/{uuid}", (string uuid) =>
        {
            if (Stations.FirstOrDefault(s => s.Stationuuid == uuid) is not { } s)
                return Results.Json(new { ok = false, message = "station not found" }, statusCode: 404);
            Interlocked.Increment(ref s.Clickcount);
            return Results.Json(new { ok = true, message = "retrieved station url", stationuuid = uuid, s.Name, url = Url(s) });
        });
        _app.MapGet("/icons/{file}", (string file) =>
            Resource(Path.GetFileName(file)) is { } png ? Results.Stream(png, "image/png") : Results.NotFound());
        _app.MapGet("/playlists/{uuid}.{kind}", (string uuid, string kind) =>
            Stations.FirstOrDefault(s => s.Stationuuid == uuid) is { } s && kind == s.Playlist
                ? Results.Text(kind == "pls"
                    ? $"[playlist]\nNumberOfEntries=1\nFile1={StreamUrl}/{uuid}\nTitle1={s.Name}\nLength1=-1\nVersion=2\n"
                    : $"#EXTM3U\n#EXTINF:-1,{s.Name}\n{StreamUrl}/{uuid}\n",
                    kind == "pls" ? "audio/x-scpls" : "audio/x-mpegurl")
                : Results.NotFound());
    }

    List<object> ByUuid(string uuids)
    {
        var wanted = uuids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return Stations.Where(s => wanted.Contains(s.Stationuuid)).Select(Json).ToList();
    }

    string Url(Station s) => s.Playlist != null ? $"{BaseUrl}/playlists/{s.Stationuuid}.{s.Playlist}" : $"{StreamUrl}/{s.Stationuuid}";

    object Json(Station s) => new
    {
        changeuuid = s.Stationuuid, stationuuid = s.Stationuuid, name = s.Name, url = Url(s), url_resolved = Url(s),
        homepage = s.Homepage, favicon = s.Icon != null ? $"{BaseUrl}/icons/{s.Icon}" : "", tags = s.Tags,
        country = s.Country, countrycode = s.Countrycode, codec = s.Codec, bitrate = s.Bitrate, votes = s.Votes,
        clickcount = s.Clickcount, lastcheckok = 1,
    };

    static Stream? Resource(string name) => typeof(DirectoryServer).Assembly.GetManifestResourceStream(name);

    /// <summary>Three seconds of tone in the file's format, when the audio folder lacks the file.</summary>
    void MakeAudio(string file)
    {
        var path = Path.Combine(_audioDir, file);
        if (System.IO.File.Exists(path)) return;
        // Without ID3 and Xing headers the file can be looped as one endless stream.
        var codec = Path.GetExtension(file) == ".aac" ? "-c:a aac -b:a 96k -f adts" : "-c:a libmp3lame -b:a 128k -id3v2_version 0 -write_xing 0 -f mp3";
        // Its own temporary name: runs side by side may share the folder.
        var tmp = $"{path}.{Guid.NewGuid():n}.tmp";
        using var p = Process.Start("ffmpeg", $"-y -loglevel error -f lavfi -i sine=frequency=440:duration=3 -ac 2 -ar 44100 {codec} \"{tmp}\"");
        p.WaitForExit();
        if (p.ExitCode != 0) throw new IOException("ffmpeg failed for " + file);
        System.IO.File.Move(tmp, path, true);
    }

    async Task AcceptStreams()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _streams.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Serve(client);
        }
    }

    /// <summary>One listener (a raw HTTP/1.0 server, as SHOUTcast is): GET /{uuid}, then the audio until the listener hangs up.</summary>
    async Task Serve(TcpClient client)
    {
        using var _ = client;
        var net = client.GetStream();
        try
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 8192 && await net.ReadAsync(one, _stop.Token) == 1)
                head.Append((char)one[0]);
            var lines = head.ToString().Split("\r\n");
            var path = lines[0].Split(' ').ElementAtOrDefault(1)?.TrimStart('/') ?? "";
            var wantsMeta = lines.Any(l => l.StartsWith("icy-metadata:", StringComparison.OrdinalIgnoreCase) && l.EndsWith("1"));
            var s = Stations.FirstOrDefault(x => x.Stationuuid == path);
            if (s?.File is null)
            {
                await net.WriteAsync("HTTP/1.0 404 Not Found\r\nContent-Type: text/plain\r\n\r\nno such stream\n"u8.ToArray(), _stop.Token);
                return;
            }
            Interlocked.Increment(ref s.Listeners);
            var type = s.File.EndsWith(".aac") ? "audio/aac" : "audio/mpeg";
            var header = $"{(s.Icy ? "ICY 200 OK" : "HTTP/1.0 200 OK")}\r\nContent-Type: {type}\r\nicy-name: {s.Name}\r\n" +
                         $"icy-br: {s.Bitrate}\r\n{(wantsMeta ? $"icy-metaint: {MetaInt}\r\n" : "")}\r\n";
            await net.WriteAsync(Encoding.UTF8.GetBytes(header), _stop.Token);
            await Pump(net, s, wantsMeta);
        }
        catch { }   // the listener hung up
    }

    /// <summary>Loops the file at the station's bitrate (the first two seconds at once, as real servers burst);
    /// every MetaInt bytes a metadata block with the title when it changed (the next title on each loop).</summary>
    async Task Pump(Stream net, Station s, bool meta)
    {
        var audio = await System.IO.File.ReadAllBytesAsync(Path.Combine(_audioDir, s.File!));
        var rate = Math.Max(1, s.Bitrate) * 125;
        var clock = Stopwatch.StartNew();
        long sent = 0;
        int pos = 0, loop = 0, untilMeta = MetaInt;
        string? lastTitle = null;
        while (!_stop.IsCancellationRequested && (s.DropAfter == 0 || clock.Elapsed.TotalSeconds < s.DropAfter))
        {
            var n = Math.Min(1024, audio.Length - pos);
            if (meta) n = Math.Min(n, untilMeta);
            await net.WriteAsync(audio.AsMemory(pos, n), _stop.Token);
            pos += n; sent += n; untilMeta -= n;
            if (pos == audio.Length) { pos = 0; loop++; }
            if (meta && untilMeta == 0)
            {
                var title = s.Titles.Length > 0 ? s.Titles[loop % s.Titles.Length] : "";
                var text = title == lastTitle ? [] : Encoding.UTF8.GetBytes($"StreamTitle='{title}';");
                lastTitle = title;
                var block = new byte[1 + (text.Length + 15) / 16 * 16];
                block[0] = (byte)((text.Length + 15) / 16);
                text.CopyTo(block, 1);
                await net.WriteAsync(block, _stop.Token);
                untilMeta = MetaInt;
            }
            var ahead = (sent - 2 * rate) * 1000 / rate - clock.ElapsedMilliseconds;
            if (ahead > 0) await Task.Delay((int)ahead, _stop.Token);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _streams.Stop();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
