using System.Net;
using MultiRoomPlayer.AirPlay;

namespace MultiRoomPlayer.Server;

/// <summary>Jede Zone ist ein AirPlay-Empfänger unter ihrem Namen: was ein Sender schickt, spielt sie als Eingang.</summary>
internal sealed partial class Engine
{
    // Zone-Id -> Empfänger; auch die Sperre für Anlegen und Abbauen.
    private readonly Dictionary<string, AirPlayReceiver> _receivers = new();
    private bool _receiversOn, _announce;
    private Timer? _receiverTimer;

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
            r.Announce();
            foreach (var name in r.Instances) AirPlayDiscovery.Own[name] = r.Port;
        }
        catch (Exception e) { Log($"AirPlay-Empfänger {r.Name}: Ankündigung fehlgeschlagen: {e.Message}"); }
    }

    private void SyncReceivers()
    {
        if (!_receiversOn) return;
        lock (_receivers)
        {
            List<(string Id, string Name, Zone Zone)> zones;
            lock (_gate) zones = _zones.Select(z => (z.Id, z.Name ?? "Main", z)).ToList();
            foreach (var (id, r) in _receivers.ToList())
            {
                if (zones.Any(z => z.Id == id && z.Name == r.Name) && r.AirPlay2 == _airplay2Input) continue;
                _receivers.Remove(id);
                foreach (var name in r.Instances) AirPlayDiscovery.Own.TryRemove(name, out _);
                r.Dispose();
            }
            foreach (var (id, name, zone) in zones.Where(z => !_receivers.ContainsKey(z.Id)))
            {
                // Die Hauptzone nimmt den Port, den der eigene Sender ohne Suche versucht: 7000 für
                // AirPlay 2, sonst 5000 (AirPlay 1); belegt oder weitere Zonen: ein freier.
                int port = zone == Main ? (_airplay2Input ? 7000 : 5000) : 0;
                AirPlayReceiver r;
                try { r = NewReceiver(zone, name, port); }
                catch (Exception) when (port != 0) { r = NewReceiver(zone, name, 0); }
                _receivers[id] = r;
                if (_announce) Announce(r);
                Log($"AirPlay-Empfänger {name}: Port {r.Port}" + (r.AirPlay2 ? " (AirPlay 1 und 2)" : ""));
            }
            AirPlayReceiver.AnnounceAirPlay2 = _announce && _airplay2Input && _receivers.Count > 0;
        }
    }

    private AirPlayReceiver NewReceiver(Zone zone, string name, int port) =>
        new(name, IPAddress.Any, port, _airplay2Input, sender =>
        {
            if (!zone.CanPlayInput(out string reason))
            {
                Log($"AirPlay-Eingang {name}: {reason}");
                return null;
            }
            var source = new PushPcmSource(AirPlayLatency.NormalSamples, 44100);
            // Endet der Eingang in der Zone (Stopp, anderer Titel), erfährt es der Sender.
            source.Closed += sender.Stop;
            if (!zone.PlayInput(source, sender.Name)) { source.Dispose(); return null; }
            return new ZoneSink(zone, source);
        }, Log);

    /// <summary>Gibt den Ton eines Senders an die Zone.</summary>
    private sealed class ZoneSink(Zone zone, PushPcmSource source) : IAirPlaySink
    {
        public void Write(ReadOnlySpan<byte> pcm) => source.Write(pcm);
        public void Title(string? title, string? artist) =>
            zone.SetInputTitle(artist is null ? title : $"{artist} – {title}");
        public void Cover(byte[] data, string mime) => zone.SetInputCover(data, mime);
        public void End() => source.Complete();
    }
}
