/*
 * Acts as the HomeKit controller side of a bridge connection: the constructor opens the TCP
 * connection and starts a background reader, PairSetup stores the accessory's long-term key and
 * id, and PairVerify must then succeed on the same connection before Accessories, Read or Write
 * are used. Request writes one HTTP request and waits up to ten seconds for the next reply that
 * the reader hands over. The reader passes EVENT messages to NextEvent instead. Once pair-verify
 * has succeeded, Send and Fill wrap every message in length-prefixed ChaCha20-Poly1305 frames of
 * at most 1024 bytes. Each direction keeps its own counter for the nonces. The reader switches to
 * the read key only after it has taken the error-free reply to M3.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using MultiRoomPlayer.AirPlay;
using MultiRoomPlayer.Server;

namespace MultiRoomPlayer.Stubs;

/// <summary>
/// Stand-in for a HomeKit controller (the phone's Home app, a device not here). It pairs with a
/// bridge's setup code (pair-setup: SRP-6a, then the Ed25519 exchange), verifies (pair-verify:
/// X25519) and then speaks HTTP over the ChaCha20-Poly1305 session: /accessories,
/// /characteristics and the EVENT messages the bridge pushes.
/// </summary>
public sealed class HomeController : IDisposable
{
    /// <summary>The controller's long-term identity; kept so a later connection can verify again.</summary>
    public string Id { get; }
    public byte[] SecretKey { get; }
    /// <summary>The accessory's long-term key and id, learnt in pair-setup.</summary>
    public byte[]? AccessoryKey { get; private set; }
    public string? AccessoryId { get; private set; }
    /// <summary>The TLV error code of the last refused pairing step (2 = authentication, 6 = unavailable).</summary>
    public int LastError { get; private set; }

    readonly TcpClient _tcp;
    readonly NetworkStream _stream;
    readonly Channel<(string head, byte[] body)> _responses = Channel.CreateUnbounded<(string, byte[])>();
    readonly Channel<JsonElement> _events = Channel.CreateUnbounded<JsonElement>();
    byte[]? _writeKey, _readKey;
    ulong _writeCount, _readCount;
    readonly MemoryStream _in = new();

    public HomeController(string host, int port, string? id = null, byte[]? secretKey = null,
        byte[]? accessoryKey = null, string? accessoryId = null)
    {
        Id = id ?? Guid.NewGuid().ToString().ToUpperInvariant();
        SecretKey = secretKey ?? RandomNumberGenerator.GetBytes(32);
        AccessoryKey = accessoryKey;
        AccessoryId = accessoryId;
        _tcp = new TcpClient(host, port) { NoDelay = true };
        _stream = _tcp.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "HomeController" }.Start();
    }

    // ---------------------------------------------------------------- pairing

    /// <summary>Pair-setup M1..M6 with the eight-digit code (XXX-XX-XXX); false when refused.</summary>
    public bool PairSetup(string setupCode)
    {
        var m2 = Pairing("/pair-setup", (Tlv8.State, [1]), (Tlv8.Method, [0]));
        if (m2 is null) return false;
        var srp = new SrpClient("Pair-Setup", setupCode);
        srp.Process(m2[Tlv8.Salt], m2[Tlv8.PublicKey]);
        var m4 = Pairing("/pair-setup", (Tlv8.State, [3]), (Tlv8.PublicKey, srp.PublicA), (Tlv8.Proof, srp.ClientProof));
        if (m4 is null) return false;
        using (var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA512))
        {
            h.AppendData(srp.PublicA); h.AppendData(srp.ClientProof); h.AppendData(srp.SessionKey);
            if (!h.GetHashAndReset().AsSpan().SequenceEqual(m4[Tlv8.Proof])) throw new CryptographicException("accessory proof wrong");
        }
        var key = HapCrypto.Hkdf(srp.SessionKey, "Pair-Setup-Encrypt-Salt", "Pair-Setup-Encrypt-Info");
        var x = HapCrypto.Hkdf(srp.SessionKey, "Pair-Setup-Controller-Sign-Salt", "Pair-Setup-Controller-Sign-Info");
        var id = Encoding.UTF8.GetBytes(Id);
        var pub = HapCrypto.PublicKey(SecretKey);
        var sig = HapCrypto.Sign(SecretKey, [.. x, .. id, .. pub]);
        var sub = HapCrypto.Seal(key, "PS-Msg05", Tlv8.Encode((Tlv8.Identifier, id), (Tlv8.PublicKey, pub), (0x0A, sig)));
        var m6 = Pairing("/pair-setup", (Tlv8.State, [5]), (Tlv8.EncryptedData, sub));
        if (m6 is null) return false;
        var inner = Tlv8.Decode(HapCrypto.Open(key, "PS-Msg06", m6[Tlv8.EncryptedData]) ?? throw new CryptographicException("M6 does not open"));
        var ax = HapCrypto.Hkdf(srp.SessionKey, "Pair-Setup-Accessory-Sign-Salt", "Pair-Setup-Accessory-Sign-Info");
        if (!HapCrypto.Verify(inner[Tlv8.PublicKey], [.. ax, .. inner[Tlv8.Identifier], .. inner[Tlv8.PublicKey]], inner[0x0A]))
            throw new CryptographicException("accessory signature wrong");
        AccessoryKey = inner[Tlv8.PublicKey];
        AccessoryId = Encoding.UTF8.GetString(inner[Tlv8.Identifier]);
        return true;
    }

    /// <summary>Pair-verify M1..M4; afterwards every message on this connection is encrypted.</summary>
    public bool PairVerify()
    {
        var (secret, pub) = HapCrypto.NewCurveKey();
        var m2 = Pairing("/pair-verify", (Tlv8.State, [1]), (Tlv8.PublicKey, pub));
        if (m2 is null) return false;
        var peer = m2[Tlv8.PublicKey];
        var shared = HapCrypto.Agree(secret, peer) ?? throw new CryptographicException("no agreement");
        var key = HapCrypto.Hkdf(shared, "Pair-Verify-Encrypt-Salt", "Pair-Verify-Encrypt-Info");
        var inner = Tlv8.Decode(HapCrypto.Open(key, "PV-Msg02", m2[Tlv8.EncryptedData]) ?? throw new CryptographicException("M2 does not open"));
        if (AccessoryKey is null || Encoding.UTF8.GetString(inner[Tlv8.Identifier]) != AccessoryId
            || !HapCrypto.Verify(AccessoryKey, [.. peer, .. inner[Tlv8.Identifier], .. pub], inner[0x0A]))
            throw new CryptographicException("accessory not the paired one");
        var id = Encoding.UTF8.GetBytes(Id);
        var sig = HapCrypto.Sign(SecretKey, [.. pub, .. id, .. peer]);
        var m3 = HapCrypto.Seal(key, "PV-Msg03", Tlv8.Encode((Tlv8.Identifier, id), (0x0A, sig)));
        // Keys are set before the request goes out: the reply (M4) still comes in clear, every
        // later frame is encrypted, and the reader switches as soon as it has taken M4.
        var write = HapCrypto.Hkdf(shared, "Control-Salt", "Control-Write-Encryption-Key");
        var read = HapCrypto.Hkdf(shared, "Control-Salt", "Control-Read-Encryption-Key");
        _pendingRead = read;
        if (Pairing("/pair-verify", (Tlv8.State, [3]), (Tlv8.EncryptedData, m3)) is null) { _pendingRead = null; return false; }
        _writeKey = write;
        return true;
    }

    byte[]? _pendingRead;

    Dictionary<byte, byte[]>? Pairing(string path, params (byte, byte[])[] items)
    {
        var (status, body) = Request("POST", path, Tlv8.Encode(items), "application/pairing+tlv8");
        var tlv = Tlv8.Decode(body);
        if (status != 200 || tlv.TryGetValue(Tlv8.Error, out var e)) { LastError = tlv.TryGetValue(Tlv8.Error, out e) ? e[0] : -status; return null; }
        return tlv;
    }

    // ---------------------------------------------------------------- HAP over the session

    public JsonElement Accessories() => Json(Request("GET", "/accessories"));

    /// <summary>GET /characteristics?id=aid.iid,...: the rows, each with value or status.</summary>
    public JsonElement Read(params string[] ids) => Json(Request("GET", "/characteristics?id=" + string.Join(',', ids))).GetProperty("characteristics");

    /// <summary>PUT /characteristics with one value (or an event subscription); returns the HTTP status.</summary>
    public int Write(int aid, int iid, object? value = null, bool? events = null)
    {
        var row = new Dictionary<string, object?> { ["aid"] = aid, ["iid"] = iid };
        if (value is not null) row["value"] = value;
        if (events is not null) row["ev"] = events;
        return Request("PUT", "/characteristics", JsonSerializer.SerializeToUtf8Bytes(new { characteristics = new[] { row } }), "application/hap+json").status;
    }

    /// <summary>The next EVENT's characteristics, or null when none arrives in time or the bridge has hung up.</summary>
    public JsonElement? NextEvent(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try { return _events.Reader.ReadAsync(cts.Token).AsTask().GetAwaiter().GetResult(); }
        catch (Exception e) when (e is OperationCanceledException or ChannelClosedException) { return null; }
    }

    static JsonElement Json((int status, byte[] body) r) =>
        r.body.Length == 0 ? default : JsonDocument.Parse(r.body).RootElement.Clone();

    /// <summary>One HTTP/1.1 request; replies come back in order, events are sorted out by the reader.</summary>
    public (int status, byte[] body) Request(string method, string path, byte[]? body = null, string? type = null)
    {
        body ??= [];
        var head = $"{method} {path} HTTP/1.1\r\nHost: bridge\r\n" + (type is null ? "" : $"Content-Type: {type}\r\n") + $"Content-Length: {body.Length}\r\n\r\n";
        Send([.. Encoding.ASCII.GetBytes(head), .. body]);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var (h, b) = _responses.Reader.ReadAsync(cts.Token).AsTask().GetAwaiter().GetResult();
        return (int.Parse(h.Split(' ')[1]), b);
    }

    void Send(byte[] data)
    {
        lock (_stream)
        {
            if (_writeKey is null) { _stream.Write(data); return; }
            using var aead = new ChaCha20Poly1305(_writeKey);
            for (int o = 0; o < data.Length; o += 1024)
            {
                int n = Math.Min(1024, data.Length - o);
                byte[] len = [(byte)n, (byte)(n >> 8)];
                var nonce = new byte[12];
                BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), _writeCount++);
                var frame = new byte[n + 16];
                aead.Encrypt(nonce, data.AsSpan(o, n), frame.AsSpan(0, n), frame.AsSpan(n), len);
                _stream.Write(len); _stream.Write(frame);
            }
        }
    }

    void ReadLoop()
    {
        try
        {
            while (true)
            {
                var (head, body) = ReadMessage();
                if (head.StartsWith("EVENT/"))
                    _events.Writer.TryWrite(JsonDocument.Parse(body).RootElement.GetProperty("characteristics").Clone());
                else
                {
                    // The reply to pair-verify M3 is the last clear one when it carries no error.
                    if (_pendingRead is not null && !Tlv8.Decode(body).ContainsKey(Tlv8.Error)) _readKey = _pendingRead;
                    _pendingRead = null;
                    _responses.Writer.TryWrite((head, body));
                }
            }
        }
        catch { }
        finally { _responses.Writer.TryComplete(); _events.Writer.TryComplete(); }
    }

    (string head, byte[] body) ReadMessage()
    {
        while (true)
        {
            var buf = _in.ToArray();
            int end = buf.AsSpan().IndexOf("\r\n\r\n"u8);
            if (end >= 0)
            {
                var head = Encoding.ASCII.GetString(buf, 0, end);
                var length = head.Split("\r\n").Select(l => l.Split(':', 2))
                    .Where(p => p.Length == 2 && p[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    .Select(p => int.Parse(p[1])).FirstOrDefault();
                if (buf.Length >= end + 4 + length)
                {
                    _in.SetLength(0);
                    _in.Write(buf, end + 4 + length, buf.Length - end - 4 - length);
                    return (head, buf[(end + 4)..(end + 4 + length)]);
                }
            }
            Fill();
        }
    }

    void Fill()
    {
        if (_readKey is null)
        {
            var tmp = new byte[4096];
            int n = _stream.Read(tmp);
            if (n <= 0) throw new EndOfStreamException();
            _in.Write(tmp, 0, n);
            return;
        }
        var len = new byte[2];
        _stream.ReadExactly(len);
        int size = len[0] | len[1] << 8;
        var frame = new byte[size + 16];
        _stream.ReadExactly(frame);
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), _readCount++);
        var plain = new byte[size];
        using var aead = new ChaCha20Poly1305(_readKey);
        aead.Decrypt(nonce, frame.AsSpan(0, size), frame.AsSpan(size), plain, len);
        _in.Write(plain);
    }

    /// <summary>True while the bridge keeps the connection open.</summary>
    public bool Connected => !_responses.Reader.Completion.IsCompleted;

    public void Dispose() => _tcp.Dispose();
}
