/*
 * Opens a TCP connection to the receiver and starts a background thread that reads encrypted
 * frames, decrypts them into a growing byte buffer and extracts complete RTSP requests from it.
 * Each request is logged and answered with an encrypted 200 OK carrying its CSeq. Both
 * ChaCha20-Poly1305 keys come from the shared secret through HKDF-SHA512 with a fixed salt. Each
 * direction has its own nonce counter. Any exception ends the loop, including the one raised when
 * Dispose closes the socket.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace MultiRoomPlayer.AirPlay;

/// <summary>
/// Der verschlüsselte Event-Kanal (ChaCha20-Poly1305-Frames): jede Anfrage des Empfängers
/// wird geloggt und mit 200 OK beantwortet.
/// </summary>
internal sealed class EventChannel : IDisposable
{
    private readonly TcpClient _tcp;
    /// <summary>
    /// The receiver's read key is our write key and vice versa, hence the crossed labels in the
    /// constructor.
    /// </summary>
    private readonly byte[] _writeKey, _readKey;       // vom Empfänger aus gesehen
    /// <summary>
    /// Nonce counters, raised by one per frame; they must stay in step with the receiver's, and
    /// only the loop thread touches them.
    /// </summary>
    private ulong _wc, _rc;
    private readonly Action<string> _log;

    public EventChannel(IPAddress host, int port, byte[] sharedSecret, Action<string> log)
    {
        _tcp = new TcpClient { NoDelay = true };
        _log = log;
        _writeKey = H("Events-Read-Encryption-Key", sharedSecret);
        _readKey = H("Events-Write-Encryption-Key", sharedSecret);
        // The thread is started only after the connection succeeds; on failure the client is
        // disposed and the exception passes to the caller.
        try { _tcp.Connect(host, port); } catch { _tcp.Dispose(); throw; }
        new Thread(Loop) { IsBackground = true, Name = "AirPlay-Events" }.Start();
    }

    /// 4 Null-Bytes + mitlaufender Zähler, little-endian.
    private static byte[] Nonce(ulong c)
    {
        var n = new byte[12];
        // Bytes 0–3 stay zero; for example, counter 1 gives 00 00 00 00 01 00 00 00 00 00 00 00.
        BinaryPrimitives.WriteUInt64LittleEndian(n.AsSpan(4), c);
        return n;
    }

    private void Loop()
    {
        var net = _tcp.GetStream();
        var buf = new List<byte>();
        try
        {
            while (true)
            {
                // Frame layout: 2-byte little-endian length n, n ciphertext bytes, 16-byte tag.
                var len = new byte[2]; net.ReadExactly(len);
                int n = BinaryPrimitives.ReadUInt16LittleEndian(len);
                var ct = new byte[n]; var tag = new byte[16];
                net.ReadExactly(ct); net.ReadExactly(tag);
                var data = new byte[n];
                using (var cc = new ChaCha20Poly1305(_readKey))
                { cc.Decrypt(Nonce(_rc++), ct, tag, data, len); }
                // One frame may hold part of a request or several requests, so decrypted bytes
                // accumulate until TryTakeRequest finds complete ones.
                buf.AddRange(data);

                while (TryTakeRequest(buf, out string head, out byte[] body))
                {
                    string cseq = head.Split("\r\n").FirstOrDefault(l => l.StartsWith("CSeq:", StringComparison.OrdinalIgnoreCase))?.Substring(5).Trim() ?? "0";
                    _log($"Event: {head.Split("\r\n")[0]}{DescribeBody(body)}");
                    byte[] resp = Encoding.ASCII.GetBytes($"RTSP/1.0 200 OK\r\nCSeq: {cseq}\r\nContent-Length: 0\r\n\r\n");
                    var hdr = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(hdr, (ushort)resp.Length);
                    var ct2 = new byte[resp.Length]; var tag2 = new byte[16];
                    using (var cc = new ChaCha20Poly1305(_writeKey))
                    { cc.Encrypt(Nonce(_wc++), resp, ct2, tag2, hdr); }
                    net.Write([.. hdr, .. ct2, .. tag2]);
                }
            }
        }
        catch (Exception e) { _log($"Event-Kanal beendet: {e.Message}"); }
    }

    /// Kurzbeschreibung des Bodys fürs Log: Bplist lesbar (gekürzt), sonst nur die Länge.
    private static string DescribeBody(byte[] body)
    {
        if (body.Length == 0) return "";
        try
        {
            if (body.Length > 8 && Encoding.ASCII.GetString(body, 0, 6) == "bplist")
            {
                string s = RaopSession.Describe(BPlist.Read(body), 0);
                return " " + (s.Length > 400 ? s[..400] + "…" : s);
            }
        }
        catch { }
        return $" <{body.Length} Bytes>";
    }

    /// Ein kompletter RTSP-Request aus dem Puffer, falls einer da ist (Header + Content-Length-Body).
    private static bool TryTakeRequest(List<byte> buf, out string head, out byte[] body)
    {
        head = ""; body = [];
        // ASCII decoding maps each byte to one char, so string indexes equal buffer indexes.
        string all = Encoding.ASCII.GetString(buf.ToArray());
        int end = all.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return false;
        head = all[..end];
        int clen = 0;
        foreach (string l in head.Split("\r\n"))
            if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) clen = int.Parse(l[15..].Trim());
        // For example, end = 40 and clen = 10 need at least 54 buffered bytes.
        if (buf.Count < end + 4 + clen) return false;
        body = [.. buf.GetRange(end + 4, clen)];
        buf.RemoveRange(0, end + 4 + clen);
        return true;
    }

    /// <summary>
    /// Closing the socket makes the blocked read throw, which ends the loop.
    /// </summary>
    public void Dispose() { try { _tcp.Dispose(); } catch { } }

    private static byte[] H(string info, byte[] sharedSecret)
        => HKDF.DeriveKey(HashAlgorithmName.SHA512, sharedSecret, 32, Encoding.ASCII.GetBytes("Events-Salt"), Encoding.ASCII.GetBytes(info));
}
