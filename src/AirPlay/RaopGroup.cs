/*
 * Connects several RAOP receivers in parallel, keeps the live sessions in a locked list, and feeds
 * one PCM source to all of them. Open tries port 7000 first and falls back to a legacy port only
 * when the connection is refused. Hosts that fail are collected in Failed, unless none connect.
 * Stream sends each block to a snapshot of the sessions, drops sessions that throw, and paces
 * itself on the first remaining session. Add and Remove change the list under the same lock while
 * streaming continues.
 */
using System.Net.Sockets;

namespace MultiRoomPlayer.AirPlay;

/// <summary>
/// Mehrere RAOP-Lautsprecher als eine Gruppe mit gemeinsamer, fester Latenz.
/// Neu hinzugefügte Empfänger werden an die Zeit der laufenden Gruppe angehängt.
/// </summary>
internal sealed class RaopGroup : IDisposable
{
    /// <summary>
    /// Guarded by _lock; other methods iterate copies from Snapshot, so sends happen outside the
    /// lock.
    /// </summary>
    private readonly List<RaopSession> _sessions;
    private bool _disposed;

    public IReadOnlyList<string> Hosts
    {
        get
        {
            lock (_lock)
                return [.. _sessions.Select(s => s.Host)];
        }
    }

    public int Latency { get; }

    public List<string> Failed { get; } = [];

    private readonly object _lock = new();

    private RaopGroup(List<RaopSession> sessions, int latency)
    {
        _sessions = sessions;
        Latency = latency;
    }

    /// <summary>Verbindet alle Hosts parallel mit demselben Volume.</summary>
    public static RaopGroup Connect(IEnumerable<string> hosts, double volumePercent,
        Action<string>? log = null, int latency = RaopSession.DefaultLatency)
        => Connect(hosts.Select(h => (h, volumePercent)), log, latency);

    /// <summary>Verbindet Hosts mit je eigenem Volume (parallel). Fehlgeschlagene Hosts landen in Failed.</summary>
    public static RaopGroup Connect(IEnumerable<(string Host, double Volume)> devices,
        Action<string>? log = null, int latency = RaopSession.DefaultLatency)
    {
        var failed = new List<string>();
        // DistinctBy keeps only the first entry per host, so a repeated host with another volume
        // is ignored. AsParallel is unordered, so which session comes first, and so clocks the
        // group, can vary.
        var sessions = devices.DistinctBy(d => d.Host)
            .AsParallel()
            .Select(d =>
            {
                var (host, volume) = d;
                RaopSession? s = null;
                try
                {
                    s = Open(host, volume, log, latency);
                    return s;
                }
                catch (Exception ex)
                {
                    s?.Dispose();
                    // failed is shared by the parallel workers, hence the lock.
                    lock (failed) failed.Add($"{host}: {ex.Message}");
                    return null;
                }
            })
            .Where(s => s != null)
            .Select(s => s!)
            .ToList();

        // Two failed hosts give "Keine Verbindung – a: …; b: …"; an empty input gives the
        // no-speaker message instead.
        if (sessions.Count == 0)
            throw new IOException(failed.Count > 0
                ? "Keine Verbindung – " + string.Join("; ", failed)
                : "Kein Lautsprecher ausgewählt");

        var group = new RaopGroup(sessions, latency);
        group.Failed.AddRange(failed);
        return group;
    }

    private static RaopSession Open(string host, double volume, Action<string>? log, int latency)
    {
        // The host prefix keeps log lines from parallel connects apart.
        var l = log == null ? null : (Action<string>)(m => log($"{host}: {m}"));

        // A known legacy port skips the modern attempt; otherwise 7000 is tried and 5000 is the
        // fallback.
        var legacyPort = AirPlayDiscovery.LegacyPort(host);
        if (legacyPort == null)
        {
            RaopSession? modern = null;
            try
            {
                modern = new RaopSession(host, l, 7000, false, latency);
                modern.Start(volume);
                return modern;
            }
            catch (Exception ex) when (IsRefused(ex))
            {
                // Only a refused connection anywhere in the exception chain falls through to the
                // legacy attempt; other errors are rethrown below.
                modern?.Dispose();
                l?.Invoke("Port 7000 zu - versuche AirPlay 1");
            }
            catch
            {
                modern?.Dispose();
                throw;
            }
        }

        var legacy = new RaopSession(host, l, legacyPort ?? 5000, true, latency);
        try { legacy.Start(volume); return legacy; }
        catch { legacy.Dispose(); throw; }
    }

    private static bool IsRefused(Exception ex)
    {
        // Walks the InnerException chain because the socket error may arrive wrapped.
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is SocketException { SocketErrorCode: SocketError.ConnectionRefused }) return true;
        return false;
    }

    private List<RaopSession> Snapshot()
    {
        // Returns a copy so callers can iterate while other threads add or remove sessions.
        lock (_lock) return [.. _sessions];
    }

    public bool Contains(string host)
    {
        lock (_lock) return _sessions.Any(s => s.Host == host);
    }

    /// <summary>Stellt die Lautstärke eines einzelnen Empfängers ein.</summary>
    public void SetVolume(string host, double percent)
    {
        // Errors are swallowed so one silent receiver does not fail the caller.
        foreach (var s in Snapshot())
            if (s.Host == host)
                try { s.SetVolume(percent); } catch { /* Empfänger reagiert nicht */ }
    }

    /// <summary>
    /// Fügt einen Lautsprecher hinzu und schaltet ihn auf die Zeit der
    /// laufenden Gruppe. Der Strom läuft weiter.
    /// </summary>
    public void Add(string host, double volumePercent, Action<string>? log = null)
    {
        // Connecting happens outside the lock because it can be slow, so the checks inside repeat:
        // a host added meanwhile, or a disposed group, discards the new session.
        var s = Open(host, volumePercent, log, Latency);
        lock (_lock)
        {
            if (_disposed || _sessions.Any(x => x.Host == host)) { s.Dispose(); return; }
            // Joining the first session's timeline keeps the newcomer in sync with playback
            // already running.
            if (_sessions.Count > 0) s.AnchorTo(_sessions[0]); else s.Anchor();
            _sessions.Add(s);
        }
    }

    public void Remove(string host)
    {
        List<RaopSession> removed;
        lock (_lock)
        {
            removed = _sessions.Where(s => s.Host == host).ToList();
            _sessions.RemoveAll(s => s.Host == host);
        }
        // Disposed after the lock is released, so teardown does not block Stream or Add.
        foreach (var s in removed) s.Dispose();
    }

    /// <summary>
    /// Liest PCM-Blöcke und sendet jeden Block an alle Sitzungen, bei Bedarf
    /// durch den Equalizer des Empfängers. Ausgefallene Empfänger werden
    /// entfernt; getaktet wird nach der ersten Sitzung.
    /// </summary>
    public void Stream(Func<byte[], int> read, CancellationToken token)
    {
        // At 4 bytes per frame, 1408 bytes are 352 frames; n / 4 turns the byte count into frames.
        // scratch takes equalized output so pcm stays unchanged for the other sessions.
        var pcm = new byte[1408];
        var scratch = new byte[pcm.Length];

        // If any session lacks an anchor, all are re-anchored together to share one start point.
        lock (_lock)
            if (_sessions.Any(s => s.NeedsAnchor))
                foreach (var s in _sessions) s.Anchor();

        while (!token.IsCancellationRequested)
        {
            var n = read(pcm);
            // A read of zero or less ends streaming normally.
            if (n <= 0) break;

            foreach (var s in Snapshot())
            {
                try
                {
                    var eq = Equalizer.For(s.Host);
                    if (eq != null)
                    {
                        eq.Process(pcm, scratch, n / 4);
                        s.Send(scratch, n / 4);
                    }
                    else
                        s.Send(pcm, n / 4);
                }
                catch
                {
                    // The loop runs over a snapshot, so removing the failed session here is
                    // allowed and the rest keep playing.
                    lock (_lock) _sessions.Remove(s);
                    Failed.Add($"{s.Host}: Verbindung verloren");
                    s.Dispose();
                }
            }

            var sessions = Snapshot();
            if (sessions.Count == 0) throw new IOException("Verbindung zu allen Lautsprechern verloren");

            // Auf den nächsten Sendetermin der ersten Sitzung warten.
            var next = sessions[0];
            // Polls in 2 ms steps until the first session's next send time, checking cancellation
            // to exit promptly.
            while (next.Now < next.NextDue && !token.IsCancellationRequested)
                Thread.Sleep(2);
        }
    }

    public void Dispose()
    {
        List<RaopSession> sessions;
        lock (_lock)
        {
            _disposed = true;
            sessions = [.. _sessions];
            _sessions.Clear();
        }
        // _disposed was set first, so a concurrent Add discards its session rather than adding it
        // to the cleared list.
        Parallel.ForEach(sessions, s => s.Dispose());
    }
}
