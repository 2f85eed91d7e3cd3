using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MultiRoomPlayer.AirPlay;

namespace MultiRoomPlayer.Server;

/// <summary>Wohin ein AirPlay-Empfänger den dekodierten Ton gibt (44,1 kHz, s16le, Stereo).</summary>
internal interface IAirPlaySink
{
    void Write(ReadOnlySpan<byte> pcm);
    void Title(string? title, string? artist);
    void Cover(byte[] data, string mime);
    /// <summary>Der Sender hat aufgehört (TEARDOWN oder Verbindung zu).</summary>
    void End();
}

/// <summary>Ein verbundener Sender: sein Name, der Weg (AirPlay 1 oder 2) und wie man ihn beendet.</summary>
internal sealed record AirPlaySender(string Name, string Protocol, Action Stop);

/// <summary>
/// Ein AirPlay-Empfänger: AirPlay 1 (RAOP: ANNOUNCE, SETUP, RECORD, ALAC über RTP) und, wenn
/// eingeschaltet, AirPlay 2 in der Form, die der eigene Sender spricht (transientes Pair-Setup
/// mit Code 3939, danach verschlüsseltes RTSP, SETUP als binäre Property-List, verschlüsselter Ton).
/// Beide Wege laufen über denselben TCP-Port. Jede Verbindung ist eine Sitzung; ab RECORD geht der
/// dekodierte Ton an die Senke, die <c>open</c> liefert (null lehnt ab).
/// </summary>
internal sealed class AirPlayReceiver : IDisposable
{
    /// <summary>Ob sich die Empfänger der Zonen gerade auch als AirPlay 2 ankündigen.</summary>
    public static bool AnnounceAirPlay2 { get; set; }

    private readonly List<TcpListener> _listeners = [];
    private readonly Func<AirPlaySender, IAirPlaySink?> _open;
    private readonly Action<string> _log;
    private readonly List<MdnsResponder> _mdns = [];
    private readonly List<TcpClient> _clients = [];
    private volatile bool _closed;

    public string Name { get; }
    public bool AirPlay2 { get; }
    public int Port { get; }
    /// <summary>Wie eine MAC-Adresse; Teil der angekündigten Namen.</summary>
    public string DeviceId { get; } = "02:" + string.Join(":", RandomNumberGenerator.GetBytes(5).Select(b => b.ToString("X2")));
    /// <summary>Zuletzt gesetzte Lautstärke in dB (-30..0, -144 stumm).</summary>
    public double? Volume { get; private set; }
    public event Action<double>? VolumeChanged;
    /// <summary>Der Sender, der gerade spielt.</summary>
    public AirPlaySender? Playing { get; private set; }
    /// <summary>Die Instanznamen, unter denen er angekündigt ist.</summary>
    public List<string> Instances { get; } = [];

    /// <summary>Hört auf den angegebenen Adressen, alle mit demselben Port (0: ein freier).</summary>
    public AirPlayReceiver(string name, IPAddress[] addresses, int port, bool airplay2,
        Func<AirPlaySender, IAirPlaySink?> open, Action<string> log)
    {
        Name = name;
        AirPlay2 = airplay2;
        _open = open;
        _log = log;
        string id = DeviceId.Replace(":", "");
        // Instances[0] is always "id@Name", the _raop instance, and Announce relies on this order.
        Instances.Add(id + "@" + Name);
        if (airplay2) Instances.Add(Name);
        try
        {
            foreach (var address in addresses)
            {
                var listener = new TcpListener(address, port);
                _listeners.Add(listener);
                listener.Start();
                // With port 0 the first listener gets a free port, and every further address binds
                // that same port, so Port is one value for all of them.
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(() => Accept(listener)) { IsBackground = true, Name = "AirPlay-Empfänger" }.Start();
            }
        }
        catch { Dispose(); throw; }
        Port = port;
    }

    /// <summary>Kündigt den Empfänger per mDNS an: _raop._tcp als "MAC@Name", mit AirPlay 2 auch _airplay._tcp.</summary>
    public void Announce()
    {
        // Characters other than letters, digits and hyphens become hyphens, and the last six hex
        // digits of the device id are appended. "Kitchen 1" gives "Kitchen-1-" plus six digits.
        string host = Regex.Replace(Name, "[^A-Za-z0-9-]", "-") + "-" + DeviceId.Replace(":", "")[6..];
        _mdns.Add(new MdnsResponder(Instances[0], "_raop._tcp", host, Port, () =>
            ["txtvers=1", "ch=2", "cn=0,1", "et=0,1", "sv=false", "da=true", "sr=44100", "ss=16",
             "pw=false", "vn=65537", "tp=UDP", "md=0,1,2", "am=MultiRoomPlayer"], _log));
        if (!AirPlay2) return;
        _mdns.Add(new MdnsResponder(Name, "_airplay._tcp", host, Port, () =>
            [$"deviceid={DeviceId}", $"features=0x{Features & 0xFFFFFFFF:X},0x{Features >> 32:X}",
             "model=MultiRoomPlayer", "srcvers=366.0", "flags=0x4"], _log));
    }

    // Audio (Bit 9) und AirPlay 2 mit transientem Pairing (Bits 38, 46, 48); kein PTP (Bit 41).
    private long Features => (1L << 9) | (AirPlay2 ? (1L << 38) | (1L << 46) | (1L << 48) : 0);

    private void Accept(TcpListener listener)
    {
        while (!_closed)
        {
            try
            {
                var tcp = listener.AcceptTcpClient();
                // Tracked so that Dispose can close sessions that are still open.
                lock (_clients) _clients.Add(tcp);
                new Thread(() => Serve(tcp)) { IsBackground = true, Name = "AirPlay-Sitzung" }.Start();
            }
            catch { if (_closed) break; }
        }
    }

    /// <summary>Eine Verbindung: Anfragen lesen und beantworten, bis der Sender geht.</summary>
    private void Serve(TcpClient tcp)
    {
        Session? s = null;
        try
        {
            // Auch ein Empfänger, der zwischen Accept und hier abgebaut wurde, endet nur hier.
            using var c = new Connection(tcp);
            s = new Session(this, c, ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address.MapToIPv4());
            while (!_closed && c.Read() is { } r)
                s.Handle(r);
        }
        catch (Exception e)
        {
            // Was ein Sender schickt, darf den Empfänger nicht beenden.
            if (!_closed) _log($"AirPlay-Empfänger {Name}: {e.Message}");
        }
        finally
        {
            // This also runs when the sender simply drops the connection, so the sink still gets
            // End.
            s?.Dispose();
            lock (_clients) _clients.Remove(tcp);
        }
    }

    private sealed record Request(string Method, string Uri, string Version, Dictionary<string, string> Headers, byte[] Body)
    {
        public string? Header(string name) => Headers.GetValueOrDefault(name.ToLowerInvariant());
    }

    /// <summary>Der Zustand einer Verbindung: Kopplung, Format, UDP-Ports, Senke.</summary>
    private sealed class Session(AirPlayReceiver r, Connection c, IPAddress peer) : IDisposable
    {
        private SrpServer? _srp;
        // Ohne ANNOUNCE (AirPlay 2): 352 Frames je Paket, wie der Sender sie schickt.
        private int[] _fmtp = [352];
        private byte[]? _shk;
        private string _sender = "AirPlay (" + peer + ")";
        private UdpClient? _data, _control;
        private IAirPlaySink? _sink;
        private readonly object _lock = new();

        public void Handle(Request q)
        {
            int cseq = int.TryParse(q.Header("CSeq"), out int n) ? n : 0;
            void Reply(int status, string text, byte[]? body = null, string? type = null,
                Dictionary<string, string>? headers = null) =>
                c.Write(status, text, q.Version, cseq, body, type, headers);
            void Plist(object o) => Reply(200, "OK", BPlist.Write(o), "application/x-apple-binary-plist");

            // Cases are tried in order. The guarded pair-setup, plist SETUP and RECORD cases must
            // stay above their unguarded forms.
            switch (q.Method, q.Uri)
            {
                case ("GET", "/info"):
                    Plist(new Dictionary<string, object>
                    {
                        ["name"] = r.Name, ["deviceID"] = r.DeviceId, ["features"] = r.Features,
                        ["model"] = "MultiRoomPlayer", ["manufacturer"] = "MultiRoomPlayer", ["sourceVersion"] = "366.0",
                    });
                    break;
                case ("POST", "/pair-setup") when r.AirPlay2:
                    PairSetup(q, Reply);
                    break;
                case ("POST", "/pair-setup"):
                    Reply(404, "Not Found");
                    break;
                case ("OPTIONS", _):
                    Reply(200, "OK", headers: new() { ["Public"] = "ANNOUNCE, SETUP, RECORD, PAUSE, FLUSH, TEARDOWN, OPTIONS, GET_PARAMETER, SET_PARAMETER, POST, GET" });
                    break;
                case ("ANNOUNCE", _):
                    var sdp = Encoding.UTF8.GetString(q.Body);
                    // Den AES-Schlüssel könnte nur der private Schlüssel der AirPort öffnen: 415 lässt
                    // den Sender unverschlüsselt wiederholen.
                    if (sdp.Contains("a=rsaaeskey:")) { Reply(415, "Unsupported Media Type"); break; }
                    var fmtp = sdp.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("a=fmtp:"));
                    if (!sdp.Contains("AppleLossless") || fmtp == null) { Reply(415, "Unsupported Media Type"); break; }
                    // For "a=fmtp:96 352 0 16 ..." the first token is dropped, leaving 352, 0, 16
                    // and so on. A token that is not a number becomes 0.
                    _fmtp = fmtp.Split(' ').Skip(1).Select(v => int.TryParse(v, out int x) ? x : 0).ToArray();
                    Reply(200, "OK");
                    break;
                case ("SETUP", _) when q.Header("Content-Type") == "application/x-apple-binary-plist":
                    var setup = BPlist.Read(q.Body) as Dictionary<string, object?>;
                    if (setup?.GetValueOrDefault("name") is string name) _sender = name;
                    // A SETUP without streams gets an empty dictionary and opens no ports.
                    if ((setup?.GetValueOrDefault("streams") as List<object?>)?.FirstOrDefault() is not Dictionary<string, object?> stream)
                    {
                        // Sitzung: keine Ereignis- und keine Zeitabfragen nötig.
                        Plist(new Dictionary<string, object>());
                        break;
                    }
                    // A stream without shk leaves the session on the plaintext path, and RECORD
                    // labels it AirPlay 1.
                    _shk = stream.GetValueOrDefault("shk") as byte[];
                    OpenUdp();
                    Plist(new Dictionary<string, object>
                    {
                        ["streams"] = new List<object>
                        {
                            new Dictionary<string, object> { ["type"] = 96, ["dataPort"] = Port(_data!), ["controlPort"] = Port(_control!) },
                        },
                    });
                    break;
                case ("SETUP", _):
                    OpenUdp();
                    Reply(200, "OK", headers: new()
                    {
                        ["Transport"] = $"RTP/AVP/UDP;unicast;mode=record;server_port={Port(_data!)};control_port={Port(_control!)};timing_port={Port(_control!)}",
                        ["Session"] = "1",
                    });
                    break;
                case ("RECORD", _) when _sink != null:
                    // Ein weiteres RECORD derselben Sitzung spielt weiter: neu öffnen beendete den
                    // eigenen Eingang und damit diese Verbindung.
                    Reply(200, "OK", headers: new() { ["Audio-Latency"] = "11025" });
                    break;
                case ("RECORD", _):
                    // The lock orders this against Dispose and the metadata writes, which read
                    // _sink under the same lock.
                    lock (_lock)
                    {
                        // Stop is this connection's Close. Dispose compares against it to tell
                        // whether this session is the one playing.
                        var who = new AirPlaySender(_sender, _shk != null ? "AirPlay 2" : "AirPlay 1", c.Close);
                        _sink = r._open(who);
                        // Playing changes only when the sink accepted the sender.
                        if (_sink != null) r.Playing = who;
                    }
                    if (_sink == null) { Reply(453, "Not Enough Bandwidth"); break; }
                    r._log($"AirPlay-Empfänger {r.Name}: {r.Playing!.Protocol} von {_sender}");
                    Reply(200, "OK", headers: new() { ["Audio-Latency"] = "11025" });
                    break;
                case ("SET_PARAMETER", _):
                    SetParameter(q.Header("Content-Type") ?? "", q.Body);
                    Reply(200, "OK");
                    break;
                case ("GET_PARAMETER", _):
                    // Until a SET_PARAMETER arrives, the reported volume is 0.
                    Reply(200, "OK", Encoding.ASCII.GetBytes($"volume: {(r.Volume ?? 0).ToString("F6", CultureInfo.InvariantCulture)}\r\n"), "text/parameters");
                    break;
                case ("TEARDOWN", _):
                    Reply(200, "OK");
                    // Dispose runs again when the connection ends. The second call finds the sink
                    // and the sockets already cleared.
                    Dispose();
                    break;
                default:
                    // FLUSH, /feedback, /command und was sonst kommt: bestätigen.
                    Reply(200, "OK");
                    break;
            }
        }

        /// <summary>Transientes Pair-Setup (SRP-6a, Benutzer Pair-Setup, Code 3939), danach ist die Verbindung verschlüsselt.</summary>
        private void PairSetup(Request q, Action<int, string, byte[]?, string?, Dictionary<string, string>?> reply)
        {
            var tlv = Tlv8.Decode(q.Body);
            // A missing state counts as 0 and falls into the verify branch, which answers with an
            // error.
            int state = tlv.TryGetValue(Tlv8.State, out var st) && st.Length > 0 ? st[0] : 0;
            if (state == 1)
            {
                // Every M1 starts a fresh SRP exchange and discards an earlier one.
                _srp = new SrpServer("Pair-Setup", "3939");
                reply(200, "OK", Tlv8.Encode((Tlv8.State, [2]), (Tlv8.Salt, _srp.Salt), (Tlv8.PublicKey, _srp.PublicB)), "application/octet-stream", null);
                return;
            }
            var proof = _srp != null && tlv.TryGetValue(Tlv8.PublicKey, out var a) && tlv.TryGetValue(Tlv8.Proof, out var m1)
                ? _srp.Verify(a, m1) : null;
            // A missing key, a missing proof or a wrong code all give state 4 with error 2.
            if (proof == null)
            {
                reply(200, "OK", Tlv8.Encode((Tlv8.State, [4]), (Tlv8.Error, [2])), "application/octet-stream", null);
                return;
            }
            reply(200, "OK", Tlv8.Encode((Tlv8.State, [4]), (Tlv8.Proof, proof)), "application/octet-stream", null);
            // Der Sender schreibt mit dem Write-Schlüssel, also liest der Empfänger damit.
            c.Encrypt(HapCrypto.Hkdf(_srp!.SessionKey, "Control-Salt", "Control-Write-Encryption-Key"),
                HapCrypto.Hkdf(_srp.SessionKey, "Control-Salt", "Control-Read-Encryption-Key"));
        }

        private void SetParameter(string type, byte[] body)
        {
            if (type.StartsWith("text/parameters"))
            {
                foreach (var line in Encoding.ASCII.GetString(body).Split('\n'))
                {
                    // Only the first colon splits, so a value may itself contain colons.
                    var kv = line.Split(':', 2);
                    if (kv.Length == 2 && kv[0].Trim() == "volume"
                        && double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double db))
                    {
                        r.Volume = db;
                        r.VolumeChanged?.Invoke(db);
                    }
                }
            }
            else if (type.StartsWith("image/") && body.Length > 0)
                lock (_lock) _sink?.Cover(body, type);
            else if (type == "application/x-dmap-tagged")
            {
                var tags = Dmap(body);
                lock (_lock) _sink?.Title(tags.GetValueOrDefault("minm"), tags.GetValueOrDefault("asar"));
            }
        }

        /// <summary>DMAP-Metadaten: 4 Zeichen Kennung, 4 Byte Länge; "mlit" enthält die Einträge.</summary>
        private static Dictionary<string, string> Dmap(byte[] d)
        {
            var tags = new Dictionary<string, string>();
            for (int p = 0; p + 8 <= d.Length;)
            {
                string tag = Encoding.ASCII.GetString(d, p, 4);
                int len = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(p + 4));
                // A negative or overrunning length stops parsing and keeps the tags read so far.
                if (len < 0 || p + 8 + len > d.Length) break;
                // mlit is a container, so the loop steps into its content instead of over it.
                if (tag == "mlit") { p += 8; continue; }
                // A repeated tag keeps its last value.
                tags[tag] = Encoding.UTF8.GetString(d, p + 8, len);
                p += 8 + len;
            }
            return tags;
        }

        private static int Port(UdpClient u) => ((IPEndPoint)u.Client.LocalEndPoint!).Port;

        private void OpenUdp()
        {
            // A second SETUP reuses the ports of the first.
            if (_data != null) return;
            // The UDP sockets are bound to the local address the TCP connection arrived on.
            var local = c.LocalAddress;
            _data = new UdpClient(new IPEndPoint(local, 0));
            _control = new UdpClient(new IPEndPoint(local, 0));
            // The thread keeps its own reference, so Dispose clearing _data does not affect it.
            // Disposing the socket makes Receive throw, and the thread ends.
            var data = _data;
            new Thread(() => Receive(data)) { IsBackground = true, Name = "AirPlay-Ton" }.Start();
        }

        /// <summary>RTP mit ALAC: AirPlay 2 verschlüsselt (ChaCha20-Poly1305 mit shk, Zähler am Ende), AirPlay 1 im Klartext.</summary>
        private void Receive(UdpClient udp)
        {
            AlacDecoder decoder;
            byte[] pcm;
            ChaCha20Poly1305? aead;
            try
            {
                // Built at the first SETUP from whatever ANNOUNCE left in _fmtp. A later ANNOUNCE
                // does not change a decoder that is already running.
                decoder = new AlacDecoder(_fmtp);
                // Two channels of 16 bits make 4 bytes per frame, so 352 frames need 1408 bytes.
                // checked turns an absurd frame length from a=fmtp into an exception, which is
                // caught below.
                pcm = new byte[checked(decoder.FrameLength * 4)];
                aead = _shk != null ? new ChaCha20Poly1305(_shk) : null;
            }
            catch (Exception e)
            {
                // Ein Format (a=fmtp) oder Schlüssel (shk), mit dem nichts geht, beendet die Sitzung, nicht den Server.
                r._log($"AirPlay-Empfänger {r.Name}: {e.Message}");
                c.Close();
                return;
            }
            using var cipher = aead;
            var from = new IPEndPoint(IPAddress.Any, 0);
            ushort? last = null;
            while (true)
            {
                byte[] p;
                try { p = udp.Receive(ref from); }
                catch { return; }
                // A packet shorter than an RTP header is ignored, and so is any payload type other
                // than 96, the type SETUP returns. The mask drops the marker bit.
                if (p.Length < 12 || (p[1] & 0x7f) != 0x60) continue;
                // Doppelte und verspätete Pakete fallen weg.
                ushort seq = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(2));
                // The signed 16-bit difference survives wraparound. After 65535, sequence 0 gives
                // +1 and is kept; 65530 after 5 gives -11 and is dropped.
                if (last is { } l && (short)(seq - l) <= 0) continue;
                last = seq;
                byte[] alac;
                if (cipher != null)
                {
                    // An encrypted packet is the 12-byte RTP header, the ciphertext, a 16-byte tag
                    // and 8 nonce bytes. A 1052-byte packet therefore carries 1016 bytes of ALAC.
                    int len = p.Length - 12 - 24;
                    if (len <= 0) continue;
                    var nonce = new byte[12];
                    // The nonce is four zero bytes followed by the packet's trailing eight bytes.
                    p.AsSpan(p.Length - 8).CopyTo(nonce.AsSpan(4));
                    alac = new byte[len];
                    // Header bytes 4 to 11 (timestamp and SSRC) are the associated data. A packet
                    // that fails authentication is skipped.
                    try { cipher.Decrypt(nonce, p.AsSpan(12, len), p.AsSpan(12 + len, 16), alac, p.AsSpan(4, 8)); }
                    catch (CryptographicException) { continue; }
                }
                else alac = p[12..];
                int frames;
                // Ein kaputtes Paket fällt weg, der Strom läuft weiter.
                try { frames = decoder.Decode(alac, alac.Length, pcm); }
                catch (Exception) { continue; }
                // Under the lock, so no write reaches a sink after End.
                lock (_lock) _sink?.Write(pcm.AsSpan(0, frames * 4));
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _sink?.End();
                _sink = null;
                // Delegates are equal when target and method match, so Playing is cleared only
                // when it came from this connection.
                if (r.Playing?.Stop == (Action)c.Close) r.Playing = null;
            }
            _data?.Dispose();
            _control?.Dispose();
            _data = _control = null;
        }
    }

    /// <summary>RTSP/HTTP über TCP; nach dem Pair-Setup in ChaCha20-Poly1305-Blöcken von höchstens 1024 Bytes.</summary>
    private sealed class Connection(TcpClient tcp) : IDisposable
    {
        private readonly NetworkStream _net = tcp.GetStream();
        private readonly List<byte> _plain = [];
        private byte[]? _readKey, _writeKey;
        private ulong _readCount, _writeCount;
        public IPAddress LocalAddress { get; } = ((IPEndPoint)tcp.Client.LocalEndPoint!).Address;

        public void Encrypt(byte[] readKey, byte[] writeKey) { _readKey = readKey; _writeKey = writeKey; }

        /// <summary>
        /// Also called from the Receive thread and through the sink's Stop while Serve reads.
        /// Errors from an already closed socket are ignored.
        /// </summary>
        public void Close() { try { tcp.Client.Shutdown(SocketShutdown.Both); } catch { } tcp.Close(); }

        private static byte[] Nonce(ulong n)
        {
            var b = new byte[12];
            // Four zero bytes, then the 64-bit block counter in little-endian order.
            BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(4), n);
            return b;
        }

        private void ReadExact(Span<byte> buf)
        {
            for (int got = 0, n; got < buf.Length; got += n)
                if ((n = _net.Read(buf[got..])) == 0) throw new EndOfStreamException();
        }

        private bool Fill()
        {
            if (_readKey == null)
            {
                var tmp = new byte[4096];
                int n = _net.Read(tmp);
                if (n == 0) return false;
                _plain.AddRange(tmp.AsSpan(0, n));
                return true;
            }
            var len = new byte[2];
            // End of stream between blocks is a normal close. In the middle of a block, ReadExact
            // throws.
            try { ReadExact(len); } catch (EndOfStreamException) { return false; }
            int l = BinaryPrimitives.ReadUInt16LittleEndian(len);
            // Checked before allocating, so a block never holds more than 1024 plaintext bytes.
            if (l > 1024) throw new InvalidDataException("Block zu groß");
            var frame = new byte[l + 16];
            ReadExact(frame);
            var plain = new byte[l];
            using var aead = new ChaCha20Poly1305(_readKey);
            // The two length bytes are the associated data, and each block uses the next counter
            // value. A tag that fails to verify ends the connection.
            aead.Decrypt(Nonce(_readCount++), frame.AsSpan(0, l), frame.AsSpan(l), plain, len);
            _plain.AddRange(plain);
            return true;
        }

        /// <summary>Die nächste Anfrage; null, wenn der Sender die Verbindung schließt.</summary>
        public Request? Read()
        {
            while (true)
            {
                var all = _plain.ToArray();
                int end = all.AsSpan().IndexOf("\r\n\r\n"u8);
                if (end >= 0)
                {
                    var head = Encoding.UTF8.GetString(all, 0, end).Split("\r\n");
                    var first = head[0].Split(' ');
                    if (first.Length < 3) throw new InvalidDataException("Ungültige Anfrage");
                    var headers = head.Skip(1).Select(h => h.Split(':', 2)).Where(kv => kv.Length == 2)
                        .GroupBy(kv => kv[0].Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.Last()[1].Trim());
                    // A missing or unreadable Content-Length means the request has no body.
                    int length = int.TryParse(headers.GetValueOrDefault("content-length"), out int cl) ? cl : 0;
                    if (all.Length >= end + 4 + length)
                    {
                        _plain.RemoveRange(0, end + 4 + length);
                        return new Request(first[0], first[1], first[2], headers, all.AsSpan(end + 4, length).ToArray());
                    }
                }
                // More than 1 MiB (1,048,576 bytes) without a complete request ends the connection
                // as if it were closed.
                if (_plain.Count > 1 << 20 || !Fill()) return null;
            }
        }

        /// <summary>Antwort in der Version der Anfrage: HTTP/1.1 für GET /info, sonst RTSP/1.0.</summary>
        public void Write(int status, string text, string version, int cseq, byte[]? body, string? type, Dictionary<string, string>? headers)
        {
            var sb = new StringBuilder($"{(version.StartsWith("HTTP") ? version : "RTSP/1.0")} {status} {text}\r\n");
            sb.Append($"CSeq: {cseq}\r\nServer: AirTunes/366.0\r\n");
            foreach (var (k, v) in headers ?? []) sb.Append($"{k}: {v}\r\n");
            if (type != null) sb.Append($"Content-Type: {type}\r\n");
            sb.Append($"Content-Length: {body?.Length ?? 0}\r\n\r\n");
            byte[] data = [.. Encoding.UTF8.GetBytes(sb.ToString()), .. body ?? []];
            if (_writeKey == null) { _net.Write(data); return; }
            using var aead = new ChaCha20Poly1305(_writeKey);
            var ms = new MemoryStream();
            // Header and body form one byte stream cut into blocks. 2500 bytes become 1024, 1024
            // and 452, each sent as length, ciphertext and 16-byte tag.
            for (int o = 0; o < data.Length; o += 1024)
            {
                int l = Math.Min(1024, data.Length - o);
                var len = new byte[2];
                BinaryPrimitives.WriteUInt16LittleEndian(len, (ushort)l);
                var enc = new byte[l];
                var tag = new byte[16];
                aead.Encrypt(Nonce(_writeCount++), data.AsSpan(o, l), enc, tag, len);
                ms.Write(len); ms.Write(enc); ms.Write(tag);
            }
            _net.Write(ms.ToArray());
        }

        public void Dispose() => tcp.Dispose();
    }

    public void Dispose()
    {
        // Set first, so Accept and Serve treat the exceptions from closing as shutdown and log
        // nothing.
        _closed = true;
        foreach (var m in _mdns) m.Dispose();
        foreach (var l in _listeners)
            try { l.Stop(); } catch { }
        lock (_clients)
            foreach (var c in _clients) c.Close();
    }
}
