/*
 * Fetches a device's /info property list over HTTP and keeps its feature bits, manufacturer and
 * model. Get looks up a concurrent cache keyed by host:port and, on a miss, calls Fetch
 * synchronously. Only non-null results are stored, so a failed device is queried again on the next
 * call. Two concurrent misses for the same key can both fetch, and the later write wins.
 */
using System.Collections.Concurrent;
using System.Net.Http;

namespace MultiRoomPlayer.AirPlay;

/// <summary>Fähigkeiten eines AirPlay-Geräts.</summary>
internal sealed record DeviceInfo(ulong Features, string? Manufacturer, string? Model)
{
    /// <summary>
    /// The client is shared by all calls. Its 2-second timeout limits how long Get blocks the
    /// calling thread.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };
    private static readonly ConcurrentDictionary<string, DeviceInfo> _cache = new();

    /// <summary>Fragt <c>/info</c> am Gerät ab (mit Cache).</summary>
    public static DeviceInfo? Get(string host, int port = 7000)
    {
        string key = $"{host}:{port}";
        if (_cache.TryGetValue(key, out var cached))
            return cached;
        var info = Fetch(host, port);
        if (info != null)
            _cache[key] = info; // nur Erfolge cachen
        return info;
    }

    private static DeviceInfo? Fetch(string host, int port)
    {
        try
        {
            // This blocks on the async request. Any exception, such as a timeout, a non-success
            // status or a parse error, is caught below and turned into null.
            var bytes = _http.GetByteArrayAsync($"http://{host}:{port}/info").GetAwaiter().GetResult();
            if (BPlist.Read(bytes) is not Dictionary<string, object?> d)
                return null;
            // BPlist returns integers as long, so features are reinterpreted as ulong: -1 becomes
            // all 64 bits set. A missing or non-integer value gives 0.
            return new DeviceInfo(
                d.GetValueOrDefault("features") is long f ? (ulong)f : 0,
                d.GetValueOrDefault("manufacturer") as string,
                d.GetValueOrDefault("model") as string);
        }
        catch { return null; }
    }
}
