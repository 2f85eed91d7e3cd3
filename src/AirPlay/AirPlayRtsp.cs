/*
 * Provides the client side of talking to a speaker: RtspConnection sends RTSP requests over TCP
 * and parses the replies, and once EnableEncryption has supplied keys it wraps every frame in
 * ChaCha20-Poly1305 in both directions. SrpClient computes an SRP-6a session key and client proof
 * with SHA-512, and Tlv8 packs and unpacks the type-length-value records used for pairing.
 * AirPlayLatency maps level names to buffer sizes in samples, and UdpPorts opens UDP sockets from
 * an optional port range set in the environment. Within the connection, Request holds a lock so
 * each request is written and its reply read before another caller can interleave.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Math;

namespace MultiRoomPlayer.AirPlay;

/// <summary>Puffergrößen in Samples für die wählbaren Latenzstufen.</summary>
static class AirPlayLatency
{
    /// <summary>
    /// NormalSamples is three times LowSamples, which is twice MinimalSamples.
    /// </summary>
    public const int NormalSamples = 66150, LowSamples = 22050, MinimalSamples = 11025;

    /// <summary>
    /// Trimmed and case-insensitive, so " Niedrig " gives LowSamples; null or an unknown name gives
    /// null, not a default.
    /// </summary>
    public static int? Parse(string? level) => level?.Trim().ToLowerInvariant() switch
    {
        "normal" => NormalSamples,
        "low" or "niedrig" => LowSamples,
        "minimal" or "min" => MinimalSamples,
        _ => null,
    };

    /// <summary>
    /// Rounds up to the next level, so 30000 samples gives "normal", and 0 or a negative count
    /// gives "minimal".
    /// </summary>
    public static string Name(int samples) =>
        samples <= MinimalSamples ? "minimal" : samples <= LowSamples ? "low" : "normal";
}

record RtspResponse(int Status, string StatusText,
    Dictionary<string, string> Headers, byte[] Body)
{
    /// <summary>
    /// ReadResponse stores header keys in lowercase, so lowercasing the name here makes lookups
    /// case-insensitive.
    /// </summary>
    public string? Header(string name) =>
        Headers.TryGetValue(name.ToLowerInvariant(), out var v) ? v : null;
}

/// <summary>RTSP-Verbindung zum Lautsprecher; nach der Verschlüsselungsaushandlung läuft alles über ChaCha20-Poly1305.</summary>
sealed class RtspConnection : IDisposable
{
    public string DacpId { get; } =
        RandomNumberGenerator.GetHexString(16, lowercase: false);
    public string ActiveRemote { get; } =
        RandomNumberGenerator.GetInt32(1, int.MaxValue).ToString();
    public IPAddress LocalAddress { get; }
    public IPAddress RemoteAddress { get; }
    public string? Session { get; set; }

    readonly TcpClient _tcp;
    readonly NetworkStream _net;
    /// <summary>
    /// Pre-incremented in Request, so the first request carries CSeq 2.
    /// </summary>
    int _cseq = 1;
    /// <summary>
    /// Both keys are null until EnableEncryption; each counter advances once per frame in its own
    /// direction and supplies that frame's nonce.
    /// </summary>
    byte[]? _writeKey, _readKey;
    ulong _writeCounter, _readCounter;
    readonly object _lock = new();
    /// <summary>
    /// Holds received plaintext not yet consumed; _plainPos is the read index into its buffer.
    /// </summary>
    readonly MemoryStream _plain = new();
    int _plainPos;

    public RtspConnection(string host, int port)
    {
        _tcp = new TcpClient { NoDelay = true };
        // Disposing on a failed connect releases the socket before the exception reaches the
        // caller.
        try { _tcp.Connect(host, port); } catch { _tcp.Dispose(); throw; }
        // A read that waits longer than 10 seconds throws instead of blocking forever.
        _tcp.ReceiveTimeout = 10000;
        _net = _tcp.GetStream();
        LocalAddress = ((IPEndPoint)_tcp.Client.LocalEndPoint!).Address.MapToIPv4();
        RemoteAddress = ((IPEndPoint)_tcp.Client.RemoteEndPoint!).Address.MapToIPv4();
    }

    /// <summary>
    /// The counters are not reset here. Plaintext already buffered in _plain is still consumed
    /// first, and decryption starts at the next Fill.
    /// </summary>
    public void EnableEncryption(byte[] writeKey, byte[] readKey)
    {
        _writeKey = writeKey;
        _readKey = readKey;
    }

    public RtspResponse Request(string method, string uri,
        byte[]? body = null, string? contentType = null, IDictionary<string, string>? headers = null)
    {
        // Building, writing and reading under one lock keeps CSeq order, nonce counters and the
        // buffered reply matched to this request.
        lock (_lock)
        {
            var head = new StringBuilder();
            head.Append($"{method} {uri} RTSP/1.0\r\n");
            head.Append($"CSeq: {++_cseq}\r\n");
            head.Append("User-Agent: AirPlay/550.10\r\n");
            head.Append($"DACP-ID: {DacpId}\r\n");
            head.Append($"Active-Remote: {ActiveRemote}\r\n");
            head.Append($"Client-Instance: {DacpId}\r\n");
            if (Session != null) head.Append($"Session: {Session}\r\n");
            if (headers != null)
                foreach (var (k, v) in headers) head.Append($"{k}: {v}\r\n");
            // An empty or null body sends neither Content-Type nor Content-Length.
            if (body is { Length: > 0 })
            {
                if (contentType != null) head.Append($"Content-Type: {contentType}\r\n");
                head.Append($"Content-Length: {body.Length}\r\n");
            }
            head.Append("\r\n");

            var headBytes = Encoding.UTF8.GetBytes(head.ToString());
            var data = body is { Length: > 0 } ? headBytes.Concat(body).ToArray() : headBytes;
            Write(data);
            return ReadResponse();
        }
    }

    /// <summary>Ab Pair-Verify wird jeder Block einzeln verschlüsselt: Länge, Daten, 16-Byte-Tag.</summary>
    void Write(byte[] data)
    {
        if (_writeKey == null) { _net.Write(data); return; }
        using var aead = new ChaCha20Poly1305(_writeKey);
        var stream = new MemoryStream();
        // A 2500-byte message becomes frames of 1024, 1024 and 452 bytes, uses three nonces and
        // grows by 3 × 18 bytes of length prefix and tag.
        const int block = 1024;
        for (int offset = 0; offset < data.Length; offset += block)
        {
            int len = Math.Min(block, data.Length - offset);
            byte[] lenBytes = new byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(lenBytes, (ushort)len);
            byte[] encrypted = new byte[len], tag = new byte[16];
            // The length prefix is passed as associated data, so a changed length makes the tag
            // check fail on the other side.
            aead.Encrypt(Nonce(_writeCounter++), data.AsSpan(offset, len), encrypted, tag, lenBytes);
            stream.Write(lenBytes);
            stream.Write(encrypted);
            stream.Write(tag);
        }
        _net.Write(stream.ToArray());
    }

    /// <summary>
    /// The first 4 bytes stay zero and the counter fills the last 8 in little-endian, so counter 1
    /// gives 00 00 00 00 01 00 00 00 00 00 00 00.
    /// </summary>
    static byte[] Nonce(ulong counter)
    {
        var n = new byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(n.AsSpan(4), counter);
        return n;
    }

    void ReadExact(Span<byte> buf)
    {
        // A single stream read may return fewer bytes than asked, so it loops until the span is
        // full or the peer closes.
        int got = 0;
        while (got < buf.Length)
        {
            int n = _net.Read(buf[got..]);
            if (n == 0) throw new IOException("Verbindung vom Lautsprecher geschlossen");
            got += n;
        }
    }

    int ReadByte()
    {
        if (_plainPos >= _plain.Length) Fill();
        // GetBuffer reads the stream's backing array directly; this is valid because _plainPos
        // stays below the written length.
        return _plain.GetBuffer()[_plainPos++];
    }

    void Fill()
    {
        _plain.SetLength(0);
        _plainPos = 0;
        // Without a key it takes whatever one read delivers, up to 4096 bytes; with a key it reads
        // exactly one frame: 2-byte length, data, 16-byte tag.
        if (_readKey == null)
        {
            var buf = new byte[4096];
            int n = _net.Read(buf);
            if (n == 0) throw new IOException("Verbindung vom Lautsprecher geschlossen");
            _plain.Write(buf, 0, n);
            return;
        }
        byte[] lenBytes = new byte[2];
        ReadExact(lenBytes);
        int len = BinaryPrimitives.ReadUInt16LittleEndian(lenBytes);
        byte[] encrypted = new byte[len], tag = new byte[16];
        ReadExact(encrypted);
        ReadExact(tag);
        byte[] plain = new byte[len];
        using var aead = new ChaCha20Poly1305(_readKey);
        // Decrypt throws a CryptographicException if the tag does not match, so corrupted or
        // out-of-order frames never reach the parser.
        aead.Decrypt(Nonce(_readCounter++), encrypted, tag, plain, lenBytes);
        _plain.Write(plain);
    }

    RtspResponse ReadResponse()
    {
        var lineBuf = new List<byte>();
        string ReadLine()
        {
            lineBuf.Clear();
            while (true)
            {
                int b = ReadByte();
                if (b == '\n') break;
                if (b != '\r') lineBuf.Add((byte)b);
            }
            return Encoding.UTF8.GetString(lineBuf.ToArray());
        }
        // "RTSP/1.0 200 OK" splits into at most three parts, giving status 200 and the status text
        // "OK", spaces included.
        var parts = ReadLine().Split(' ', 3);
        int status = int.Parse(parts[1]);
        var headers = new Dictionary<string, string>();
        string line;
        // Lines end at '\n' and every '\r' is dropped; headers stop at the first empty line, and a
        // repeated header keeps its last value.
        while ((line = ReadLine()).Length > 0)
        {
            int i = line.IndexOf(':');
            // i > 0 skips lines with no colon or with nothing before it.
            if (i > 0) headers[line[..i].Trim().ToLowerInvariant()] = line[(i + 1)..].Trim();
        }
        // Without Content-Length the body is empty. Otherwise exactly that many bytes are pulled
        // through ReadByte, possibly across several frames.
        int contentLength = headers.TryGetValue("content-length", out var cl) ? int.Parse(cl) : 0;
        var body = new byte[contentLength];
        for (int i = 0; i < contentLength; i++) body[i] = (byte)ReadByte();
        return new RtspResponse(status, parts.Length > 2 ? parts[2] : "", headers, body);
    }

    public void Dispose()
    {
        try { _tcp.Dispose(); } catch { }
    }
}

/// <summary>SRP-Client für das Pairing mit dem Lautsprecher.</summary>
sealed class SrpClient
{
    // 3072-Bit-Gruppe aus RFC 5054.
    static readonly BigInteger N = Srp6StandardGroups.rfc5054_3072.N;
    static readonly BigInteger G = Srp6StandardGroups.rfc5054_3072.G;
    /// <summary>
    /// Byte length of N: 3072 bits gives 384.
    /// </summary>
    static readonly int PadLen = (N.BitLength + 7) / 8;

    readonly string _user, _password;
    readonly BigInteger _a;
    public byte[] PublicA { get; }
    public byte[] SessionKey { get; private set; } = Array.Empty<byte>();
    public byte[] ClientProof { get; private set; } = Array.Empty<byte>();

    public SrpClient(string user, string password)
    {
        _user = user;
        _password = password;
        // The private exponent a is 256 random bits taken as a non-negative number.
        _a = new BigInteger(1, RandomNumberGenerator.GetBytes(32));
        // A = g^a mod N, sent unpadded.
        PublicA = G.ModPow(_a, N).ToByteArrayUnsigned();
    }

    static byte[] H(params byte[][] parts)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        foreach (var p in parts) h.AppendData(p);
        return h.GetHashAndReset();
    }

    /// <summary>
    /// Left-pads with zeros to PadLen, so the hash inputs for k and u have a fixed width. Longer
    /// values are returned unchanged.
    /// </summary>
    static byte[] Pad(BigInteger x)
    {
        byte[] b = x.ToByteArrayUnsigned();
        if (b.Length >= PadLen) return b;
        var padded = new byte[PadLen];
        Buffer.BlockCopy(b, 0, padded, PadLen - b.Length, b.Length);
        return padded;
    }

    /// <summary>SRP-6a mit SHA-512.</summary>
    public void Process(byte[] salt, byte[] serverB)
    {
        // SessionKey and ClientProof stay empty until this runs. It computes k = H(N | PAD(g)), x
        // = H(salt | H(user ":" password)), u = H(PAD(A) | PAD(B)) and S = (B − k·g^x)^(a + u·x)
        // mod N, then K = H(S).
        var B = new BigInteger(1, serverB);
        var A = new BigInteger(1, PublicA);
        var k = new BigInteger(1, H(N.ToByteArrayUnsigned(), Pad(G)));
        var x = new BigInteger(1, H(salt,
            H(Encoding.UTF8.GetBytes(_user + ":" + _password))));
        var u = new BigInteger(1, H(Pad(A), Pad(B)));
        var S = B.Subtract(k.Multiply(G.ModPow(x, N))).Mod(N)
            .ModPow(_a.Add(u.Multiply(x)), N);
        SessionKey = H(S.ToByteArrayUnsigned());
        var hn = H(N.ToByteArrayUnsigned());
        var hg = H(G.ToByteArrayUnsigned());
        // Both digests are 64 bytes; the result is H(N) XOR H(g), the first input of M1 =
        // H(H(N)⊕H(g) | H(user) | salt | A | B | K), where A and B are unpadded.
        for (int i = 0; i < hn.Length; i++) hn[i] ^= hg[i];
        ClientProof = H(hn, H(Encoding.UTF8.GetBytes(_user)), salt,
            PublicA, B.ToByteArrayUnsigned(), SessionKey);
    }
}

static class Tlv8
{
    public const byte Method = 0x00, Identifier = 0x01, Salt = 0x02, PublicKey = 0x03,
        Proof = 0x04, EncryptedData = 0x05, State = 0x06, Error = 0x07, Flags = 0x13;

    /// <summary>
    /// Values longer than 255 bytes are split into consecutive records of the same type, so a
    /// 384-byte key becomes 255 + 129. The do-while still writes an empty value as a type byte with
    /// length 0.
    /// </summary>
    public static byte[] Encode(params (byte Type, byte[] Value)[] items)
    {
        var ms = new MemoryStream();
        foreach (var (type, value) in items)
        {
            int offset = 0;
            do
            {
                int len = Math.Min(255, value.Length - offset);
                ms.WriteByte(type);
                ms.WriteByte((byte)len);
                ms.Write(value, offset, len);
                offset += len;
            } while (offset < value.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Repeated types are concatenated, which rejoins values that Encode split. Reading stops when
    /// fewer than 2 bytes remain, and a length that runs past the end makes AsSpan throw.
    /// </summary>
    public static Dictionary<byte, byte[]> Decode(byte[] data)
    {
        var result = new Dictionary<byte, byte[]>();
        int pos = 0;
        while (pos + 2 <= data.Length)
        {
            byte type = data[pos];
            int len = data[pos + 1];
            var value = data.AsSpan(pos + 2, len).ToArray();
            result[type] = result.TryGetValue(type, out var cur) ? cur.Concat(value).ToArray() : value;
            pos += 2 + len;
        }
        return result;
    }
}

/// <summary>Freie UDP-Ports für den Audiostrom, wahlweise aus der Umgebung.</summary>
static class UdpPorts
{
    public const string Variable = "MULTIROOMPLAYER_UDP_PORTS";

    /// <summary>
    /// Read once when the type is first used, so a later change to the variable has no effect.
    /// </summary>
    static readonly (int First, int Last)? Range =
        Parse(Environment.GetEnvironmentVariable(Variable));

    public static string? Description =>
        Range is var (first, last) ? $"{first}-{last}" : null;

    /// <summary>
    /// Accepts "first-last" with both ends from 1 to 65535 and first ≤ last; "6000" or "-5-10"
    /// fails the two-part check, prints a warning and falls back to free ports.
    /// </summary>
    static (int First, int Last)? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Split('-', StringSplitOptions.TrimEntries);
        if (parts.Length == 2
            && int.TryParse(parts[0], out int first)
            && int.TryParse(parts[1], out int last)
            && first is > 0 and <= 65535 && last is > 0 and <= 65535 && first <= last)
            return (first, last);
        Console.Error.WriteLine(Variable + "=\"" + text
            + "\" ist kein gültiger Bereich (erwartet z. B. 6000-6019); es werden freie Ports benutzt.");
        return null;
    }

    public static UdpClient Open()
    {
        // With no range, port 0 lets the operating system choose a free port.
        if (Range is not var (first, last)) return new UdpClient(0);
        for (int port = first; port <= last; port++)
        {
            // Ports are tried in ascending order; one that is already bound throws a
            // SocketException and the next is tried.
            try { return new UdpClient(new IPEndPoint(IPAddress.Any, port)); }
            catch (SocketException) { }
        }
        throw new IOException(
            $"Kein freier UDP-Port im Bereich {first}-{last} ({Variable}). Je Lautsprecher werden zwei Ports gebraucht.");
    }
}
