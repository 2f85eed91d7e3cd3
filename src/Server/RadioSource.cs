using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace MultiRoomPlayer.Server;

/// <summary>
/// Ein Internetradio-Stream als 44,1 kHz-Stereo-PCM (s16le). Ein eigener Thread verbindet, folgt
/// .m3u/.pls-Listen, liest die ICY-Titel mit und dekodiert (MP3 selbst, alles andere mit ffmpeg)
/// in einen Puffer; Read blockiert nie. State: connecting, buffering, playing, reconnecting,
/// error (mit Error) oder stopped.
/// </summary>
internal sealed class RadioSource : IDisposable
{
    const int BytesPerSecond = 44100 * 4;
    const int Prebuffer = BytesPerSecond / 2;
    static readonly TimeSpan Stall = TimeSpan.FromSeconds(15);
    static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(10),
        // Old SHOUTcast servers answer "ICY 200 OK", which HttpClient refuses; the connection
        // rewrites that status line into HTTP/1.0.
        ConnectCallback = async (ctx, ct) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try { await socket.ConnectAsync(ctx.DnsEndPoint, ct); return new IcyStatusLine(new NetworkStream(socket, true)); }
            catch { socket.Dispose(); throw; }
        },
    }) { Timeout = Timeout.InfiniteTimeSpan };

    readonly string _url;
    readonly CancellationTokenSource _stop = new();
    readonly byte[] _ring = new byte[BytesPerSecond * 5];
    int _head, _count;
    bool _buffering = true, _heard, _heardEver;
    volatile string _phase = "connecting";
    volatile string? _final, _error, _title;

    public RadioSource(string url)
    {
        _url = url;
        new Thread(Run) { IsBackground = true, Name = "Radio-Empfang" }.Start();
    }

    public string State => _final ?? (_buffering ? _phase : "playing");
    public string? Error => _error;
    public string? Title => _title;

    /// <summary>Gibt immer volle Blöcke (Stille, solange der Puffer lädt); 0 erst am Ende.</summary>
    public int Read(byte[] buffer)
    {
        var want = buffer.Length & ~3;
        lock (_ring)
        {
            var ended = _final != null;
            if (ended && _count == 0) return 0;
            var n = ended || !_buffering ? Math.Min(want, _count) : 0;
            for (var done = 0; done < n;)
            {
                var k = Math.Min(n - done, _ring.Length - _head);
                Buffer.BlockCopy(_ring, _head, buffer, done, k);
                _head = (_head + k) % _ring.Length; _count -= k; done += k;
            }
            Monitor.PulseAll(_ring);
            if (ended) return n;
            // An underrun waits for a refill of the prebuffer instead of stuttering block by block.
            if (n < want) { _buffering = true; Array.Clear(buffer, n, want - n); }
            return want;
        }
    }

    void Run()
    {
        var tries = 0;
        while (true)
        {
            string why;
            _heard = false;
            try
            {
                // A finite file (it has a length) that was read to its end is done, not dropped.
                if (Receive()) { End("stopped", null); return; }
                why = "Sender hat die Verbindung beendet";
            }
            catch (Exception e) when (!_stop.IsCancellationRequested)
            {
                why = e switch
                {
                    OperationCanceledException => "Sender antwortet nicht",
                    HttpRequestException => "Keine Verbindung: " + e.Message,
                    _ => e.Message,
                };
            }
            catch { End("stopped", null); return; }
            if (_stop.IsCancellationRequested) { End("stopped", null); return; }
            // Only a stream that has played is tried again; a station that never sent sound fails at once.
            if (_heard) tries = 0;
            else if (!_heardEver || ++tries > 3) { Engine.Log($"Radio {_url}: {why}"); End("error", why); return; }
            Engine.Log($"Radio {_url}: {why}, neuer Versuch");
            _phase = "reconnecting";
            if (_stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1 + tries))) { End("stopped", null); return; }
        }
    }

    /// <returns>true, wenn ein Stream mit Länge ganz gelesen wurde.</returns>
    bool Receive()
    {
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        var url = new Uri(_url);
        HttpResponseMessage resp;
        for (var hop = 0; ; hop++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("Icy-MetaData", "1");
            timer.CancelAfter(Stall);
            resp = Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timer.Token).GetAwaiter().GetResult();
            timer.CancelAfter(Timeout.InfiniteTimeSpan);
            if (!resp.IsSuccessStatusCode)
            {
                resp.Dispose();
                throw new IOException($"Sender antwortet mit {(int)resp.StatusCode} {resp.ReasonPhrase}");
            }
            var type = resp.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
            var ext = Path.GetExtension(url.AbsolutePath).ToLowerInvariant();
            if (!(type.Contains("mpegurl") || type.Contains("scpls") || !type.StartsWith("audio/") && ext is ".m3u" or ".m3u8" or ".pls"))
                break;
            string text;
            timer.CancelAfter(Stall);
            using (resp) text = resp.Content.ReadAsStringAsync(timer.Token).GetAwaiter().GetResult();
            if (text.Contains("#EXT-X-")) throw new IOException("HLS-Streams werden nicht unterstützt");
            url = hop < 3 && PlaylistEntry(text, url) is { } next ? next : throw new IOException("Senderliste ohne Stream-Adresse");
        }
        using (resp)
        {
            _phase = "buffering";
            var media = resp.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
            var metaint = resp.Headers.TryGetValues("icy-metaint", out var v) && int.TryParse(v.FirstOrDefault(), out var m) ? m : 0;
            using var icy = new IcyStream(resp.Content.ReadAsStream(), metaint, timer, t => _title = t);
            var mp3 = media is "audio/mpeg" or "audio/mp3" or "audio/mpeg3" or "audio/x-mpeg"
                || media is "" or "application/octet-stream" && url.AbsolutePath.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);
            using var ffmpeg = mp3 ? null : new FfmpegStreamDecoder(icy);
            using var mpeg = mp3 ? new Mp3Stream(icy) : null;
            Func<byte[], int> read = mp3 ? mpeg!.Read : ffmpeg!.Read;
            var block = new byte[4608];
            while (!_stop.IsCancellationRequested && read(block) is > 0 and var n)
            {
                Put(block, n);
                _heard = _heardEver = true;
            }
            if (!_heard && !_stop.IsCancellationRequested)
                throw new IOException(ffmpeg?.Error is { } why ? "Stream nicht lesbar: " + why : "Stream enthält keinen lesbaren Ton");
            if (ffmpeg?.Error is { } err && !_stop.IsCancellationRequested) throw new IOException(err);
            // Content-Length counts the ICY metadata blocks too.
            return resp.Content.Headers.ContentLength is { } len && icy.Raw >= len;
        }
    }

    /// <summary>Erster Eintrag einer .m3u- oder .pls-Liste (FileN=...), relativ zur Liste aufgelöst.</summary>
    static Uri? PlaylistEntry(string text, Uri list)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('[')) continue;
            var eq = line.IndexOf('=');
            var scheme = line.IndexOf("://", StringComparison.Ordinal);
            // Key=value lines of a .pls: only FileN names a stream (Title1=, Length1= do not).
            if (eq > 0 && (scheme < 0 || eq < scheme))
            {
                if (!line.StartsWith("File", StringComparison.OrdinalIgnoreCase)) continue;
                line = line[(eq + 1)..].Trim();
            }
            if (Uri.TryCreate(list, line, out var u) && u.Scheme is "http" or "https") return u;
        }
        return null;
    }

    void Put(byte[] data, int n)
    {
        lock (_ring)
        {
            for (var off = 0; n > 0;)
            {
                // A full buffer holds the decoder back, and with it the download: the stream is
                // read at the pace the speakers play.
                while (_count == _ring.Length && !_stop.IsCancellationRequested) Monitor.Wait(_ring, 200);
                if (_stop.IsCancellationRequested) return;
                var at = (_head + _count) % _ring.Length;
                var k = Math.Min(n, Math.Min(_ring.Length - _count, _ring.Length - at));
                Buffer.BlockCopy(data, off, _ring, at, k);
                _count += k; off += k; n -= k;
            }
            if (_count >= Prebuffer) _buffering = false;
        }
    }

    void End(string state, string? error)
    {
        lock (_ring)
        {
            if (_final != null) return;
            _error = error;
            _final = state;
            Monitor.PulseAll(_ring);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        End("stopped", null);
    }

    /// <summary>
    /// Audio bytes of the stream without the ICY metadata blocks (length byte × 16 after every
    /// metaint bytes); StreamTitle goes to the callback. A read that waits longer than Stall
    /// fails, so a silent server counts as a dropped connection. Position counts the audio
    /// bytes (NLayer reads it on a live stream).
    /// </summary>
    sealed class IcyStream(Stream inner, int metaint, CancellationTokenSource timer, Action<string?> title) : Stream
    {
        int _left = metaint;
        long _pos;

        /// <summary>All bytes read from the response, metadata included.</summary>
        public long Raw { get; private set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0) return 0;
            if (metaint > 0 && _left == 0)
            {
                if (!Meta()) return 0;
                _left = metaint;
            }
            var n = Inner(buffer, offset, metaint > 0 ? Math.Min(count, _left) : count);
            _left -= n; _pos += n;
            return n;
        }

        int Inner(byte[] buffer, int offset, int count)
        {
            timer.CancelAfter(Stall);
            try { var n = inner.ReadAsync(buffer.AsMemory(offset, count), timer.Token).AsTask().GetAwaiter().GetResult(); Raw += n; return n; }
            catch (OperationCanceledException) { throw new IOException("Sender sendet nichts mehr"); }
            // The timer runs only while a read waits: a full buffer that holds the decoder back is no stall.
            finally { timer.CancelAfter(Timeout.InfiniteTimeSpan); }
        }

        bool Meta()
        {
            var one = new byte[1];
            if (Inner(one, 0, 1) == 0) return false;
            var meta = new byte[one[0] * 16];
            for (var got = 0; got < meta.Length;)
                if (Inner(meta, got, meta.Length - got) is > 0 and var k) got += k; else return false;
            if (meta.Length == 0) return true;                 // unchanged title
            var text = meta.AsSpan().TrimEnd((byte)0);
            string s;
            // Mostly UTF-8; older servers send Latin-1.
            try { s = new UTF8Encoding(false, true).GetString(text); } catch (DecoderFallbackException) { s = Encoding.Latin1.GetString(text); }
            var start = s.IndexOf("StreamTitle='", StringComparison.Ordinal);
            if (start < 0) return true;
            start += 13;
            var end = s.IndexOf("';", start, StringComparison.Ordinal);
            if (end < 0) end = s.LastIndexOf('\'') is var q && q >= start ? q : s.Length;
            title(s[start..end].Trim() is { Length: > 0 } t ? t : null);
            return true;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _pos; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>Makes an "ICY 200 OK" status line at the start of a response read as "HTTP/1.0 200 OK".</summary>
    sealed class IcyStatusLine(Stream inner) : Stream
    {
        byte[]? _head;
        int _at;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_head is null)
            {
                var first = new byte[4];
                var n = 0;
                while (n < 4 && await inner.ReadAsync(first.AsMemory(n), ct) is > 0 and var r) n += r;
                _head = n == 4 && first.AsSpan().SequenceEqual("ICY "u8) ? "HTTP/1.0 "u8.ToArray() : first[..n];
            }
            if (_at < _head.Length)
            {
                var k = Math.Min(buffer.Length, _head.Length - _at);
                _head.AsSpan(_at, k).CopyTo(buffer.Span);
                _at += k;
                return k;
            }
            return await inner.ReadAsync(buffer, ct);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) => inner.WriteAsync(buffer, ct);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => inner.WriteAsync(buffer, offset, count, ct);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
