/*
 * Runs a TCP server that speaks an HTTP-like accessory protocol. A background thread accepts
 * sockets, and each connection gets its own thread that reads requests, dispatches them through
 * Handle, sends the reply and then runs an optional follow-up action. The unencrypted pair-setup
 * and pair-verify exchanges record controllers in HomeKitStore and derive a per-connection shared
 * secret. After a successful verify, Connection.Secure switches the socket to ChaCha20-Poly1305
 * frames and marks it verified. Verified connections can list accessories, read and write
 * characteristics, manage pairings if they are admin, and receive events pushed by Notify. The
 * connection list, the setup owner and the failed-setup counter are shared across threads.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MultiRoomPlayer.AirPlay;

namespace MultiRoomPlayer.Server;

/// <summary>
/// HAP-Server für HomeKit. Koppelt, verschlüsselt, und reicht Lesen/Schreiben/Ereignisse
/// an <see cref="HapAccessory"/> weiter.
/// </summary>
sealed class HapServer : IDisposable
{
    // TLV-Typen, die nur hier gebraucht werden
    const byte TlvSignature = 0x0A;
    /// <summary>
    /// The lowest bit of the permissions byte marks an admin controller, both when a pairing is
    /// added and when pairings are listed.
    /// </summary>
    const byte TlvPermissions = 0x0B;
    /// <summary>
    /// Separates consecutive pairing entries in the list response. It carries an empty value.
    /// </summary>
    const byte TlvSeparator = 0xFF;

    // Statuscodes für HTTP 207-Antworten
    const int StatusOk = 0;
    /// <summary>
    /// Nonzero codes go into per-row statuses of 207 responses or into the single status of 400/470
    /// bodies.
    /// </summary>
    const int StatusNoAccess = -70401;
    const int StatusCommunication = -70402;
    const int StatusReadOnly = -70404;
    const int StatusWriteOnly = -70405;
    const int StatusNoNotify = -70406;
    const int StatusNotFound = -70409;
    const int StatusInvalid = -70410;

    readonly HomeKitStore _store;
    /// <summary>
    /// Called on every lookup, so each request sees the accessory list as it is at that moment.
    /// </summary>
    readonly Func<List<HapAccessory>> _accessories;
    readonly Action<string> _log;
    readonly TcpListener _listener;
    readonly List<Connection> _connections = [];
    /// <summary>
    /// Guards _setupOwner and _setupAt. Only one connection owns a pair-setup at a time, for up to
    /// 30 seconds.
    /// </summary>
    readonly object _setupLock = new();
    Connection? _setupOwner;
    DateTime _setupAt;
    /// <summary>
    /// Counts wrong setup codes. At 100, M1 is refused until a successful setup resets the counter
    /// to zero.
    /// </summary>
    int _failedSetups;
    /// <summary>
    /// Volatile so the accept and serve loops on other threads see a shutdown.
    /// </summary>
    volatile bool _closed;
    public int Port { get; }

    /// <summary>
    /// Raised after a setup pairing, an admin add, and a removal once the affected connections are
    /// closed.
    /// </summary>
    public event Action? PairingChanged;

    public HapServer(HomeKitStore store, Func<List<HapAccessory>> accessories, int port, Action<string> log)
    {
        _store = store;
        _accessories = accessories;
        _log = log;
        TcpListener? listener = null;
        // Tries up to ten consecutive ports. With port 5000 it tries 5000 through 5009, and the
        // first listener that starts wins and sets Port.
        for (int p = port; p < port + 10 && listener is null; p++)
        {
            try { var l = new TcpListener(IPAddress.Any, p); l.Start(); listener = l; Port = p; }
            catch (SocketException) { }
        }
        // If all ten ports fail, construction throws and no accept thread is started.
        _listener = listener ?? throw new IOException($"Kein freier Port ab {port} für HomeKit");
        // The accept thread starts inside the constructor, so connections can arrive before the
        // caller has subscribed to PairingChanged.
        new Thread(AcceptLoop) { IsBackground = true, Name = "HomeKit" }.Start();
    }

    /// <summary>
    /// Accept failures after Stop end the loop once _closed is set. Other failures sleep 100 ms so
    /// the loop does not spin.
    /// </summary>
    void AcceptLoop()
    {
        while (!_closed)
        {
            try
            {
                var tcp = _listener.AcceptTcpClient();
                tcp.NoDelay = true;                  // Ereignisse müssen ohne Verzögerung raus
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                var c = new Connection(tcp);
                lock (_connections)
                {
                    // At 32 connections, the oldest is closed and dropped before the new one is
                    // added. Its Serve thread then fails on read and runs its own cleanup.
                    if (_connections.Count >= 32) { _connections[0].Close(); _connections.RemoveAt(0); }
                    _connections.Add(c);
                }
                new Thread(() => Serve(c)) { IsBackground = true, Name = "HomeKit-Verbindung" }.Start();
            }
            catch { if (_closed) break; Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Loops until ReadRequest returns null (peer closed or buffer too large) or something throws.
    /// The finally block then releases the connection and any setup ownership.
    /// </summary>
    void Serve(Connection c)
    {
        try
        {
            while (!_closed)
            {
                var req = c.ReadRequest();
                if (req is null) break;
                var (response, after) = Handle(c, req);
                c.Send(response);
                // Pair-verify uses this action to switch on encryption. Switching first would
                // encrypt the M4 reply, which the controller still expects in plaintext.
                after?.Invoke();   // erst nach dem Antwort-Senden — sonst reisst die Leitung
            }
        }
        catch { }
        finally
        {
            c.Close();
            lock (_connections) _connections.Remove(c);
            // Releasing ownership here lets another connection start setup at once instead of
            // waiting out the 30-second window.
            lock (_setupLock) if (ReferenceEquals(_setupOwner, c)) _setupOwner = null;
        }
    }

    // ---------------------------------------------------------------- HTTP-Antworten

    static byte[] Http(int status, string contentType, byte[] body)
    {
        // A 204 response has no headers or body, so contentType and body are ignored.
        if (status == 204) return Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\n\r\n");
        // Any unlisted status keeps its number but gets the reason text "Error".
        string reason = status switch { 200 => "OK", 207 => "Multi-Status", 400 => "Bad Request",
            404 => "Not Found", 422 => "Unprocessable Entity", 470 => "Connection Authorization Required",
            _ => "Error" };
        // Content-Length is the body's byte count. A 15-byte JSON body yields "Content-Length:
        // 15".
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\n\r\n");
        var res = new byte[head.Length + body.Length];
        head.CopyTo(res, 0);
        body.CopyTo(res, head.Length);
        return res;
    }

    static byte[] Json(int status, object body) => Http(status, "application/hap+json", JsonSerializer.SerializeToUtf8Bytes(body));
    static byte[] Tlv(params (byte type, byte[] value)[] items) => Http(200, "application/pairing+tlv8", Tlv8.Encode(items));

    /// <summary>
    /// Pairing errors are reported inside a 200 TLV response, as a State byte plus an Error byte,
    /// not through the HTTP status.
    /// </summary>
    static byte[] TlvError(byte state, byte error) => Tlv((Tlv8.State, [state]), (Tlv8.Error, [error]));

    // ---------------------------------------------------------------- Vorgänge

    /// <summary>Liefert die Antwort und eine optionale Aktion, die erst NACH dem Senden ausgeführt wird.</summary>
    (byte[] response, Action? after) Handle(Connection c, Request r)
    {
        // Kopplung und Identifizieren laufen ohne Verschlüsselung
        if (r.Method == "POST" && r.Path is "/pair-setup" or "/pair-verify" or "/identify")
        {
            // Identify answers 204 only while unpaired. Once paired, it answers 400 with
            // StatusNoAccess.
            return r.Path switch
            {
                "/pair-setup" => (PairSetup(c, r.Body), null),
                "/pair-verify" => PairVerify(c, r.Body),
                _ => (!_store.IsPaired ? Http(204, "", []) : Json(400, new { status = StatusNoAccess }), null),
            };
        }

        // Every other path needs a connection that has completed pair-verify. Otherwise the reply
        // is 470.
        if (!c.Verified)
            return (Json(470, new { status = StatusNoAccess }), null);

        // /prepare is acknowledged without storing anything.
        return (r.Method, r.Path) switch
        {
            ("GET", "/accessories") => (Json(200, new { accessories = _accessories().Select(Describe) }), null),
            ("GET", "/characteristics") => (ReadCharacteristics(r.Query), null),
            ("PUT", "/characteristics") => (WriteCharacteristics(c, r.Body), null),
            ("PUT", "/prepare") => (Json(200, new { status = StatusOk }), null),
            ("POST", "/pairings") => Pairings(c, r.Body),
            _ => (Http(404, "application/hap+json", []), null),
        };
    }

    // --- Einrichtung ---------------------------------------------------------

    byte[] PairSetup(Connection c, byte[] body)
    {
        var tlv = Tlv8.Decode(body);
        // The state comes from a one-byte State TLV. A missing or longer value becomes 0 and falls
        // through to the default error.
        int state = tlv.TryGetValue(Tlv8.State, out var m) && m.Length == 1 ? m[0] : 0;
        switch (state)
        {
            case 1:
                if (_store.IsPaired) return TlvError(2, 6);     // schon gekoppelt
                if (_failedSetups >= 100) return TlvError(2, 5); // zu viele Fehlversuche
                // Another connection is refused only while its ownership is younger than 30
                // seconds. An older owner is displaced, and the same connection may restart.
                lock (_setupLock)
                {
                    if (_setupOwner is not null && !ReferenceEquals(_setupOwner, c)
                        && DateTime.UtcNow - _setupAt < TimeSpan.FromSeconds(30))
                        return TlvError(2, 7);                   // besetzt
                    _setupOwner = c; _setupAt = DateTime.UtcNow;
                }
                // Each M1 creates a fresh SrpServer, so a restarted setup discards the previous
                // exchange.
                c.Srp = new SrpServer("Pair-Setup", _store.SetupCode);
                return Tlv((Tlv8.State, [2]), (Tlv8.PublicKey, c.Srp.PublicB), (Tlv8.Salt, c.Srp.Salt));

            case 3:
                // M3 is only valid after M1 on the same connection, because Srp is per connection.
                if (c.Srp is null || !tlv.TryGetValue(Tlv8.PublicKey, out var pkA) || !tlv.TryGetValue(Tlv8.Proof, out var mA))
                    return TlvError(4, 2);
                var m2 = c.Srp.Verify(pkA, mA);
                if (m2 is null)
                {
                    // A wrong proof clears the SRP state and frees ownership, so a new attempt
                    // must start again from M1.
                    _failedSetups++;
                    c.Srp = null;
                    lock (_setupLock) _setupOwner = null;
                    _log("HomeKit: Einrichtungscode falsch");
                    return TlvError(4, 2);
                }
                // SetupKey is derived from the SRP session key. M5 cannot proceed without it.
                c.SetupKey = HapCrypto.Hkdf(c.Srp.SessionKey, "Pair-Setup-Encrypt-Salt", "Pair-Setup-Encrypt-Info");
                return Tlv((Tlv8.State, [4]), (Tlv8.Proof, m2));

            case 5:
                if (c.Srp is null || c.SetupKey is null || !tlv.TryGetValue(Tlv8.EncryptedData, out var sealed5))
                    return TlvError(6, 2);
                // Open returns null when decryption or authentication fails.
                var inner = HapCrypto.Open(c.SetupKey, "PS-Msg05", sealed5);
                if (inner is null) return TlvError(6, 2);
                var t = Tlv8.Decode(inner);
                if (!t.TryGetValue(Tlv8.Identifier, out var ctrlId) || !t.TryGetValue(Tlv8.PublicKey, out var ctrlKey) || !t.TryGetValue(TlvSignature, out var ctrlSig))
                    return TlvError(6, 2);
                var ctrlHkdf = HapCrypto.Hkdf(c.Srp.SessionKey, "Pair-Setup-Controller-Sign-Salt", "Pair-Setup-Controller-Sign-Info");
                // The controller's signature covers HKDF output, then identifier, then public key.
                // It is checked against the public key sent in the same message.
                if (!HapCrypto.Verify(ctrlKey, [.. ctrlHkdf, .. ctrlId, .. ctrlKey], ctrlSig)) return TlvError(6, 2);
                // Checked again because another connection may have completed setup while this one
                // was between M3 and M5.
                if (_store.IsPaired) return TlvError(6, 6);

                // The controller paired through setup is stored as admin.
                _store.AddOrUpdate(Encoding.UTF8.GetString(ctrlId), ctrlKey, true);

                var mySalt = HapCrypto.Hkdf(c.Srp.SessionKey, "Pair-Setup-Accessory-Sign-Salt", "Pair-Setup-Accessory-Sign-Info");
                var idBytes = Encoding.UTF8.GetBytes(_store.DeviceId);
                // The accessory signs its own HKDF output, device id and public key in that order,
                // mirroring the controller's M5 signature.
                var sig = HapCrypto.Sign(_store.SecretKey, [.. mySalt, .. idBytes, .. _store.PublicKey]);
                var sub = Tlv8.Encode((Tlv8.Identifier, idBytes), (Tlv8.PublicKey, _store.PublicKey), (TlvSignature, sig));
                var sealed6 = HapCrypto.Seal(c.SetupKey, "PS-Msg06", sub);

                // Clearing the SRP state stops M3 or M5 from being replayed on this connection.
                // The counter resets after a success.
                c.Srp = null; c.SetupKey = null;
                lock (_setupLock) _setupOwner = null;
                _failedSetups = 0;
                _log("HomeKit: gekoppelt");
                PairingChanged?.Invoke();
                return Tlv((Tlv8.State, [6]), (Tlv8.EncryptedData, sealed6));
        }
        // Unknown states reply with the next state number and error 1. State 7 yields TlvError(8,
        // 1), and a missing state yields TlvError(1, 1).
        return TlvError((byte)(state + 1), 1);
    }

    (byte[] response, Action? after) PairVerify(Connection c, byte[] body)
    {
        var tlv = Tlv8.Decode(body);
        int state = tlv.TryGetValue(Tlv8.State, out var m) && m.Length == 1 ? m[0] : 0;
        switch (state)
        {
            case 1:
                if (!tlv.TryGetValue(Tlv8.PublicKey, out var peerPub)) return (TlvError(2, 2), null);
                // A new ephemeral key pair is made for every verify, so each session gets its own
                // shared secret.
                var (ownPriv, ownPub) = HapCrypto.NewCurveKey();
                var shared = HapCrypto.Agree(ownPriv, peerPub);
                // A null agreement result, for example from an unusable peer key, ends verify with
                // an error.
                if (shared is null) return (TlvError(2, 2), null);
                var idBytes = Encoding.UTF8.GetBytes(_store.DeviceId);
                // The accessory signs own key, then device id, then peer key. The controller's M3
                // signature uses the mirrored order.
                var sig = HapCrypto.Sign(_store.SecretKey, [.. ownPub, .. idBytes, .. peerPub]);
                // These values are kept on the connection because M3 arrives as a separate
                // request.
                c.VerifyShared = shared;
                c.VerifyKey = HapCrypto.Hkdf(shared, "Pair-Verify-Encrypt-Salt", "Pair-Verify-Encrypt-Info");
                c.VerifyOwn = ownPub; c.VerifyPeer = peerPub;
                var sealed2 = HapCrypto.Seal(c.VerifyKey, "PV-Msg02", Tlv8.Encode((Tlv8.Identifier, idBytes), (TlvSignature, sig)));
                return (Tlv((Tlv8.State, [2]), (Tlv8.PublicKey, ownPub), (Tlv8.EncryptedData, sealed2)), null);

            case 3:
                // M3 without a preceding M1 on this connection has no keys and is rejected.
                if (c.VerifyKey is null || c.VerifyShared is null || !tlv.TryGetValue(Tlv8.EncryptedData, out var enc))
                    return (TlvError(4, 2), null);
                var inner = HapCrypto.Open(c.VerifyKey, "PV-Msg03", enc);
                if (inner is null) return (TlvError(4, 2), null);
                var t = Tlv8.Decode(inner);
                if (!t.TryGetValue(Tlv8.Identifier, out var ctrlId) || !t.TryGetValue(TlvSignature, out var ctrlSig))
                    return (TlvError(4, 2), null);
                var controller = Encoding.UTF8.GetString(ctrlId);
                // An unknown controller identifier gets the same error as a bad signature.
                var p = _store.Find(controller);
                if (p is not null)
                {
                    var key = Convert.FromBase64String(p.Key);
                    // The peer key comes first and the own key last, the reverse of the
                    // accessory's M1 signature.
                    byte[] material = [.. c.VerifyPeer!, .. ctrlId, .. c.VerifyOwn!];
                    if (HapCrypto.Verify(key, material, ctrlSig))
                    {
                        // shared vorher festhalten; erst nach dem Senden wird die Leitung verschlüsselt.
                        var sharedKey = c.VerifyShared;
                        // The M4 reply goes out in plaintext. Only afterwards does the action
                        // switch the connection to encryption and discard the verify state.
                        return (Tlv((Tlv8.State, [4])),
                            () => { c.Secure(sharedKey, controller, p.Admin); c.VerifyPeer = c.VerifyShared = c.VerifyKey = c.VerifyOwn = null; });
                    }
                }
                return (TlvError(4, 2), null);
        }
        return (TlvError((byte)(state + 1), 1), null);
    }

    // --- Verwaltung ----------------------------------------------------------

    (byte[] response, Action? after) Pairings(Connection c, byte[] body)
    {
        var tlv = Tlv8.Decode(body);
        // The admin check runs before the method is read, so non-admins get the same error for
        // every method.
        if (!c.Admin) return (TlvError(2, 2), null);   // nur Administratoren dürfen das

        // A missing or multi-byte Method TLV becomes -1 and reaches the default error.
        int method = tlv.TryGetValue(Tlv8.Method, out var m) && m.Length == 1 ? m[0] : -1;
        switch (method)
        {
            // Adds a controller. An identifier that is already known is accepted only with an
            // identical key, and its admin flag is then updated.
            case 3:
                if (!tlv.TryGetValue(Tlv8.Identifier, out var id) || !tlv.TryGetValue(Tlv8.PublicKey, out var key)) return (TlvError(2, 1), null);
                var name = Encoding.UTF8.GetString(id);
                var existing = _store.Find(name);
                if (existing is not null)
                {
                    // Bekannte Kennung mit anderem Schlüssel wird abgelehnt.
                    var existingKey = Convert.FromBase64String(existing.Key);
                    if (!key.AsSpan().SequenceEqual(existingKey))
                        return (TlvError(2, 1), null);
                }
                // Only bit 0 of a one-byte permissions value counts. A missing value means
                // non-admin.
                bool admin = tlv.TryGetValue(TlvPermissions, out var perms) && perms.Length == 1 && (perms[0] & 1) != 0;
                _store.AddOrUpdate(name, key, admin);
                PairingChanged?.Invoke();
                return (Tlv((Tlv8.State, [2])), null);

            // Removes a controller. The affected connections are closed only after the reply is
            // sent, so a controller removing itself still receives its answer.
            case 4:
                if (!tlv.TryGetValue(Tlv8.Identifier, out var rid)) return (TlvError(2, 1), null);
                var removed = Encoding.UTF8.GetString(rid);
                _store.Remove(removed);
                _log("HomeKit: Kopplung entfernt");
                return (Tlv((Tlv8.State, [2])), () =>
                {
                    // Evaluated after the removal: if no pairing is left, every connection is
                    // closed, not just those of the removed controller.
                    bool none = !_store.IsPaired;
                    List<Connection> doomed;
                    lock (_connections)
                        doomed = _connections.Where(x => none || x.Controller == removed).ToList();

                    foreach (var x in doomed)
                        x.Close();

                    PairingChanged?.Invoke();
                });

            case 5:
                // With two pairings the output is State, Id, Key, Perms, Separator, Id, Key,
                // Perms.
                var list = new List<(byte, byte[])> { (Tlv8.State, [2]) };
                var pairings = _store.All();
                for (int k = 0; k < pairings.Count; k++)
                {
                    if (k > 0) list.Add((TlvSeparator, []));
                    list.Add((Tlv8.Identifier, Encoding.UTF8.GetBytes(pairings[k].Id)));
                    list.Add((Tlv8.PublicKey, Convert.FromBase64String(pairings[k].Key)));
                    list.Add((TlvPermissions, [(byte)(pairings[k].Admin ? 1 : 0)]));
                }
                return (Tlv(list.ToArray()), null);
        }
        return (TlvError(2, 1), null);
    }

    // --- Geräteverzeichnis ---------------------------------------------------

    static object Describe(HapAccessory a) => new
    {
        aid = a.Aid,
        services = a.Services.Select(s =>
        {
            var d = new Dictionary<string, object?> { ["iid"] = s.Iid, ["type"] = s.Type };
            // The primary flag is emitted only when true, so non-primary services omit the key.
            if (s.Primary) d["primary"] = true;
            d["characteristics"] = s.Characteristics.Select(Describe).ToList();
            return d;
        })
    };

    static Dictionary<string, object?> Describe(HapCharacteristic ch)
    {
        var d = new Dictionary<string, object?>
        {
            ["iid"] = ch.Iid, ["type"] = ch.Type, ["perms"] = ch.Perms, ["format"] = ch.Format
        };
        // A value is included only for readable characteristics. It is null when Get is unset.
        if (ch.Perms.Contains("pr")) d["value"] = ch.Get?.Invoke();
        if (ch.Unit is not null) d["unit"] = ch.Unit;
        // Range metadata appears only when Max is set. With Max 100 and no Min or Step, this gives
        // min 0, max 100, step 1.
        if (ch.Max is not null) { d["minValue"] = ch.Min ?? 0; d["maxValue"] = ch.Max; d["minStep"] = ch.Step ?? 1; }
        return d;
    }

    /// <summary>
    /// Takes the first accessory with that aid and searches its services in order for the iid.
    /// Returns null if either is missing.
    /// </summary>
    HapCharacteristic? Find(int aid, int iid)
    {
        var a = _accessories().FirstOrDefault(x => x.Aid == aid);
        return a?.Services.SelectMany(s => s.Characteristics).FirstOrDefault(ch => ch.Iid == iid);
    }

    byte[] ReadCharacteristics(string query)
    {
        // Pairs without '=' are dropped and values are URL-unescaped. "id=1.10,1.11&meta=1"
        // becomes id and meta entries.
        var q = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        if (!q.TryGetValue("id", out var ids))
            return Json(400, new { status = StatusInvalid });

        bool meta = q.GetValueOrDefault("meta") == "1";
        bool perms = q.GetValueOrDefault("perms") == "1";
        bool type = q.GetValueOrDefault("type") == "1";

        var rows = new List<Dictionary<string, object?>>();
        bool anyError = false;
        foreach (var part in ids.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = part.Split('.');
            // A malformed entry produces no row but still turns the response into 207.
            if (p.Length != 2 || !int.TryParse(p[0], out int aid) || !int.TryParse(p[1], out int iid))
            { anyError = true; continue; }
            var row = new Dictionary<string, object?> { ["aid"] = aid, ["iid"] = iid };
            var ch = Find(aid, iid);
            if (ch is null) { row["status"] = StatusNotFound; anyError = true; }
            else if (!ch.Perms.Contains("pr")) { row["status"] = StatusWriteOnly; anyError = true; }
            else
            {
                row["value"] = ch.Get?.Invoke();
                if (perms) row["perms"] = ch.Perms;
                if (type) row["type"] = ch.Type;
                if (meta)
                {
                    row["format"] = ch.Format;
                    if (ch.Unit is not null) row["unit"] = ch.Unit;
                    if (ch.Max is not null) { row["minValue"] = ch.Min ?? 0; row["maxValue"] = ch.Max; row["minStep"] = ch.Step ?? 1; }
                }
            }
            rows.Add(row);
        }
        // With any error, successful rows also get an explicit StatusOk. For "1.10,9.9" with 9.9
        // unknown, row one has value and status 0, row two has -70409, and the reply is 207.
        if (anyError) foreach (var row in rows) row.TryAdd("status", StatusOk);
        return Json(anyError ? 207 : 200, new { characteristics = rows });
    }

    byte[] WriteCharacteristics(Connection c, byte[] body)
    {
        List<JsonElement> items;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The elements are cloned because the JsonDocument is disposed when the try block
            // ends. Any parse or shape failure gives 400.
            items = doc.RootElement.GetProperty("characteristics").EnumerateArray().Select(e => e.Clone()).ToList();
        }
        catch { return Json(400, new { status = StatusInvalid }); }

        var resolved = new List<(int aid, int iid, JsonElement elem, HapCharacteristic? ch)>();
        foreach (var e in items)
        {
            // A missing aid or iid rejects the whole request with 400 before any write runs.
            if (!e.TryGetProperty("aid", out var a) || !e.TryGetProperty("iid", out var i))
                return Json(400, new { status = StatusInvalid });
            resolved.Add((a.GetInt32(), i.GetInt32(), e, Find(a.GetInt32(), i.GetInt32())));
        }

        // In der Reihenfolge ausführen, die die Merkmale vorgeben
        var rows = new List<object>();
        bool anyError = false;
        // OrderBy is stable, and unknown characteristics sort as 0. Items with orders 2 and 1 run
        // the order-1 item first.
        foreach (var (aid, iid, elem, ch) in resolved.OrderBy(t => t.ch?.Order ?? 0))
        {
            int status = StatusOk;
            if (ch is null) status = StatusNotFound;
            else
            {
                // The event flag is handled before the value. A rejected ev leaves status nonzero,
                // so that item's value is not written.
                if (elem.TryGetProperty("ev", out var ev))
                {
                    if (!ch.Perms.Contains("ev")) status = StatusNoNotify;
                    else c.Subscribe(aid, iid, ev.ValueKind == JsonValueKind.True || (ev.ValueKind == JsonValueKind.Number && ev.GetInt32() != 0));
                }
                if (status == StatusOk && elem.TryGetProperty("value", out var v))
                {
                    if (!ch.Perms.Contains("pw") || ch.Set is null) status = StatusReadOnly;
                    else
                    {
                        // A throwing setter is logged and reported as StatusCommunication. The
                        // remaining items are still processed.
                        try { ch.Set(v); }
                        catch (Exception e) { _log($"HomeKit: Schreiben {aid}.{iid} fehlgeschlagen: {e.Message}"); status = StatusCommunication; }
                    }
                }
            }
            if (status != StatusOk) anyError = true;
            rows.Add(new { aid, iid, status });
        }
        // When every item succeeds, the reply is 204 with no body.
        if (!anyError) return Http(204, "", []);
        return Json(207, new { characteristics = rows });
    }

    /// <summary>Ereignisse an alle verschlüsselten Verbindungen, die es haben wollen.</summary>
    public void Notify(IReadOnlyCollection<(int aid, int iid, object? value)> changes)
    {
        if (changes.Count == 0) return;
        List<Connection> conns;
        // The verified connections are snapshotted under the lock, and sending happens outside it.
        lock (_connections) conns = _connections.Where(c => c.Verified).ToList();
        foreach (var c in conns)
        {
            // Each connection gets only the changes it subscribed to. Connections with none are
            // skipped.
            var rows = changes.Where(ch => c.Subscribed(ch.aid, ch.iid))
                .Select(ch => new { aid = ch.aid, iid = ch.iid, value = ch.value }).ToList();
            if (rows.Count == 0) continue;
            var body = JsonSerializer.SerializeToUtf8Bytes(new { characteristics = rows });
            // Events use an EVENT/1.0 status line but otherwise the same header layout as
            // responses.
            var head = Encoding.ASCII.GetBytes($"EVENT/1.0 200 OK\r\nContent-Type: application/hap+json\r\nContent-Length: {body.Length}\r\n\r\n");
            // Send encrypts under the connection's write lock, so events and replies do not
            // interleave. A failure closes the socket, and the Serve thread cleans up.
            try { c.Send([.. head, .. body]); }
            catch { c.Close(); }
        }
    }

    /// <summary>
    /// Counts only connections that have completed pair-verify.
    /// </summary>
    public int ConnectionCount { get { lock (_connections) return _connections.Count(c => c.Verified); } }

    public void CloseAll()
    {
        List<Connection> all;
        // The list is copied under the lock and closed outside it. Each Serve thread removes its
        // own entry.
        lock (_connections) all = [.. _connections];
        foreach (var c in all) c.Close();
    }

    public void Dispose()
    {
        // The flag is set before Stop, so the accept loop exits when the blocked accept call
        // fails.
        _closed = true;
        try { _listener.Stop(); } catch { }
        CloseAll();
    }

    // ---------------------------------------------------------------- Verbindung

    sealed record Request(string Method, string Path, string Query, byte[] Body);

    /// <summary>
    /// Holds the per-connection setup and verify state, event subscriptions, and the session keys
    /// with their nonce counters.
    /// </summary>
    sealed class Connection
    {
        TcpClient _tcp;
        readonly NetworkStream _stream;
        readonly List<byte> _plain = [];
        readonly object _write = new();
        readonly HashSet<(int, int)> _events = [];
        /// <summary>
        /// These keys stay null until Secure runs. Until then both directions are plaintext.
        /// </summary>
        byte[]? _readKey, _writeKey;
        /// <summary>
        /// One counter per direction starts at 0 and increases by one per frame.
        /// </summary>
        ulong _readCount, _writeCount;

        public SrpServer? Srp;
        public byte[]? SetupKey;
        public byte[]? VerifyShared, VerifyKey, VerifyOwn, VerifyPeer;

        public Connection(TcpClient tcp) { _tcp = tcp; _stream = tcp.GetStream(); }

        public string? Controller { get; private set; }
        public bool Admin { get; private set; }
        public bool Verified => Controller is not null;

        /// <summary>Bis hier liefen alle Sendungen im Klartext — ab jetzt verschlüsselt.</summary>
        public void Secure(byte[] shared, string controller, bool admin)
        {
            lock (_write)
            {
                // The key named for writes decrypts what the peer writes. The read-named key
                // encrypts what the peer reads.
                _readKey = HapCrypto.Hkdf(shared, "Control-Salt", "Control-Write-Encryption-Key");
                _writeKey = HapCrypto.Hkdf(shared, "Control-Salt", "Control-Read-Encryption-Key");
                Admin = admin;
                // Controller zuletzt: nimmt ihn ein anderer Thread schon wahr, müssen die Schlüssel gesetzt sein.
                Controller = controller;
            }
        }

        public void Subscribe(int aid, int iid, bool on)
        {
            // Subscriptions are keyed by the (aid, iid) pair. Adding a pair twice or removing an
            // absent one has no effect.
            lock (_events) { if (on) _events.Add((aid, iid)); else _events.Remove((aid, iid)); }
        }

        public bool Subscribed(int aid, int iid) { lock (_events) return _events.Contains((aid, iid)); }

        /// <summary>
        /// Loops because a single Read may return fewer bytes than requested. Returns false if the
        /// stream ends first.
        /// </summary>
        bool ReadExact(byte[] target)
        {
            int r = 0; 
            while (r < target.Length)
            {
                int n = _stream.Read(target, r, target.Length - r);
                if (n <= 0) return false;
                r += n;
            }
            return true;
        }

        bool Fill()
        {
            // In plaintext mode, whatever has arrived, up to 4096 bytes, is appended as is.
            if (_readKey is null)
            {
                var tmp = new byte[4096];
                int n = _stream.Read(tmp, 0, tmp.Length);
                if (n <= 0) return false;
                _plain.AddRange(tmp.AsSpan(0, n).ToArray());
                return true;
            }
            var lenBuf = new byte[2];
            if (!ReadExact(lenBuf)) return false;
            // The frame length is little-endian. Bytes 0x10, 0x02 give 0x0210 = 528 plaintext
            // bytes plus a 16-byte tag.
            int len = lenBuf[0] | (lenBuf[1] << 8);
            if (len > 1024) return false;
            var frame = new byte[len + 16];
            if (!ReadExact(frame)) return false;
            var nonce = new byte[12];
            // The nonce is four zero bytes followed by the 64-bit little-endian frame counter.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), _readCount++);
            var plain = new byte[len];
            using var aead = new ChaCha20Poly1305(_readKey);
            // The two length bytes serve as associated data. A tag mismatch throws, which ends the
            // connection through Serve.
            aead.Decrypt(nonce, frame.AsSpan(0, len), frame.AsSpan(len), plain, lenBuf);
            _plain.AddRange(plain);
            return true;
        }

        /// <summary>Liest einen vollständigen HTTP-Request; null bei Verbindungsende.</summary>
        public Request? ReadRequest()
        {
            while (true)
            {
                var parsed = TryParse();
                if (parsed is not null) return parsed;
                // More than 1 << 20 = 1048576 buffered bytes without a complete request ends the
                // connection.
                if (_plain.Count > 1 << 20) return null;     // Anfrage zu groß — abbrechen
                if (!Fill()) return null;
            }
        }

        Request? TryParse()
        {
            var all = _plain.ToArray();
            // Nothing is parsed until the blank line that ends the headers has arrived.
            int end = all.AsSpan().IndexOf("\r\n\r\n"u8);
            if (end < 0) return null;
            var head = Encoding.ASCII.GetString(all, 0, end).Split("\r\n");
            var first = head[0].Split(' ');
            // A request line without at least method and target throws and ends the connection.
            if (first.Length < 2) throw new InvalidDataException();
            int contentLength = 0;
            foreach (var h in head.Skip(1))
            {
                int i = h.IndexOf(':');
                // Header names are matched case-insensitively. If Content-Length appears twice,
                // the last one wins.
                if (i > 0 && h[..i].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    contentLength = int.Parse(h[(i + 1)..].Trim());
            }
            // A header end at 100 with Content-Length 20 needs 124 buffered bytes.
            int total = end + 4 + contentLength;
            if (all.Length < total) return null;      // Body noch unvollständig
            // Only this request's bytes are removed. Bytes of a following request stay buffered.
            _plain.RemoveRange(0, total);
            var target = first[1];
            int q = target.IndexOf('?');
            // The method is uppercased. The target is split at the first '?' into path and query.
            return new Request(first[0].ToUpperInvariant(), q < 0 ? target : target[..q], q < 0 ? "" : target[(q + 1)..], all.AsSpan(end + 4, contentLength).ToArray());
        }

        public void Send(byte[] data)
        {
            lock (_write)
            {
                // Before Secure, data is written unchanged.
                if (_writeKey is null) { _stream.Write(data, 0, data.Length); return; }
                using var aead = new ChaCha20Poly1305(_writeKey);
                var output = new MemoryStream();
                // Data is cut into frames of at most 1024 bytes. 2500 bytes become frames of 1024,
                // 1024 and 452, each with its own nonce.
                for (int o = 0; o < data.Length; o += 1024)
                {
                    int n = Math.Min(1024, data.Length - o);
                    var len = new byte[] { (byte)n, (byte)(n >> 8) };
                    var nonce = new byte[12];
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), _writeCount++);
                    var frame = new byte[n];
                    var tag = new byte[16];
                    aead.Encrypt(nonce, data.AsSpan(o, n), frame, tag, len);
                    output.Write(len); 
                    output.Write(frame); 
                    output.Write(tag);
                }
                // The whole response goes out in one write under the lock, so frames and nonce
                // counters stay in sequence.
                _stream.Write(output.GetBuffer(), 0, (int)output.Length);
            }
        }

        /// <summary>
        /// Exceptions are ignored so Close can be called from several cleanup paths.
        /// </summary>
        public void Close() { try { _tcp.Close(); } catch { } }
    }
}
