/*
 * Exposes the engine to HomeKit controllers. It builds a list of accessories whose characteristic
 * getters and setters read and drive the engine, serves that list through HapServer and advertises
 * the bridge through MdnsResponder. Start builds the accessories and then creates the server, the
 * responder and a polling timer. Each Tick compares a signature of the settings, devices and
 * favourites, rebuilds and re-announces when it changes, and then pushes changed evented values to
 * the server. Controller writes are queued onto one chained task, so engine calls run in arrival
 * order off the request thread.
 */
namespace MultiRoomPlayer.Server;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using QRCoder;

/// <summary>HomeKit bridge over the engine: one accessory for the player, one per AirPlay output and optionally one
/// per favourite station and a next-track button, each as an on/off function.</summary>
internal sealed class HomeKitBridge : IDisposable
{
    const string SvcInfo = "3E", SvcProtocol = "A2", SvcLight = "43", SvcFan = "40", SvcSwitch = "49";
    const string ChIdentify = "14", ChManufacturer = "20", ChModel = "21", ChName = "23", ChSerial = "30", ChFirmware = "52", ChVersion = "37";
    const string ChOn = "25", ChBrightness = "8", ChRotationSpeed = "29";
    /// <summary>
    /// Fixed instance ids for the control service; name uses 11 and the information service uses 1
    /// to 7. The bridge reuses 8 and 9 for its protocol service because it has no control service.
    /// </summary>
    const int IidMain = 8, IidOn = 9, IidLevel = 10;

    readonly Engine _engine;
    readonly HomeKitStore _store;
    readonly int _wantedPort;
    HapServer _server;
    MdnsResponder _mdns;
    System.Threading.Timer _timer;
    string _error;
    /// <summary>
    /// Set to 1 through Interlocked for the duration of a Tick, so a timer callback that overlaps a
    /// slow tick returns at once instead of running alongside it.
    /// </summary>
    int _ticking;
    readonly object _lock = new();
    List<HapAccessory> _accessories = new();
    string _signature = "";
    /// <summary>
    /// Previous poll's values keyed by (aid, iid); an empty map makes the next tick record a
    /// baseline without sending events.
    /// </summary>
    Dictionary<(int aid, int iid), object> _last = new();
    /// <summary>
    /// Deadlines after which an on/off value is sent even if unchanged; Set handlers write it from
    /// server threads, so access locks on the dictionary itself.
    /// </summary>
    readonly Dictionary<(int, int), DateTime> _recheck = new();
    /// <summary>
    /// Tail of the queue of write actions; Do appends to it under _lock.
    /// </summary>
    System.Threading.Tasks.Task _work = System.Threading.Tasks.Task.CompletedTask;

    public HomeKitBridge(Engine engine)
    {
        _engine = engine;
        _store = HomeKitStore.Load(System.IO.Path.Combine(engine.ConfigDir, "homekit.json"));
        // A value that fails to parse or falls outside 1..65535, e.g. "0" or "70000", falls back
        // to 51827.
        _wantedPort = int.TryParse(Environment.GetEnvironmentVariable("HOMEKIT_PORT"), out var p) && p > 0 && p < 65536 ? p : 51827;
        engine.HomeKitState = Info;
    }

    /// <summary>
    /// Last four characters of the device id with colons removed; an id ending in ":3F:A2" gives
    /// "3FA2".
    /// </summary>
    string Suffix { get { var s = _store.DeviceId.Replace(":", ""); return s[^4..]; } }
    string BridgeName => "MultiRoomPlayer.com " + Suffix;
    static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");

    public void Start()
    {
        lock (_lock)
        {
            // Returns without effect when disabled or already running, so repeated
            // Configure(enabled: true) calls do not create a second server.
            if (!_store.Enabled || _server != null) return;
            try
            {
                // Accessories must exist before the server starts; the server gets a lambda that
                // reads the field on each call, so later rebuilds are picked up.
                Rebuild();
                _server = new HapServer(_store, () => _accessories, _wantedPort, Log);
                _server.PairingChanged += () => _mdns?.Announce();
                _mdns = new MdnsResponder(BridgeName, "_hap._tcp", "MultiRoomPlayer-" + Suffix, _server.Port, Txt, Log);
                // First tick after 500 ms, then every 400 ms.
                _timer = new System.Threading.Timer(_ => Tick(), null, 500, 400);
                _error = null;
                Log($"HomeKit: Bridge läuft auf Port {_server.Port} ({(_store.IsPaired ? "gekoppelt" : "wartet auf Kopplung")})");
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                Log("HomeKit: Start fehlgeschlagen: " + ex.Message);
                // Disposes whatever was created so _server stays null and a later Start can retry;
                // the message stays readable through Info.
                StopLocked();
            }
        }
    }

    /// <summary>
    /// Caller must hold _lock. The timer goes first so no new ticks are scheduled while the
    /// responder and server are disposed.
    /// </summary>
    void StopLocked()
    {
        _timer?.Dispose(); _timer = null;
        _mdns?.Dispose(); _mdns = null;
        _server?.Dispose(); _server = null;
    }

    public void Dispose() { lock (_lock) StopLocked(); }

    /// <summary>
    /// c# changes when the accessory layout changes (see Tick), sf is 1 while unpaired, and ci=2
    /// matches the category encoded in SetupUri.
    /// </summary>
    IEnumerable<string> Txt() => new[]
    {
        $"c#={_store.ConfigNumber}", "ff=0", "id=" + _store.DeviceId, "md=MultiRoomPlayer.com", "pv=1.1", "s#=1",
        $"sf={(_store.IsPaired ? 0 : 1)}", "ci=2",
        // Setup hash: first 4 bytes of SHA-512(setup id + device id), base64.
        "sh=" + Convert.ToBase64String(System.Security.Cryptography.SHA512.HashData(Encoding.ASCII.GetBytes(_store.SetupId + _store.DeviceId)).AsSpan(0, 4))
    };

    /// <summary>
    /// Reads _server once into a local so running, port and connections come from the same
    /// instance; outputs is the accessory count minus one, floored at zero.
    /// </summary>
    public object Info()
    {
        var server = _server;
        return new
        {
            enabled = _store.Enabled, running = server != null, paired = _store.IsPaired,
            pairings = _store.PairingCount, connections = server?.ConnectionCount ?? 0,
            deviceId = _store.DeviceId, name = BridgeName, setupCode = _store.SetupCode, setupUri = SetupUri(),
            port = server?.Port ?? 0, kind = _store.Kind, radio = _store.Radio, next = _store.Next,
            outputs = Math.Max(0, _accessories.Count - 1), error = _error
        };
    }

    /// <summary>
    /// Null arguments keep the stored values and unrecognised kinds are ignored. The store is saved
    /// before starting or stopping; a changed kind reaches the accessories on the next Tick through
    /// the signature.
    /// </summary>
    public void Configure(bool? enabled, string kind, bool? radio, bool? next)
    {
        if (kind is "fan" or "light" or "switch") _store.Kind = kind;
        if (radio.HasValue) _store.Radio = radio.Value;
        if (next.HasValue) _store.Next = next.Value;
        if (enabled.HasValue) _store.Enabled = enabled.Value;
        _store.Save();
        if (enabled == true) Start(); else if (enabled == false) lock (_lock) StopLocked();
    }

    /// <summary>
    /// Clears stored pairings, closes open connections, and re-announces so the TXT record reflects
    /// the new pairing state.
    /// </summary>
    public void ResetPairings()
    {
        _store.ClearPairings();
        _server?.CloseAll();
        _mdns?.Announce();
        Log("HomeKit: Kopplungen zurückgesetzt");
    }

    string SetupUri()
    {
        // X-HM://<9 base36 digits: category 2 << 31 | flags 2 << 27 | setup code>+<setup id>
        ulong value = ((ulong)2 << 31) | ((ulong)2 << 27) | ulong.Parse(_store.SetupCode.Replace("-", ""));
        var chars = new char[9];
        const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        // Fills from the right, so unused leading positions are '0'; the value stays far below
        // 36^9, so nine digits always hold it.
        for (int i = 8; i >= 0; i--) { chars[i] = digits[(int)(value % 36)]; value /= 36; }
        return "X-HM://" + new string(chars) + _store.SetupId;
    }

    public string QrSvg()
    {
        using var data = new QRCodeGenerator().CreateQrCode(SetupUri(), QRCodeGenerator.ECCLevel.Q);
        // Error correction level Q, 8 pixels per module.
        return new SvgQRCode(data).GetGraphic(8);
    }

    // ---- Accessory model ----

    static string CleanName(string name, string fallback)
    {
        // Curly apostrophes become straight ones and every other non-letter, non-digit becomes a
        // space. Runs of spaces are collapsed, outer apostrophes trimmed, and the result cut to 60
        // characters, e.g. "Küche – Süd!" becomes "Küche Süd"; an empty result returns the
        // fallback.
        var clean = new StringBuilder();
        foreach (var c in name.Replace('’', '\''))
            clean.Append(char.IsLetterOrDigit(c) || c == '\'' ? c : ' ');
        var compact = string.Join(' ', clean.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim('\'');
        if (compact.Length > 60) compact = compact[..60].TrimEnd();
        return compact.Length > 0 ? compact : fallback;
    }

    /// <summary>
    /// A controller may send on as a boolean or a number; any nonzero number counts as on, and
    /// anything else counts as off.
    /// </summary>
    static bool AsBool(JsonElement v) => v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0;

    void Do(Action action)
    {
        // Each action runs after the previous one whatever its outcome, so one failing write
        // neither stops later ones nor escapes unlogged.
        lock (_lock) _work = _work.ContinueWith(_ => { try { action(); } catch (Exception ex) { Log("HomeKit: " + ex.Message); } }, System.Threading.Tasks.TaskScheduler.Default);
    }

    HapAccessory Accessory(int aid, string name, string model, string serial, HapService main)
    {
        // Identify is write-only and its writes are ignored.
        var info = new HapService
        {
            Iid = 1, Type = SvcInfo,
            Characteristics =
            {
                new HapCharacteristic { Iid = 2, Type = ChIdentify, Perms = ["pw"], Set = _ => { } },
                new HapCharacteristic { Iid = 3, Type = ChManufacturer, Format = "string", Get = () => "garnonia" },
                new HapCharacteristic { Iid = 4, Type = ChModel, Format = "string", Get = () => model },
                new HapCharacteristic { Iid = 5, Type = ChName, Format = "string", Get = () => name },
                new HapCharacteristic { Iid = 6, Type = ChSerial, Format = "string", Get = () => serial },
                new HapCharacteristic { Iid = 7, Type = ChFirmware, Format = "string", Get = () => _engine.Version }
            }
        };
        // main is null only for the bridge accessory.
        return new HapAccessory { Aid = aid, Services = main == null ? new List<HapService> { info } : new List<HapService> { info, main } };
    }

    HapService Control(string kind, string name, int aid, Func<bool> isOn, Action<bool> setOn,
        Func<int> level = null, Action<int> setLevel = null)
    {
        // Without a level getter, or with kind "switch", the service is a plain switch with just
        // on and name; otherwise it is a light with integer brightness or a fan with float speed,
        // both 0 to 100.
        var hasLevel = level != null && kind != "switch";
        var service = new HapService
        {
            Iid = IidMain, Type = hasLevel ? (kind == "light" ? SvcLight : SvcFan) : SvcSwitch, Primary = true,
            Characteristics =
            {
                new HapCharacteristic
                {
                    Iid = IidOn, Type = ChOn, Perms = ["pr", "pw", "ev"], Order = 2,
                    Get = () => isOn() ? 1 : 0,
                    // Re-send the state shortly after the write; the action itself runs in the background
                    Set = v =>
                    {
                        var on = AsBool(v);
                        Recheck(aid, IidOn);
                        Do(() => setOn(on));
                    }
                }
            }
        };
        if (hasLevel)
            service.Characteristics.Add(new HapCharacteristic
            {
                Iid = IidLevel, Type = kind == "light" ? ChBrightness : ChRotationSpeed, Format = kind == "light" ? "int" : "float", Perms = ["pr", "pw", "ev"], Unit = "percentage",
                Min = 0, Max = 100, Step = 1, Order = 1,
                Get = () => level(),
                Set = v => { var value = (int)Math.Round(Math.Clamp(v.GetDouble(), 0, 100)); Do(() => setLevel(value)); }
            });
        service.Characteristics.Add(new HapCharacteristic { Iid = 11, Type = ChName, Format = "string", Get = () => name });
        return service;
    }

    /// <summary>
    /// A second write before the deadline just moves it 1.5 s further out.
    /// </summary>
    void Recheck(int aid, int iid) { lock (_recheck) _recheck[(aid, iid)] = DateTime.UtcNow.AddSeconds(1.5); }

    /// <summary>
    /// Accessory ids come from the store keyed by stable strings, so they survive restarts and
    /// reordering. The new list replaces _accessories in one assignment, so readers see either the
    /// old list or the complete new one.
    /// </summary>
    void Rebuild()
    {
        var kind = _store.Kind;
        var list = new List<HapAccessory>();
        // Bridge information
        var bridge = Accessory(1, BridgeName, "MultiRoomPlayer.com", _store.DeviceId, null);
        bridge.Services.Add(new HapService { Iid = 8, Type = SvcProtocol, Characteristics = { new HapCharacteristic { Iid = 9, Type = ChVersion, Format = "string", Get = () => "1.1.0" } } });
        list.Add(bridge);
        // Main player function
        var playerAid = _store.Aid("player");
        list.Add(Accessory(playerAid, "MultiRoomPlayer", "Player", "player", Control(kind, "MultiRoomPlayer", playerAid,
            () => _engine.IsPlaying,
            on => { if (on != _engine.IsPlaying) { if (on) _engine.Toggle(); else _engine.Pause(); } },
            () => _engine.MasterVolume, v => _engine.SetVolume(v))));
        // Each output
        foreach (var device in _engine.DeviceList())
        {
            var host = device.Host;
            var deviceAid = _store.Aid("dev:" + host);
            var name = CleanName(device.Name, "Speaker");
            list.Add(Accessory(deviceAid, name, "AirPlay 2 Speaker", host, Control(kind, name, deviceAid,
                () => _engine.IsPlaying && _engine.DeviceList().Any(x => x.Host == host && x.Selected),
                on =>
                {
                    _engine.SetDevice(host, on, null);
                    // Selecting an output while paused also starts playback.
                    if (on && !_engine.IsPlaying) _engine.Toggle();
                },
                () => (int)Math.Round(_engine.DeviceList().FirstOrDefault(x => x.Host == host)?.Volume ?? 0),
                v => _engine.SetDevice(host, null, v))));
        }
        // Favourite radio stations
        if (_store.Radio)
            foreach (var station in _engine.Favorites().Take(40))
            {
                var stationAid = _store.Aid("radio:" + station.Uuid);
                var name = CleanName(station.Name, "Radio");
                list.Add(Accessory(stationAid, name, "Radio", station.Uuid.Length > 0 ? station.Uuid : name, Control("switch", name, stationAid,
                    () => _engine.IsPlaying && _engine.CurrentStationUuid == station.Uuid,
                    on => { if (on) _engine.PlayRadio(station); else if (_engine.CurrentStationUuid == station.Uuid) _engine.Pause(); })));
            }
        // A tile to skip to the next track
        if (_store.Next)
        {
            var nextTrackAid = _store.Aid("next");
            list.Add(Accessory(nextTrackAid, "Next Track", "Button", "next", Control("switch", "Next Track", nextTrackAid,
                () => false, on => { if (on) _engine.Skip(1); })));
        }
        _accessories = list;
    }

    string Signature()
    {
        // Covers the settings, each host and name, and favourites when radio is on; volume and
        // playing state are left out because Tick polls them.
        return $"{_store.Kind}|{_store.Radio}|{_store.Next}|" +
            string.Join(';', _engine.DeviceList().Select(d => d.Host + "=" + d.Name)) + "|" +
            (_store.Radio ? string.Join(';', _engine.Favorites().Take(40).Select(f => f.Uuid + "=" + f.Name)) : "");
    }

    void Tick()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var server = _server;
            if (server == null) return;
            // The device list can change between polls
            var signature = Signature();
            // _signature starts empty, so the first tick always rebuilds.
            if (signature != _signature)
            {
                Rebuild();
                _signature = signature;
                if (_store.ConfigSignature != signature)
                {
                    // Incremented only when an earlier signature was stored, wrapping from 65535
                    // to 1. The stored signature persists, so a restart with the same layout keeps
                    // the number.
                    if (_store.ConfigSignature.Length > 0) _store.ConfigNumber = _store.ConfigNumber >= 65535 ? 1 : _store.ConfigNumber + 1;
                    _store.ConfigSignature = signature;
                    _store.Save();
                    _mdns?.Announce();
                }
                // Accessories were replaced, so the next comparison starts as a fresh baseline.
                _last = new();
            }
            // Changed evented characteristics
            var current = new Dictionary<(int aid, int iid), object>();
            foreach (var accessory in _accessories)
                foreach (var c in accessory.Services.SelectMany(s => s.Characteristics))
                    if (c.Perms.Contains("ev") && c.Get != null)
                        current[(accessory.Aid, c.Iid)] = c.Get();
            var events = new List<(int aid, int iid, object value)>();
            var first = _last.Count == 0;
            foreach (var (id, value) in current)
                if (!first && (!_last.TryGetValue(id, out var old) || !Equals(old, value)))
                    events.Add((id.aid, id.iid, value));
            // On/off changes we couldn't see yet because the device takes a moment to catch up
            lock (_recheck)
                foreach (var key in _recheck.Where(r => r.Value <= DateTime.UtcNow).Select(r => r.Key).ToList())
                {
                    _recheck.Remove(key);
                    if (current.TryGetValue(key, out var v) && !events.Any(c => c.aid == key.Item1 && c.iid == key.Item2)) events.Add((key.Item1, key.Item2, v));
                }
            _last = current;
            server.Notify(events);
        }
        catch (Exception ex) { Log("HomeKit: " + ex.Message); }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }
}
