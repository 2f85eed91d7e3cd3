/*
 * Engine carries process-wide settings, and its nested Zone class drives playback for one zone:
 * the speakers assigned to it, its volume, fade, sleep timer, queue and history. Shared data such
 * as tracks, devices and metadata belongs to the Engine and is guarded by the Engine's _gate lock.
 * _ctl serialises control actions so that long work such as stopping a thread runs without holding
 * _gate. Playback runs on a background thread, and per-speaker volumes go to the current RaopGroup
 * session. Queue and history are kept as track ids but saved as paths, and RestoreQueue maps them
 * back once the collection is known.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MultiRoomPlayer.AirPlay;

namespace MultiRoomPlayer.Server;

internal sealed partial class Engine
{
  /// <summary>
  /// Eight random bytes, generated once per process start.
  /// </summary>
  private static readonly byte[] PtpClockId = RandomNumberGenerator.GetBytes(8);
  /// <summary>
  /// Subtracted from the decoder position in Position(), so a source at 10 s reports 8.5 s.
  /// </summary>
  private static readonly TimeSpan Latency = TimeSpan.FromSeconds(1.5);
  private static readonly string[] CoverFiles = { "cover.jpg", "folder.jpg", "front.jpg", "cover.png", "folder.png", "albumart.jpg" };
  private static readonly Queue<string> RecentLog = new();
  /// <summary>
  /// Read from the MRP_PLATFORM environment variable and falls back to "docker" when it is unset.
  /// </summary>
  public static string Platform { get; } = Environment.GetEnvironmentVariable("MRP_PLATFORM") ?? "docker";
  /// <summary>
  /// Only on the docker platform is a default handler set: it schedules Environment.Exit(0) after
  /// 1.5 s without blocking the caller. Everywhere else it stays null until assigned.
  /// </summary>
  public static Action? RestartHandler { get; set; } = Platform == "docker"
    ? () => { Task.Delay(1500).ContinueWith(_ => Environment.Exit(0)); }
    : null;
  private static readonly string[] BackupFiles = { "settings.json", "schedules.json", "homekit.json", "access.json" };
  public static int WebPort { get; set; } = DetectPort();
  private static readonly string[] ScheduleActions = { "radio", "playlist", "queue", "stop" };

  /// <summary>Eine Wiedergabe-Zone: die Speaker, die sie spielt, plus alles, was man pro Zone einstellen kann.
  /// Die gemeinsamen Daten kommen aus dem Engine; der Rest gehört der Zone.</summary>
  public sealed partial class Zone
  {
    /// <summary>
    /// True while the zone plays pushed input. SetInputTitle and SetInputCover ignore calls while
    /// it is false.
    /// </summary>
    private volatile bool _input;
    private readonly Engine E;
    /// <summary>
    /// Paths read from disk before the collection is loaded. While these are non-null, Saved and
    /// SavedQueue return them unchanged instead of the live lists.
    /// </summary>
    internal List<SavedPlay>? _historyToRestore;
    private const int HistoryMax = 200;
    internal List<string>? _queueToRestore;
    internal bool _shuffle;
    internal bool _repeat;
    private Thread? _thread;
    private CancellationTokenSource? _stopCts;
    private CancellationTokenSource? _trackCts;
    private volatile TrackInfo? _current;
    private volatile TrackInfo? _jump;
    private volatile TrackInfo? _paused;
    private volatile IAudioFile? _source;
    private volatile RaopGroup? _session;
    private TimeSpan _pausedPos;
    /// <summary>
    /// CoverTrack ties the image to a track id. Pushed input uses 0, so Now and View only offer a
    /// track cover when the id matches the current track.
    /// </summary>
    private (int CoverTrack, byte[] Bytes, string Mime)? _cover;
    private volatile RadioStation? _station;
    private volatile RadioStation? _pausedStation;
    private volatile bool _system;
    private volatile bool _pausedSystem;
    private volatile string? _systemApp;
    private volatile string? _systemAppName;
    private volatile string? _systemTitle;
    private volatile RadioSource? _radioSrc;
    private DateTime _radioStart;
    private int _titleBusy;

    /// <summary>
    /// Checks the same preconditions PlayInput enforces: a valid licence and at least one device
    /// assigned to this zone. On success, reason is empty.
    /// </summary>
    public bool CanPlayInput(out string reason)
    {
      if (_lic.State == LicenseState.TrialExpired) { reason = "Testzeit abgelaufen"; return false; }
      lock (_gate)
      {
        if (_devices.All(d => d.Zone != Id)) { reason = "Kein Lautsprecher ausgewählt"; return false; }
      }
      reason = "";
      return true;
    }

    /// <summary>
    /// Under _ctl, the running thread is stopped, radio, pause and cover state is cleared under
    /// _gate, and the selected speakers with their effective volumes are captured. If no speaker is
    /// assigned, the input flags are reset and false is returned. Otherwise a background thread
    /// named "Eingang" runs RunInput with that snapshot.
    /// </summary>
    public bool PlayInput(PushPcmSource source, string name, string? title = null)
    {
      if (_lic.State == LicenseState.TrialExpired)
      {
        lock (_gate) _status = "Testzeit abgelaufen - bitte Lizenz eingeben";
        return false;
      }
      lock (_ctl)
      {
        // The old playback thread must stop before its state is cleared and a new thread is
        // started.
        StopThread();
        List<(string, double)> devices;
        lock (_gate)
        {
          _paused = null;
          _station = null;
          _pausedStation = null;
          _cover = null;
          devices = Selected();
          _input = true;
          _systemApp = null;
          _systemAppName = name;
          _systemTitle = title;
          if (devices.Count == 0)
          {
            _status = "Kein Lautsprecher ausgewählt";
            _system = false;
            _pausedSystem = false;
            _input = false;
            return false;
          }
          _system = true;
          _pausedSystem = false;
          _status = devices.Count == 1 ? "Verbinde …" : $"Verbinde mit {devices.Count} Lautsprechern …";
        }
        // The token is captured in a local so the new thread keeps its own source even if _stopCts
        // is replaced later.
        var stop = _stopCts = new CancellationTokenSource();
        _thread = new Thread(() => RunInput(source, devices, stop)) { IsBackground = true, Name = "Eingang" };
        _thread.Start();
        return true;
      }
    }

    /// <summary>
    /// There is no lock here because the fields are volatile. A null argument leaves the current
    /// value unchanged.
    /// </summary>
    public void SetInputTitle(string? title, string? name = null)
    {
      if (!_input) return;
      if (title != null) _systemTitle = title;
      if (name != null) _systemAppName = name;
    }

    public void SetInputCover(byte[]? data, string mime = "image/jpeg")
    {
      if (!_input) return;
      // Null or empty data clears the cover.
      lock (_gate) _cover = data is { Length: > 0 } ? (0, data, mime) : null;
    }

    public bool PlayingInput => _input && _system;

    public string Id { get; }
    public string Name { get; internal set; }

    internal Zone(Engine engine, string id, string name) { E = engine; Id = id; Name = name; }

    // ---- gemeinsame Daten: teilen sich alle Zonen ----
    private object _gate => E._gate;
    /// <summary>
    /// These forwarders reach Engine data shared by every zone, so every access must hold _gate.
    /// </summary>
    private List<TrackInfo> _all => E._all;
    private Dictionary<int, TrackInfo> _byId => E._byId;
    private Dictionary<string, TrackMeta> _meta => E._meta;
    private List<DeviceState> _devices => E._devices;
    private List<RadioStation> _favorites => E._favorites;
    private RadioBrowser _radio => E._radio;
    private Licensing _lic => E._lic;
    private int _crossfade => E._crossfade;
    private bool _crossfadeAlbum => E._crossfadeAlbum;

    private bool Visible(TrackInfo t) => E.Visible(t);
    private void Save() => E.Save();
    private PlaylistFile? FindList(string id) => E.FindList(id);
    private List<int> IdsOf(PlaylistFile l) => E.IdsOf(l);
    private (byte[] Data, string Mime, string Text)? Art(int id) => E.Art(id);
    private IReadOnlyList<AudioAppInfo> ListAudioApps() => E.ListAudioApps();

    /// <summary>Nur das, was die Zone persönlich trägt.</summary>
    private readonly object _ctl = new();    // eine Steuer-Aktion gleichzeitig, lange Arbeit ohne _gate
    internal List<int> _queue = new();
    internal List<(int Id, DateTime At)> _history = new();
    /// <summary>
    /// The history is newest first. A repeat of the entry at the head is skipped, and the list is
    /// trimmed to HistoryMax. For example, with 201 entries the one at index 200 is removed.
    /// </summary>
    private void Remember(TrackInfo t)
    {
      lock (_gate)
      {
        if (_history.Count > 0 && _history[0].Id == t.Id) return;
        _history.Insert(0, (t.Id, DateTime.UtcNow));
        if (_history.Count > HistoryMax)
          _history.RemoveRange(HistoryMax, _history.Count - HistoryMax);
      }
    }
    /// <summary>
    /// Save runs after the lock is released.
    /// </summary>
    public void ClearHistory() { lock (_gate) _history.Clear(); Save(); }

    /// <summary>
    /// This is the master volume, kept between 0 and 100.
    /// </summary>
    internal int _volume = 40;
    /// <summary>Was die Zone zuletzt gemeldet hat, etwa den Grund für einen Ausfall.</summary>
    private string _statusText = "Bereit";
    /// <summary>
    /// Holds Environment.TickCount64 from the last status change. View compares it with the
    /// engine's timestamp and shows whichever status is newer.
    /// </summary>
    private long _statusAt;
    private string _status { get => _statusText; set { _statusText = value; _statusAt = Environment.TickCount64; } }
    internal string StatusText => _statusText;
    /// <summary>
    /// Multiplier from 0.02 to 1 that Tick derives from the fade-in ramp and the sleep fade-out.
    /// </summary>
    internal double _fade = 1.0;
    private DateTime? _sleepAt;
    private long _seekTicks = -1;
    private string _nowTitle = "";
    private string _nowArtist = "";
    private string _nowAlbum = "";

    /// <summary>
    /// Remaining seconds, rounded up and never below 0. For example, 10.2 s left gives 11. The
    /// value is null when no timer is set.
    /// </summary>
    public int? SleepLeft => _sleepAt is { } t ? Math.Max(0, (int)Math.Ceiling((t - DateTime.UtcNow).TotalSeconds)) : null;
    public void SetSleep(int? minutes)
    {
      // Minutes are capped at 1440, and null, zero or negative values cancel the timer. Tick runs
      // at once so the fade reflects the new deadline.
      lock (_gate) _sleepAt = minutes is > 0 ? DateTime.UtcNow.AddMinutes(Math.Min(minutes.Value, 1440)) : null;
      Tick();
    }

    internal void SleepInSeconds(int seconds)
    {
      lock (_gate)
        _sleepAt = DateTime.UtcNow.AddSeconds(Math.Max(1, seconds)) + FadeOutLength - TimeSpan.FromSeconds(Math.Min(seconds, 30));
    }
    internal void StartFadeIn(TimeSpan length)
    {
      // The fade starts at the 0.02 floor rather than silence.
      lock (_gate) { _fadeInStart = DateTime.UtcNow; _fadeInLength = length; _fade = 0.02; }
    }
    private DateTime _fadeInStart;
    private TimeSpan _fadeInLength = TimeSpan.Zero;
    /// <summary>
    /// The fade is the smaller of the fade-in ramp and the sleep fade-out. Volumes are only pushed
    /// when it moves by at least 0.005. When the sleep deadline passes while playing, the zone
    /// pauses and the fade returns to 1 for the next playback.
    /// </summary>
    internal void Tick()
    {
      bool sleepDone = false;
      lock (_gate)
      {
        var now = DateTime.UtcNow;
        double fade = 1.0;
        if (_fadeInLength > TimeSpan.Zero)
        {
          if (_session == null && IsPlaying) _fadeInStart = now;     // erst aufdrehen, wenn es wirklich spielt
          // This is the elapsed fraction of the ramp, for example 4 s into an 8 s fade gives 0.5.
          var t = (now - _fadeInStart) / _fadeInLength;
          // A fade-in is dropped once complete, or if nothing has played and the zone has had no
          // session for 30 s.
          if (t >= 1 || (!IsPlaying && _session == null && now - _fadeInStart > TimeSpan.FromSeconds(30)))
            _fadeInLength = TimeSpan.Zero;
          else
            fade = Math.Max(0.02, t);
        }
        if (_sleepAt is { } sa)
        {
          var left = sa - now;
          // The timer is cleared either way, but it only triggers a pause if something is playing.
          if (left <= TimeSpan.Zero) { _sleepAt = null; sleepDone = IsPlaying; }
          else if (left < FadeOutLength && IsPlaying)
            fade = Math.Min(fade, left / FadeOutLength);
        }
        if (!sleepDone && Math.Abs(fade - _fade) < 0.005) return;
        // Resetting to 1 on expiry keeps the next playback from starting quiet.
        _fade = sleepDone ? 1 : fade;
      }
      // Pause and logging run outside _gate.
      if (sleepDone)
      {
        Log("Zone " + (Name ?? Id) + ": Schlaf-Timer abgelaufen");
        Pause();
        lock (_gate) _status = "Schlaf-Timer: angehalten";
      }
      else PushVolumes();
    }
    /// <summary>
    /// Only devices assigned to this zone get a volume. Session errors are swallowed.
    /// </summary>
    internal void PushVolume(string host)
    {
      double v;
      lock (_gate)
      {
        var d = _devices.FirstOrDefault(x => x.Host == host && x.Zone == Id);
        if (d == null) return;
        v = Effective(d, _volume, _fade);
      }
      try { _session?.SetVolume(host, v); } catch { }
    }

    private void PushVolumes()
    {
      List<(string, double)> sel;
      lock (_gate) sel = Selected();
      var s = _session;
      if (s is not null)
        foreach (var (host, v) in sel)
          try { s.SetVolume(host, v); } catch { }
    }
    private void ResetFade()
    {
      lock (_gate) { _fadeInLength = TimeSpan.Zero; _fade = 1.0; }
    }

    /// <summary>
    /// The radio, system-sound and track blocks are mutually exclusive: the track block only
    /// appears when neither radio nor system sound is active or paused. A paused station only
    /// counts as paused once the thread has ended. The ICY title is only shown when it is non-empty
    /// and differs from the station name.
    /// </summary>
    internal ZoneView View((double, double) p, string engineStatus, long engineStatusAt)
    {
      var now = _current ?? _paused;
      var radio = _station ?? _pausedStation;
      var rs = _radioSrc;                                // Kopie: wird im Radio-Thread ersetzt
      return new ZoneView(
        Id, Name, IsPlaying,
        _paused != null || (_pausedStation != null && _thread is not { IsAlive: true }),
        radio != null ? new
        {
          Station = radio,
          Title = rs?.Title is { Length: > 0 } t && !t.Equals(radio.Name, StringComparison.OrdinalIgnoreCase) ? t : null,
          State = rs?.State ?? "stopped",
          Error = rs?.State == "error" ? rs.Error : null,
        } : null,
        (_system || _pausedSystem) ? new
        {
          Playing = _system,
          App = _systemApp,
          AppName = _systemAppName,
          Title = _systemTitle,
          Input = _input && _system,
          HasCover = _input && _cover != null,
        } : null,
        now != null && radio == null && !_system && !_pausedSystem ? new
        {
          Id = now.Id,
          Title = _nowTitle,
          Artist = _nowArtist,
          Album = _nowAlbum,
          HasCover = _cover is { } c && c.CoverTrack == now.Id,
        } : null,
        p.Item1, p.Item2, _volume,
        _shuffle, _repeat,
        _statusAt >= engineStatusAt ? _statusText : engineStatus,
        _queue.ToList(),
        _devices.Where(d => d.Zone == Id).Select(d => d.Host).ToList(),
        SleepLeft,
        _history.Where(h => _byId.ContainsKey(h.Id))
                .Select(h => new PlayView(h.Id, new DateTimeOffset(h.At).ToUnixTimeSeconds()))
                .ToList());
    }

    /// <summary>
    /// Returns title, artist or app name, album, cover track id or -1, playing and idle. Radio is
    /// checked first, then system sound, then a file track. A blank ICY title falls back to the
    /// station name.
    /// </summary>
    public (string?, string?, string?, int, bool, bool) Now()
    {
      bool playing, idle;
      RadioStation? radio;
      TrackInfo? now;
      lock (_gate)
      {
        playing = IsPlaying;
        idle = !playing && (_paused != null || _pausedStation != null || _pausedSystem);
        radio = _station ?? _pausedStation;
        if (radio != null)
        {
          var icy = _radioSrc?.Title;
          return (string.IsNullOrWhiteSpace(icy) ? radio.Name : icy, radio.Name, "Radio", -1, playing, idle);
        }
        if (_system || _pausedSystem)
          return (_systemTitle ?? _systemAppName ?? "System sound", _systemAppName, null, -1, playing, idle);
        now = _current ?? _paused;
        if (now == null) return (null, null, null, -1, false, false);
        return (_nowTitle, _nowArtist, _nowAlbum,
          _cover?.CoverTrack == now.Id ? now.Id : -1,
          playing, idle);
      }
    }

    /// <summary>
    /// History is saved as paths, and ids no longer in the collection are dropped.
    /// </summary>
    internal SavedZone Saved() => new()
    {
      Id = Id, Name = Name, Volume = _volume,
      Shuffle = _shuffle, Repeat = _repeat,
      Queue = SavedQueue(),
      History = _historyToRestore ?? _history.Where(h => _byId.ContainsKey(h.Id))
                      .Select(h => new SavedPlay { Path = _byId[h.Id].Path, At = h.At }).ToList(),
    };

    /// <summary>Solange die Sammlung noch nicht geladen ist, gibt die Zone zurück, was sie gelesen hatte.</summary>
    internal List<string> SavedQueue() => _queueToRestore
        ?? _queue.Where(_byId.ContainsKey).Select(id => _byId[id].Path).ToList();

    /// <summary>
    /// Saved paths are mapped back to ids, and paths the collection no longer knows are dropped.
    /// The queue is de-duplicated, but history keeps repeated entries.
    /// </summary>
    internal void RestoreQueue()
    {
      if (_queueToRestore != null)
      {
        _queue = _queueToRestore.Where(E._idByPath.ContainsKey).Select(p => E._idByPath[p]).Distinct().ToList();
        _queueToRestore = null;
      }
      if (_historyToRestore != null)
      {
        _history = _historyToRestore.Where(h => E._idByPath.ContainsKey(h.Path))
                                     .Select(h => (E._idByPath[h.Path], h.At)).ToList();
        _historyToRestore = null;
      }
      else _queue = _queue.Where(_byId.ContainsKey).ToList();   // nur Tracks, die noch in der Sammlung sind
    }

    public string? CurrentStationUuid => _station?.Uuid;
    public List<int> QueueIds() { lock (_gate) return _queue.ToList(); }
    public int MasterVolume => _volume;

    /// <summary>
    /// For radio or system sound, the time since _radioStart is returned with length 0. For a file,
    /// the decoder position minus Latency is returned, floored at 0. When paused, the stored
    /// position is used with the metadata duration. Decoder exceptions yield (0, 0).
    /// </summary>
    public (double Position, double Length) Position()
    {
      if ((_station != null || _system) && (_thread is { IsAlive: true }))   // Radio/Systemton: nur die wirkliche Laufzeit
        return ((DateTime.UtcNow - _radioStart).TotalSeconds, 0);
      try
      {
        var s = _source;
        if (s != null)
          return (Math.Max(0, (s.Position - Latency).TotalSeconds), s.Length.TotalSeconds);
        if (_paused != null) return (_pausedPos.TotalSeconds, DurationOf(_paused));
      }
      catch { /* Dekoder noch nicht bereit */ }
      return (0, 0);
    }

    private double DurationOf(TrackInfo t)
    {
      lock (_gate) return _meta.GetValueOrDefault(t.Path)?.Duration ?? 0;
    }

    /// <summary>
    /// Once the stop token has been cancelled, this reports false even while the thread is still
    /// winding down.
    /// </summary>
    public bool IsPlaying => _thread is { IsAlive: true } && _stopCts is not { IsCancellationRequested: true };

    public (byte[] data, string type)? Cover()
    {
      lock (_gate)
      {
        return _cover is (_, var b, var m) ? (b, m) : null;
      }
    }

    /// <summary>
    /// Selecting a device takes it from any other zone, which is then told through Released.
    /// Deselecting frees it, and a repeated click sets selected to null so nothing moves. Volume is
    /// clamped to 0–100. During playback, deselecting the last speaker pauses, a deselect removes
    /// the host from the session, and a new host is added to the session in the background.
    /// </summary>
    public void SetDevice(string host, bool? selected, double? volume)
    {
      double effective = 0;
      bool more;
      var name = host;
      Zone? target;
      Zone? old = null;       // exklusiv: aus der alten Zone mit anhalten, wenn sie verwaist
      lock (_gate)
      {
        var d = _devices.FirstOrDefault(x => x.Host == host);
        if (d == null) return;
        if (selected == true && d.Zone != Id)
        {
          old = d.Zone == null ? null : E._zones.FirstOrDefault(z => z.Id == d.Zone);
          d.Zone = Id;
        }
        else if (selected == false && d.Zone == Id) d.Zone = null;
        else selected = null;                          // doppeltes Anklicken: weder Umzug noch neue Server-Session
        if (volume is { } v) d.Volume = Math.Clamp(v, 0, 100);
        target = d.Zone == null ? null : E._zones.FirstOrDefault(z => z.Id == d.Zone);
        // The level uses the owning zone's master volume and fade. It is 0 for an unassigned
        // device.
        effective = target == null ? 0 : Effective(d, target._volume, target._fade);
        more = _devices.Any(x => x.Zone == Id);   // bleibt danach noch ein Lautsprecher in dieser Zone?
        name = d.Name;
      }
      if (volume is not null && target is not null)
        try { target._session?.SetVolume(host, effective); } catch { }
      // The old zone is notified outside _gate.
      old?.Released(host);
      Save();
      var session = _session;
      if (selected is not null && _thread is { IsAlive: true })
      {
        if (selected == false && !more) { Pause(); return; }
        if (session == null) return;
        if (selected == false) { session.Remove(host); Log(host + ": während der Wiedergabe abgewählt"); return; }
        if (!session.Contains(host))
        {
          lock (_gate) _status = "Verbinde " + name + " …";
          // The connection runs on the thread pool so the caller does not wait on a slow speaker.
          _ = Task.Run(() =>
          {
            try
            {
              session.Add(host, effective, Log);
              Log(host + ": während der Wiedergabe dazugenommen");
              // The status reverts to the label for the current mode.
              lock (_gate) _status = _station != null ? "Radio" : _system ? "Systemton" : "Wiedergabe";
            }
            catch (Exception ex)
            {
              Log(host + ": dazunehmen fehlgeschlagen: " + ex.Message);
              lock (_gate) _status = name + " nicht erreichbar: " + ex.Message;
            }
          });
        }
      }
    }

    /// <summary>
    /// If the zone still has another speaker, only this host leaves the session. If it has none
    /// left, playback pauses.
    /// </summary>
    internal void Released(string host)
    {
      if (_thread is not { IsAlive: true }) return;
      bool others;
      lock (_gate) others = _devices.Any(x => x.Zone == Id);   // ein anderes sitzt noch - nur umverteilen, keine Pause
      if (!others) { Pause(); return; }
      try { _session?.Remove(host); Log(host + ": in eine andere Zone gewechselt"); }
      catch { }
    }


    /// <summary>
    /// The volume is clamped and stored under _gate. Every assigned speaker gets its new effective
    /// level, and then the settings are saved.
    /// </summary>
    public void SetVolume(int volume)
    {
      List<(string Host, double Level)> sel;
      lock (_gate) { _volume = Math.Clamp(volume, 0, 100); sel = Selected(); }
      var s = _session;
      if (s is not null)
        foreach (var (host, v) in sel)
          try { s.SetVolume(host, v); } catch { }
      Save();
    }

    /// <summary>
    /// Callers must hold _gate, because this reads _devices, _volume and _fade.
    /// </summary>
    private List<(string, double)> Selected()
      => _devices.Where(d => d.Zone == Id)
                 .Select(d => (d.Host, Effective(d, _volume, _fade))).ToList();
    /// <summary>
    /// Unknown ids are dropped, and duplicates keep their first position.
    /// </summary>
    public void SetQueue(IEnumerable<int> ids)
    {
      lock (_gate) _queue = ids.Where(_byId.ContainsKey).Distinct().ToList();
      Save();
    }
    /// <summary>
    /// Ids are appended in order, skipping unknown ids and ids already queued.
    /// </summary>
    public void QueueAdd(IEnumerable<int> ids)
    {
      lock (_gate)
        foreach (var id in ids)
          if (_byId.ContainsKey(id) && !_queue.Contains(id)) _queue.Add(id);
      Save();
    }
  }
}
