using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace MultiRoomPlayer.Server;

/// <summary>
/// Minimaler mDNS-Responder ohne externe Abhängigkeit. Er kündigt Instanz und Host unter dem
/// Service-Typ auf 224.0.0.251:5353 an und beantwortet Anfragen dazu.
///
/// Ein Socket an 0.0.0.0 tritt der Gruppe auf allen aktiven IPv4-Schnittstellen bei.
/// Multicast-Antworten gehen je Schnittstelle in einem eigenen Paket hinaus, mit deren eigener
/// A-Adresse. Den Ausgang setzt die Socket-Option IP_MULTICAST_IF.
/// Unicast-Fragen (Absenderport nicht 5353) werden direkt an den Absender beantwortet, über die
/// Schnittstelle seines Subnetzes. Antworten (QR-Bit gesetzt) werden ignoriert.
/// </summary>
internal sealed class MdnsResponder : IDisposable
{
    /// <summary>
    /// Record type codes as used in questions and answers; Any (255) matches every type in Handle.
    /// </summary>
    const ushort A = 1, Ptr = 12, Txt = 16, Srv = 33, Any = 255;
    readonly string[] _service, _instance, _host;
    readonly int _port;
    readonly Func<IEnumerable<string>> _txt;
    readonly Action<string> _log;
    readonly Socket _socket; // EIN Socket an 0.0.0.0
    readonly object _send = new();
    readonly HashSet<IPAddress> _joined = new();
    List<(IPAddress ip, IPAddress mask)> _locals = new();
    static readonly IPAddress Group = IPAddress.Parse("224.0.0.251");
    static readonly IPEndPoint GroupEp = new(Group, 5353);
    static readonly string[] Meta = ["_services", "_dns-sd", "_udp", "local"];
    DateTime _localsAt;
    volatile bool _closed;
    public MdnsResponder(string instanceName, string serviceType, string hostName, int port,
        Func<IEnumerable<string>> txt, Action<string> log)
    {
        // A service type like "_x._tcp" becomes the labels ["_x", "_tcp", "local"], and the
        // instance name is prefixed to these same labels.
        _service = [.. serviceType.Split('.'), "local"];
        _instance = [instanceName, .. _service];
        _host = [hostName, "local"];
        _port = port;
        _txt = txt;
        _log = log;

        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Windows: ExclusiveAddressUse lassen, damit der Umstartweg ueber denselben Port kommt
        // (neuer Start vor Shutdown des alten); unter Mono/Linux ist die Option unbekannt.
        if (OperatingSystem.IsWindows()) _socket.ExclusiveAddressUse = false;
        // ReuseAddress lets this socket share port 5353 with other responders on the same host;
        // without it, Bind fails when another one already holds the port.
        _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _socket.Bind(new IPEndPoint(IPAddress.Any, 5353));
        _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
        // The timeout wakes ReceiveLoop at least every 5 seconds, so the 30-second interface
        // refresh and the _closed check still run when the network is quiet.
        _socket.ReceiveTimeout = 5000;
        // Interfaces must be known before the first Announce; with an empty _locals, Multicast
        // sends nothing.
        RefreshInterfaces();
        new Thread(ReceiveLoop) { IsBackground = true, Name = "mDNS" }.Start();
        Announce();
    }

    /// <summary>
    /// Alle aktiven IPv4-Schnittstellen mit MASKE ermitteln
    /// und am Socket per Beitritt zur Gruppe vormerken.
    /// </summary>
    void RefreshInterfaces()
    {
        _localsAt = DateTime.UtcNow;
        var found = new List<(IPAddress ip, IPAddress mask)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                if (nic.Name.StartsWith("docker") || nic.Name.StartsWith("veth") || nic.Name.StartsWith("br-") || nic.Name.StartsWith("virbr")) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    // Link-local addresses are skipped, so they never appear in an A record.
                    if (addr.Address.ToString().StartsWith("169.254.")) continue;
                    IPAddress mask;
                    // If the mask cannot be read, a /24 mask is assumed, so SameSubnet still gives
                    // an answer.
                    try { mask = addr.IPv4Mask; } catch { mask = IPAddress.Parse("255.255.255.0"); }
                    found.Add((addr.Address, mask));
                }
            }
        }
        catch { }
        foreach (var l in found)
        {
            // Joining the group is done only once per address; only a failed join is forgotten,
            // so the next refresh tries it again, but an address that comes back is not rejoined.
            if (!_joined.Add(l.ip)) continue;
            try { _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(Group, l.ip)); }
            catch (Exception e) { _joined.Remove(l.ip); _log($"mDNS: Beitritt auf {l.ip} fehlgeschlagen: {e.Message}"); }
        }
        // The whole list is replaced in one assignment, so senders iterate either the old list or
        // the new one.
        _locals = found;
    }
    private sealed record Rec(string[] Name, ushort Type, bool Unique, uint Ttl, byte[] Data);
    /// <summary>
    /// Die Datensätze in fester Reihenfolge: PTR, SRV, TXT, A (mit der Adresse
    /// <paramref name="ip"/>) und der Browse-Meta-PTR. Bei goodbye ist die TTL 0.
    /// </summary>
    IEnumerable<Rec> Records(IPAddress ip, bool goodbye = false)
    {
        // On goodbye every record gets TTL 0, which tells caches to drop it.
        uint Ttl(uint ttl) => goodbye ? 0 : ttl;
        yield return new Rec(_service, Ptr, false, Ttl(4500),
            Name(_instance));
        // SRV data is priority 0, weight 0, then the port in big-endian order, then the target
        // host. For example, port 8080 gives 0x1F 0x90.
        yield return new Rec(_instance, Srv, true, Ttl(120), [.. new byte[] { 0, 0, 0, 0, (byte)(_port >> 8), (byte)_port },
                .. Name(_host)]);
        yield return new Rec(_instance, Txt, true, Ttl(4500), TxtData());
        yield return new Rec(_host, A, true, Ttl(120), ip.GetAddressBytes());
        yield return new Rec(Meta, Ptr, false, Ttl(4500), Name(_service));
    }
    byte[] TxtData()
    {
        var ms = new MemoryStream();
        foreach (var s in _txt())
        {
            var b = Encoding.UTF8.GetBytes(s);
            // Each TXT string is cut to 255 bytes, because its length must fit in one byte.
            ms.WriteByte((byte)Math.Min(255, b.Length));
            ms.Write(b, 0, Math.Min(255, b.Length));
        }
        // TXT data must contain at least one string, so an empty set becomes a single zero-length
        // string.
        if (ms.Length == 0) ms.WriteByte(0);
        return ms.ToArray();
    }
    static byte[] Name(string[] labels)
    {
        var ms = new MemoryStream();
        foreach (var l in labels)
        {
            var b = Encoding.UTF8.GetBytes(l);
            // DNS labels hold at most 63 bytes; longer labels are cut, and the matching in Same
            // then no longer finds them.
            var n = Math.Min(63, b.Length);
            ms.WriteByte((byte)n); ms.Write(b, 0, n);
        }
        ms.WriteByte(0);
        return ms.ToArray();
    }
    static byte[] Message(ushort id, List<(string[] name, ushort type)>? questions,
        List<Rec> answers, List<Rec> additional, bool legacy)
    {
        var ms = new MemoryStream();
        void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        U16(id);
        // 0x8400 sets QR (this is a response) and AA (authoritative).
        U16(0x8400); // Antwort, aa
        U16(questions?.Count ?? 0);
        U16(answers.Count); U16(0); U16(additional.Count);
        foreach (var (qn, qt) in questions ?? []) { ms.Write(Name(qn)); U16(qt); U16(1); }
        foreach (var r in answers.Concat(additional))
        {
            ms.Write(Name(r.Name)); U16(r.Type);
            // 0x8001 is class IN with the cache-flush bit set for unique records; legacy unicast
            // replies must not carry that bit.
            U16(r.Unique && !legacy ? 0x8001 : 1);
            // Legacy unicast answers cap the TTL at 10 seconds.
            var ttl = legacy ? Math.Min(r.Ttl, 10) : r.Ttl;
            // The 32-bit TTL is written as two big-endian halves; >>> keeps the high half
            // unsigned.
            U16((int)ttl >>> 16); U16((int)ttl & 0xFFFF);
            U16(r.Data.Length); ms.Write(r.Data, 0, r.Data.Length);
        }
        return ms.ToArray();
    }
    /// <summary>
    /// Sendet ein Multicast-Paket über alle vorgemerkten Schnittstellen. Der Inhalt wird je
    /// Schnittstelle gebaut.
    /// </summary>
    void Multicast(Func<IPAddress, (List<Rec> answers, List<Rec> additional)> build)
    {
        lock (_send)
        {
            // Checked inside the lock, so no packet goes out after Dispose has closed the socket.
            if (_closed) return;
            foreach (var (ip, _) in _locals)
            {
                try
                {
                    var (an, add) = build(ip);
                    // IP_MULTICAST_IF must be set before each send, so every packet leaves through
                    // the interface whose address is in its A record. The lock keeps this option
                    // and SendTo together.
                    _socket.SetSocketOption(SocketOptionLevel.IP,
                        SocketOptionName.MulticastInterface, ip.GetAddressBytes());
                    _socket.SendTo(Message(0, null, an, add, false), GroupEp);
                }
                catch { }
            }
        }
    }
    /// <summary>3× Multicast-Bekanntmachung nach 0, 1 und 3 Sekunden.</summary>
    public void Announce()
    {
        _ = Task.Run(async () =>
        {
            // The delays add up, so the sends happen at 0, 1 and 3 seconds.
            foreach (var delay in (int[])[0, 1000, 2000])
            {
                await Task.Delay(delay);
                Multicast(ip => ([.. Records(ip)], []));
            }
        });
    }
    void ReceiveLoop()
    {
        var buf = new byte[9000];
        while (!_closed)
        {
            try
            {
                if (DateTime.UtcNow - _localsAt > TimeSpan.FromSeconds(30))
                    RefreshInterfaces();
                EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                var n = _socket.ReceiveFrom(buf, ref ep);
                // Packets shorter than the 12-byte DNS header are dropped.
                if (n >= 12) Handle(buf[..n], (IPEndPoint)ep);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut) { }
            catch
            {
                if (_closed) break;
                Thread.Sleep(200);
            }
        }
    }
    void Handle(byte[] d, IPEndPoint from)
    {
        // Responses, including this responder's own multicasts that loop back, are ignored, so
        // they never trigger a reply.
        if ((d[2] & 0x80) != 0) return; // eigene/fremde Antwort
        var count = (d[4] << 8) | d[5];
        var pos = 12;
        var ptr = false; var srv = false; var txt = false; var a = false; var meta = false;
        var questions = new List<(string[] name, ushort type)>();
        for (var i = 0; i < count && pos < d.Length; i++)
        {
            var name = ReadName(d, ref pos);
            // A malformed question ends processing of the whole packet, so it gets no partial
            // reply.
            if (name == null || pos + 4 > d.Length) return;
            var qtype = (ushort)((d[pos] << 8) | d[pos + 1]);
            pos += 4; // type, class
            questions.Add((name, qtype));
            if (Same(name, _service) && (qtype == Ptr || qtype == Any)) ptr = true;
            else if (Same(name, Meta) && (qtype == Ptr || qtype == Any)) meta = true;
            else if (Same(name, _instance)) { srv |= qtype == Srv || qtype == Any; txt |= qtype == Txt || qtype == Any; }
            else if (Same(name, _host) && (qtype == A || qtype == Any)) a = true;
        }
        if (!(ptr || meta || srv || txt || a)) return;
        // A source port other than 5353 marks a legacy unicast querier. It gets a direct reply
        // that echoes its query id and questions.
        if (from.Port != 5353)
        {
            // Unicast-Frage: die Antwort geht an den Absender, mit der Adresse der Schnittstelle
            // seines Subnetzes (sonst der ersten).
            var iface = _locals.FirstOrDefault(l => SameSubnet(l.ip, l.mask, from.Address)).ip
                ?? _locals.FirstOrDefault().ip;
            // With no usable interface, no reply is sent.
            if (iface is null) return;
            var (rAns, rAdd) = BuildResponse(iface, ptr, srv, txt, a, meta);
            lock (_send)
            {
                try { _socket.SendTo(Message((ushort)((d[0] << 8) | d[1]), questions, rAns, rAdd, true), from); }
                catch { }
            }
            return;
        }
        // Multicast: jede LOKALE Schnittstelle antwortet im eigenen Paket.
        Multicast(ip => BuildResponse(ip, ptr, srv, txt, a, meta));
    }
    /// <summary>Antwort- und Zusatzdatensätze für die Schnittstelle <paramref name="ip"/>.</summary>
    (List<Rec> answers, List<Rec> additional) BuildResponse(IPAddress ip, bool ptr, bool srv, bool txt, bool a, bool meta)
    {
        var recs = Records(ip).ToList();
        // recs = PTR, SRV, TXT, A, Meta-PTR (Reihenfolge aus Records()).
        var answers = new List<Rec>();
        if (ptr) answers.Add(recs[0]);
        if (srv) answers.Add(recs[1]);
        if (txt) answers.Add(recs[2]);
        if (a) answers.Add(recs[3]);
        if (meta) answers.Add(recs[4]);
        // Zusatzdatensätze: PTR, SRV, TXT, A, soweit nicht schon beantwortet
        var additional = (ptr || srv || txt) ? recs.Take(4).Where(r => !answers.Contains(r)).ToList() : [];
        return (answers, additional);
    }

    /// <summary>Liegen <paramref name="a"/> und <paramref name="b"/> unter der Maske im selben Subnetz?</summary>
    static bool SameSubnet(IPAddress a, IPAddress mask, IPAddress b)
    {
        if (b.AddressFamily != AddressFamily.InterNetwork) return false;
        var x = a.GetAddressBytes(); var y = b.GetAddressBytes(); var m = mask.GetAddressBytes();
        for (var i = 0; i < 4; i++) if ((x[i] & m[i]) != (y[i] & m[i])) return false;
        return true;
    }
    static bool Same(string[] a, string[] b) => a.Length == b.Length &&
        a.Zip(b).All(p => string.Equals(p.First, p.Second, StringComparison.OrdinalIgnoreCase));

    /// <summary>Liest einen Namen, folgt Verweisen; setzt pos hinter den Namen an der ursprünglichen Stelle.</summary>
    internal static string[]? ReadName(byte[] d, ref int pos)
    {
        var labels = new List<string>();
        var p = pos; var hops = 0; var jumped = false;
        while (true)
        {
            if (p >= d.Length) return null;
            var len = d[p];
            // pos is moved only for the part read at the original position. After a jump, the
            // caller continues behind the two-byte pointer.
            if (len == 0) { if (!jumped) pos = p + 1; break; }
            if ((len & 0xC0) == 0xC0)
            {
                // The 20-hop limit stops pointer loops, such as a pointer that points to itself.
                if (p + 1 >= d.Length || ++hops > 20) return null;
                if (!jumped) pos = p + 2;
                jumped = true;
                // A pointer is 14 bits: the low 6 bits of the length byte plus the next byte,
                // giving an offset from the start of the message.
                p = ((len & 0x3F) << 8) | d[p + 1];
                continue;
            }
            if (p + 1 + len > d.Length) return null;
            labels.Add(Encoding.UTF8.GetString(d, p + 1, len));
            p += 1 + len;
        }
        return [.. labels];
    }
    public void Dispose()
    {
        if (_closed) return;
        // The goodbye has to be sent before _closed is set, because Multicast returns without
        // sending once _closed is true.
        try { Multicast(ip => ([.. Records(ip, true)], [])); } catch { }
        _closed = true;
        try { _socket.Close(); } catch { }
    }
}
