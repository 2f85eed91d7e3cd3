using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace MultiRoomPlayer.AirPlay;

/// <summary>
/// 802.1AS-Master für Apples Timing_PTP.
///
/// Was die Peers von uns zu sehen bekommen:
///   - Announce (76 Oktette): eigene PTP-Instanz als Grandmaster, Priority1/2 = 128,
///     PATH_TRACE mit unserer clockIdentity
///   - Sync/Follow_Up alle 125 ms, Delay_Resp auf jedes Delay_Req
///   - Signaling mit zwei Organization-Extension-TLVs 00-0D-93 (Apple)
/// </summary>
internal static class PtpClock
{
    public const int EventPort = 319;
    public const int GeneralPort = 320;
    /// <summary>
    /// The identity is random per process, so it changes on every start. It appears in headers,
    /// Announce and PATH_TRACE.
    /// </summary>
    public static readonly ulong ClockId = BinaryPrimitives.ReadUInt64BigEndian(RandomNumberGenerator.GetBytes(8));
    public static readonly string ClockUuid = Guid.NewGuid().ToString().ToUpperInvariant();
    public static Action<string>? Log;
    public static bool IsOpen { get { lock (_lock) return _event != null; } }
    public static string? Error { get { lock (_lock) return _error; } }   // warum die Ports nicht gebunden werden konnten

    // Sockets zentral: eine Dual-Stack-Bindung je Port für alle Sessions.
    private static readonly object _lock = new();
    /// Peer → Anzahl Sessions, die ihn gerade nutzen.
    private static readonly Dictionary<IPAddress, int> _peers = new();
    private static readonly byte[] OrgIeee = [0x00, 0x80, 0xC2];
    private static readonly byte[] OrgApple = [0x00, 0x0D, 0x93];
    /// <summary>
    /// This records the first message of each type per peer, so each type is logged only once.
    /// </summary>
    private static readonly ConcurrentDictionary<(IPAddress, int), byte> _seenTypes = new();

    private static readonly ConcurrentDictionary<(IPAddress, int), long> _counts = new();
    private static string? _error;
    private static UdpClient? _event, _general;
    private static int _users;                              // Sessions, die die Ports halten

    private static Thread? _sender;
    private static ushort _syncSeq, _announceSeq, _signalingSeq;

    [Flags] private enum Flag : ushort { TwoStep = 0x200, Unicast = 0x400, Timescale = 0x8 }

    /// Bindet die Ports beim ersten Nutzer und zählt die Nutzer mit.
    public static bool Acquire()
    {
        lock (_lock)
        {
            if (_event == null)
                try
                {
                    _event = Bind(EventPort);
                    try { _general = Bind(GeneralPort); }
                    catch { _event.Dispose(); _event = null; throw; }
                    _error = null;
                    StartReceiver(_event, EventPort); StartReceiver(_general, GeneralPort);
                }
                catch (Exception ex)
                {
                    _error = $"PTP-Ports {EventPort}/{GeneralPort} nicht verfügbar: {ex.Message}";
                    Log?.Invoke(_error);
                    return false;
                }
            // Users are counted only after a successful bind. A failed Acquire must not be
            // followed by Release.
            _users++;
            return true;
        }
    }

    /// Schließt die Ports, wenn der letzte Nutzer geht.
    public static void Release()
    {
        lock (_lock)
        {
            // Extra Release calls are ignored, so the count never goes negative.
            if (_users <= 0 || --_users > 0) return;
            _event?.Dispose(); _general?.Dispose();
            _general = null; _event = null;
        }
    }

    /// <summary>
    /// Dual-Stack (IPv6 mit IPV6_V6ONLY=0): IPv4-Peers kommen als Mapped-Adresse an. Auf Systemen
    /// ohne IPv6 fällt die Bindung auf IPv4 zurück.
    /// </summary>
    private static UdpClient Bind(int port)
    {
        try
        {
            // DualMode lets one IPv6 socket also receive IPv4. Those senders then appear as
            // ::ffff-mapped addresses, which Key normalises.
            var udp = new UdpClient(AddressFamily.InterNetworkV6) { Client = { DualMode = true } };
            try { udp.Client.Bind(new IPEndPoint(IPAddress.IPv6Any, port)); } catch { udp.Dispose(); throw; }
            return udp;
        }
        catch (SocketException e) when (e.SocketErrorCode is SocketError.ProtocolNotSupported or SocketError.AddressFamilyNotSupported)
        { return new UdpClient(new IPEndPoint(IPAddress.Any, port)); }
    }

    public static void Send(int port, byte[] msg, IPEndPoint target) => (port == EventPort ? _event : _general)?.Send(msg, msg.Length, target);

    /// IPv4 aus dem Dual-Stack-Listener kommt ::ffff-gemappt an.
    private static IPAddress Key(IPAddress a) => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;

    public static event Action<byte[], int, IPEndPoint>? Received;

    /// <summary>Peer hinzufügen (gezählt): startet bei Bedarf den Sende-Takt und schickt sofort
    /// Announce/Signaling und Sync.</summary>
    public static void AddPeer(IPAddress peer)
    {
        lock (_lock)
        {
            peer = Key(peer);
            // The same peer may be used by several sessions, so its count only drops to zero after
            // one RemovePeer per AddPeer.
            _peers[peer] = (_peers.GetValueOrDefault(peer)) + 1;
            // At most one sender thread runs. It clears _sender itself once there are no peers, so
            // a later AddPeer starts a new one.
            if (_sender == null) { _sender = new(SendLoop) { IsBackground = true, Name = "PTP-Master" }; _sender.Start(); }
        }
        // This sends outside the lock, so a new peer hears from the master at once instead of
        // waiting up to a second.
        SendAnnounceAndSignaling();
        SendSync();
    }
    public static void RemovePeer(IPAddress peer)
    {
        lock (_lock)
        {
            peer = Key(peer);
            if (!_peers.TryGetValue(peer, out int n)) return;
            if (n <= 1) { _peers.Remove(peer); } else _peers[peer] = n - 1;
        }
    }
    private static List<IPAddress> Peers() { lock (_lock) return [.. _peers.Keys]; }

    /// Takt 125 ms: Sync/Follow_Up jedes Mal, Announce/Signaling jede Sekunde; endet, sobald
    /// kein Peer mehr da ist.
    private static void SendLoop()
    {
        int t = 0;
        while (true)
        {
            Thread.Sleep(125);
            // The stop check and clearing _sender happen under the same lock as AddPeer, so a peer
            // added now still finds a running thread or starts a fresh one.
            lock (_lock) { if (_peers.Count == 0) { _sender = null; break; } }
            try
            {
                SendSync();
                // 125 ms × 8 = 1 s. Sync ticks use log interval -3 (2^-3 s); Announce uses 0 (1
                // s).
                if (++t % 8 == 0) SendAnnounceAndSignaling();       // alle 8 Takte = 1 s
            } catch { }
        }
    }

    /// Schickt eine Nachricht an alle Peers auf dem Port.
    private static void ToPeers(int port, byte[] msg)
    {
        // Sends are silently dropped while the ports are not bound. One failing peer does not stop
        // delivery to the others.
        var udp = port == EventPort ? _event : _general;
        if (udp == null) return;
        foreach (var peer in Peers())
            try { udp.Send(msg, msg.Length, new IPEndPoint(peer, port)); } catch { }
    }

    // ---- Paketbau -----------------------------------------------------------

    private static byte[] Header(int type, int length, ushort seq, sbyte logInterval, Flag flags, byte control = 0x00)
    {
        var h = new byte[length];
        // The low nibble is the message type and the high nibble is majorSdoId 1. For example,
        // Announce 0xB becomes 0x1B.
        h[0] = (byte)(type | 0x10);                        // majorSdoId 1 (802.1AS)
        h[1] = 0x02;                                      // PTPv2
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(2), (ushort)length);
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(6), (ushort)flags);
        BinaryPrimitives.WriteUInt64BigEndian(h.AsSpan(20), ClockId);
        h[28] = 0x80; h[29] = 0x05;                       // portNumber der sourcePortIdentity
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(30), seq);
        h[32] = control;
        h[33] = (byte)logInterval;
        return h;
    }

    /// <summary>
    /// This is the 10-byte PTP timestamp: 48-bit seconds (16 high bits + 32 low bits), then 32-bit
    /// nanoseconds.
    /// </summary>
    private static void WriteTimestamp(Span<byte> d, ulong ns)
    {
        ulong sec = ns / 1_000_000_000;
        BinaryPrimitives.WriteUInt16BigEndian(d, (ushort)(sec >> 32));
        BinaryPrimitives.WriteUInt32BigEndian(d[2..], (uint)sec);
        BinaryPrimitives.WriteUInt32BigEndian(d[6..], (uint)(ns % 1_000_000_000));
    }

    private static void OrgTlv(byte[] m, int offset, int len, byte[] org, byte subtype, ReadOnlySpan<byte> data)
    {
        // The length field excludes the 4-byte type/length header. The data starts after a 3-byte
        // OUI and 3-byte subtype, and only the last subtype byte is written.
        BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(offset), 3);      // tlvType = ORGANIZATION_EXTENSION
        BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(offset + 2), (ushort)len);
        org.CopyTo(m, offset + 4);
        m[offset + 9] = subtype;
        data.CopyTo(m.AsSpan(offset + 10));
    }

    private static void SendSync()
    {
        ushort seq; lock (_lock) seq = _syncSeq++;
        // TwoStep: 44 Oktette Sync + 96 Oktette Follow_Up.
        var outEvent = Header(0x0, 44, seq, -3, Flag.Timescale | Flag.TwoStep | Flag.Unicast, control: 0x00);
        // The time is taken just before sending, so the Follow_Up reports the nearest available
        // departure time.
        ulong tSend = RaopSession.PtpNow();
        ToPeers(EventPort, outEvent);
        var outGeneral = Header(0x8, 96, seq, -3, Flag.Timescale | Flag.Unicast);
        WriteTimestamp(outGeneral.AsSpan(34), tSend);
        // A length of 28 covers OUI, subtype and 22 zeroed bytes, ending at offset 76 where the
        // Apple TLV begins. The total is 76 + 4 + 16 = 96.
        OrgTlv(outGeneral, 44, 28, OrgIeee, 0x01,
            default);                                      // Follow_Up-Information-TLV (802.1AS), Felder null
        var audioCaps = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(audioCaps, ClockId);
        OrgTlv(outGeneral, 76, audioCaps.Length + 8, OrgApple, 0x04, audioCaps);
        ToPeers(GeneralPort, outGeneral);
    }

    private static void SendAnnounceAndSignaling()
    {
        ushort aSeq, sSeq;
        lock (_lock) { aSeq = _announceSeq++; sSeq = _signalingSeq++; }
        // Announce (76 Oktette): eigene PTP-Instanz als Grandmaster
        var ann = Header(0xB, 76, aSeq, 0, Flag.Timescale | Flag.Unicast);
        ann[47] = 0x80;                                   // Priority1
        ann[48] = 0x06; ann[49] = 0x21; ann[50] = 0x43; ann[51] = 0x6A;   // clockQuality: Klasse 6, Genauigkeit 0x21, Varianz 0x436A
        ann[52] = 0x80;                                   // Priority2
        BinaryPrimitives.WriteUInt64BigEndian(ann.AsSpan(53), ClockId);   // GrandmasterIdentity
        ann[63] = 0x20;                                   // timeSource
        BinaryPrimitives.WriteUInt16BigEndian(ann.AsSpan(64), 8);         // tlvType = PATH_TRACE
        BinaryPrimitives.WriteUInt16BigEndian(ann.AsSpan(66), 8);         // Länge: eine clockIdentity
        BinaryPrimitives.WriteUInt64BigEndian(ann.AsSpan(68), ClockId);
        ToPeers(GeneralPort, ann);
        // Signaling (106 Oktette): zwei Apple-TLVs mit demselben Inhalt
        var sig = Header(0xC, 106, sSeq, unchecked((sbyte)0x80), Flag.Timescale | Flag.Unicast, 0x05);
        byte[] presence = [0x00, 0x00, 0x03, 0x01];
        OrgTlv(sig, 44, 22, OrgApple, 0x01, presence);
        OrgTlv(sig, 70, 32, OrgApple, 0x05, presence);
        ToPeers(GeneralPort, sig);
    }

    // ---- Empfang auf 319 (Ereignisnachrichten) und 320 (allgemein) ----------

    private static void StartReceiver(UdpClient udp, int port) { new Thread(() => ReceiveLoop(udp, port)) { IsBackground = true, Name = "PTP " + port }.Start(); }

    private static void ReceiveLoop(UdpClient udp, int port)
    {
        var remote = new IPEndPoint(udp.Client.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (true)
        {
            byte[] msg;
            // On Windows, an ICMP port-unreachable for an earlier send shows up as ConnectionReset
            // on the next receive. The loop skips it and keeps going.
            try { msg = udp.Receive(ref remote); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch { break; }                                 // Socket geschlossen
            // Empfangszeitstempel sofort bei Ankunft des Datagramms.
            ulong tIn = RaopSession.PtpNow();
            try
            {
                bool peer = IsPeer(remote!.Address);
                // Messages from unknown senders are neither counted, logged nor answered. They are
                // still passed on to Received.
                if (msg.Length != 0 && peer) _counts.AddOrUpdate((Key(remote.Address), msg[0] & 0x0F), 1, (_, n) => n + 1);
                if (msg.Length != 0 && peer && _seenTypes.TryAdd((Key(remote.Address), msg[0] & 0x0F), 0))
                    Log?.Invoke($"PTP: {TypeName(msg[0] & 0x0F)} von {Key(remote.Address)} (Port {port})" +
                        (msg.Length >= 53 && (msg[0] & 0x0F) == 0xB ? $", Priorität {msg[47]}/{msg[52]}" : ""));

                // Delay_Req auf Port 319 → Delay_Resp an Port 320 des Absenders
                if (port == EventPort && msg.Length >= 44 && (msg[0] & 0x0F) == 0x1 && peer)
                {
                    // The response reuses the request's sequence number and copies its source port
                    // identity (bytes 20..29), so the requester can match it.
                    var outDelayResp = Header(0x9, 54, BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(30)), -3,
                        Flag.Timescale | Flag.TwoStep | Flag.Unicast);
                    WriteTimestamp(outDelayResp.AsSpan(34), tIn);
                    msg.AsSpan(20, 10).CopyTo(outDelayResp.AsSpan(44));     // requestingPortIdentity
                    // The response goes to the sender's address on port 320, not the source port
                    // of the request.
                    _general?.Send(outDelayResp, outDelayResp.Length, new IPEndPoint(remote.Address, GeneralPort));
                }
                Received?.Invoke(msg, port, remote);
            }
            catch { }
        }
    }

    private static bool IsPeer(IPAddress a) { lock (_lock) return _peers.ContainsKey(Key(a)); }

    /// <summary>Anzahl der empfangenen PTP-Nachrichten je Typ für einen Peer, fürs Log.</summary>
    public static string Stats(IPAddress peer) =>
        string.Join(", ", _counts.Where(kv => kv.Key.Item1.Equals(Key(peer))).OrderBy(kv => kv.Key.Item2).Select(kv => $"{TypeName(kv.Key.Item2)} {kv.Value}"));

    private static string TypeName(int type) => type switch
    {
        0x0 => "Sync", 0x1 => "Delay_Req", 0x2 => "Pdelay_Req", 0x3 => "Pdelay_Resp",
        0x8 => "Follow_Up", 0x9 => "Delay_Resp", 0xB => "Announce", 0xC => "Signaling",
        _ => $"Typ {type}",
    };
}
