using System.Net;
using System.Net.Sockets;
using MultiRoomPlayer.AirPlay;

namespace MultiRoomPlayer.Server;

/// <summary>Jede Zone ist ein AirPlay-Empfänger unter ihrem Namen: was ein Sender schickt, spielt sie als Eingang.</summary>
internal sealed partial class Engine
{
    // Zone-Id -> Empfänger; auch die Sperre für Anlegen und Abbauen.
    private readonly Dictionary<string, AirPlayReceiver> _receivers = new();
    private bool _receiversOn, _announce;
    private Timer? _receiverTimer;
    // Die Adressen, auf denen die Empfänger hören: die, unter denen mDNS sie ankündigt.
    private string _receiverAddresses = "";

    public bool AirPlay2ForZones => _airplay2Input;

    public void StartAirPlayInputs()
    {
        _receiversOn = true;
        SyncReceivers();
        // Angelegte, umbenannte und gelöschte Zonen werden nachgezogen.
        _receiverTimer ??= new Timer(_ => SyncReceivers(), null, 2000, 2000);
    }

    public void StartAnnounce()
    {
        lock (_receivers)
        {
            _announce = true;
            foreach (var r in _receivers.Values) Announce(r);
            AirPlayReceiver.AnnounceAirPlay2 = _airplay2Input && _receivers.Count > 0;
        }
    }

    /// <summary>Beim Beenden: Empfänger abbauen und abmelden.</summary>
    public void StopAirPlayInputs()
    {
        _receiversOn = false;
        AirPlayReceiver.AnnounceAirPlay2 = false;
        _receiverTimer?.Dispose();
        _receiverTimer = null;
        lock (_receivers)
        {
            foreach (var r in _receivers.Values) Drop(r);
            _receivers.Clear();
        }
    }

    private static void Drop(AirPlayReceiver r)
    {
        foreach (var name in r.Instances) AirPlayDiscovery.Own.TryRemove(name, out _);
        r.Dispose();
    }

    public object AirPlayInputInfo()
    {
        lock (_receivers)
            return new
            {
                airplay2 = _airplay2Input,
                announced = _announce,
                receivers = _receivers.Select(kv => new
                {
                    zone = kv.Key, name = kv.Value.Name, port = kv.Value.Port, airplay2 = kv.Value.AirPlay2,
                    sender = kv.Value.Playing?.Name, protocol = kv.Value.Playing?.Protocol,
                }).ToList(),
            };
    }

    public void SetAirPlay2Input(bool on)
    {
        lock (_gate) _airplay2Input = on;
        Save();
        // Die Empfänger kommen mit dem neuen Weg wieder.
        SyncReceivers();
    }

    private void Announce(AirPlayReceiver r)
    {
        try
        {
            // Erst als eigen merken, dann ankündigen: eine laufende Suche listet ihn so nie.
            foreach (var name in r.Instances) AirPlayDiscovery.Own[name] = r.Port;
            r.Announce();
        }
        catch (Exception e) { Log($"AirPlay-Empfänger {r.Name}: Ankündigung fehlgeschlagen: {e.Message}"); }
    }

    private void SyncReceivers()
    {
        if (!_receiversOn) return;
        lock (_receivers)
        {
            if (!_receiversOn) return;
            List<(string Id, string Name, Zone Zone)> zones;
            lock (_gate) zones = _zones.Select(z => (z.Id, z.Name ?? "Main", z)).ToList();
            // Gehört wird auf den Adressen im Netz (unter denen mDNS ankündigt); ohne Netz auf Loopback.
            IPAddress[] addresses = LanAddresses() is { Count: > 0 } lan ? [.. lan] : [IPAddress.Loopback];
            string key = string.Join(",", addresses.Select(a => a.ToString()));
            bool moved = key != _receiverAddresses;
            _receiverAddresses = key;
            foreach (var (id, r) in _receivers.ToList())
            {
                if (!moved && zones.Any(z => z.Id == id && z.Name == r.Name) && r.AirPlay2 == _airplay2Input) continue;
                _receivers.Remove(id);
                Drop(r);
            }
            foreach (var (id, name, zone) in zones.Where(z => !_receivers.ContainsKey(z.Id)))
            {
                // Die Hauptzone nimmt den Port, den der eigene Sender ohne Suche versucht: 7000 für
                // AirPlay 2, sonst 5000 (AirPlay 1); belegt oder weitere Zonen: ein freier.
                int port = zone == Main ? (_airplay2Input ? 7000 : 5000) : 0;
                AirPlayReceiver r;
                try
                {
                    try { r = NewReceiver(zone, name, addresses, port); }
                    catch (SocketException) when (port != 0) { r = NewReceiver(zone, name, addresses, 0); }
                }
                // Läuft im Timer: eine Ausnahme beendete den Prozess. Die Zone kommt beim nächsten Abgleich dran.
                catch (Exception e) { Log($"AirPlay-Empfänger {name}: {e.Message}"); continue; }
                _receivers[id] = r;
                if (_announce) Announce(r);
                Log($"AirPlay-Empfänger {name}: Port {r.Port}" + (r.AirPlay2 ? " (AirPlay 1 und 2)" : ""));
            }
            AirPlayReceiver.AnnounceAirPlay2 = _announce && _airplay2Input && _receivers.Count > 0;
        }
    }

    private AirPlayReceiver NewReceiver(Zone zone, string name, IPAddress[] addresses, int port) =>
        new(name, addresses, port, _airplay2Input, sender =>
        {
            if (!zone.CanPlayInput(out string reason))
            {
                Log($"AirPlay-Eingang {name}: {reason}");
                return null;
            }
            var source = new PushPcmSource(AirPlayLatency.NormalSamples, 44100);
            if (!zone.PlayInput(source, sender.Name)) { source.Dispose(); return null; }
            // Endet der Eingang in der Zone (Stopp, anderer Titel), erfährt es der Sender; erst
            // jetzt, sonst schlösse ein abgelehnter Eingang die Verbindung vor der Antwort 453.
            source.Closed += sender.Stop;
            return new ZoneSink(zone, source);
        }, Log);

    /// <summary>Gibt den Ton eines Senders an die Zone.</summary>
    private sealed class ZoneSink(Zone zone, PushPcmSource source) : IAirPlaySink
    {
        public void Write(ReadOnlySpan<byte> pcm) => source.Write(pcm);
        public void Title(string? title, string? artist) =>
            zone.SetInputTitle(string.IsNullOrEmpty(artist) ? title : string.IsNullOrEmpty(title) ? artist : $"{artist} – {title}");
        public void Cover(byte[] data, string mime) => zone.SetInputCover(data, mime);
        public void End() => source.Complete();
    }
}
