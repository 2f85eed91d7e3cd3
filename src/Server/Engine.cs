/*
 * Holds the player's shared state (library, playlists, zones, devices and settings) behind one
 * lock and serves it to callers as snapshots. The constructor loads the saved settings and builds
 * the zones, and it loads metadata, schedules and user playlists. Rescan then fills the library,
 * restores each zone's queue, reads folder playlists and starts a background metadata scan.
 * Playlist edits change the in-memory list under the lock, then write the M3U file after the lock
 * is released. The version counters move whenever the library or playlists change, so clients know
 * when to fetch again.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using MultiRoomPlayer.AirPlay;

namespace MultiRoomPlayer.Server;

sealed partial class Engine
{
    /// <summary>
    /// The main zone's volume, shuffle, repeat and queue are stored at the top level of the
    /// settings file, and Save marks a device Selected when its zone is this one.
    /// </summary>
    public const string MainZoneId = "main";

    /// <summary>
    /// Guards every collection, counter and flag below; Save, WriteList and Rescan's directory walk
    /// do their file work outside it.
    /// </summary>
    readonly object _gate = new();
    readonly string _settingsPath, _playlistDir, _artDir;
    readonly Licensing _lic = new();
    readonly RadioBrowser _radio = new();
    readonly List<Zone> _zones = new();
    readonly List<TrackInfo> _all = new();
    readonly Dictionary<int, TrackInfo> _byId = new();
    /// <summary>
    /// Rescan only adds to this map and never clears it, so a path keeps its id across rescans;
    /// with three known paths, a newly found fourth gets Count + 1 = 4.
    /// </summary>
    readonly Dictionary<string, int> _idByPath = new();
    readonly Dictionary<string, TrackMeta> _meta = new();
    readonly List<DeviceState> _devices = new();
    readonly List<RadioStation> _favorites = new();
    readonly HashSet<string> _excluded = new(), _m3uFolders = new();
    readonly List<Schedule> _schedules = new();
    readonly List<ScheduleLogEntry> _scheduleLog = new();
    List<PlaylistFile> _userLists = new(), _folderLists = new();
    string _musicDir;
    int _crossfade;
    bool _crossfadeAlbum, _airplay2Input, _scanning, _discovering;
    string? _updateDismissed, _latestVersion, _updateError;
    DateTime? _updateChecked;
    /// <summary>
    /// A value of -1 in _foldersVersion is set whenever folder playlists reload or a folder's M3U
    /// switch changes.
    /// </summary>
    int _libraryVersion, _playlistsVersion, _foldersVersion = -1;
    object _folders = Array.Empty<object>();
    CancellationTokenSource? _metaCts;
    Timer? _clock, _updateTimer;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first LanIpsCached call always queries the network
    /// interfaces.
    /// </summary>
    static (DateTime At, List<IPAddress> Ips) _lanIps = (DateTime.MinValue, []);
    string _statusText = "Bereit";
    long _statusAt;
    /// <summary>
    /// Every assignment also stamps the tick count, which records when the status last changed.
    /// </summary>
    string _status { get => _statusText; set { _statusText = value; _statusAt = Environment.TickCount64; } }

    public string ConfigDir { get; }
    /// <summary>Systemklang-Erfassung und Programm-Ton; setzt das Windows-Programm vor dem Bau des Engines.</summary>
    public static Func<IPcmSource>? SystemSoundFactory { get; set; }
    public static IAppAudio? AppAudio { get; set; }
    public Func<object>? HomeKitState { get; set; }
    public Func<bool>? AccessEnabled { get; set; }

    public static void Log(string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss} {message}";
        Console.WriteLine(line);
        // Log is static and may run on any thread, so it locks the queue itself and keeps only the
        // newest 200 lines.
        lock (RecentLog) { RecentLog.Enqueue(line); while (RecentLog.Count > 200) RecentLog.Dequeue(); }
    }

    public Engine(string musicDir, string configDir)
    {
        ConfigDir = configDir;
        // Full, as the playlists resolve their entries, so a relative MUSIC_DIR finds their tracks;
        // an empty one stays as it is and is reported unreadable at the scan.
        _musicDir = musicDir.Length == 0 ? musicDir : Path.GetFullPath(musicDir);
        _settingsPath = Path.Combine(configDir, "settings.json");
        _playlistDir = Path.Combine(configDir, "playlists");
        _artDir = Path.Combine(configDir, "thumbs");
        SecureStore.Init(configDir);
        SavedSettings s = new();
        // A missing file or a null result keeps the defaults; unreadable JSON is logged, and the
        // defaults are used as well.
        try { if (SecureStore.ReadText(_settingsPath) is { } text) s = JsonSerializer.Deserialize<SavedSettings>(text) ?? s; }
        catch (Exception e) { Log("Einstellungen nicht lesbar: " + e.Message); }
        // A saved folder overrides the argument except under Docker, and unlike the argument it is
        // taken as stored, without GetFullPath.
        if (Platform != "docker" && !string.IsNullOrWhiteSpace(s.MusicDir)) _musicDir = s.MusicDir;
        // Out-of-range values are pulled into 0–12 seconds, so a saved 20 becomes 12.
        _crossfade = Math.Clamp(s.Crossfade, 0, 12);
        _crossfadeAlbum = s.CrossfadeAlbum;
        _airplay2Input = s.AirPlay2Input;
        _updateDismissed = s.UpdateDismissed;
        _devices.AddRange(s.Devices);
        // Saved equalizer settings are pushed per device host before any playback starts.
        foreach (var d in _devices.Where(d => d.Eq != null)) Equalizer.Set(d.Host, d.Eq);
        _excluded.UnionWith(s.ExcludedFolders);
        _m3uFolders.UnionWith(s.M3uFolders);
        _favorites.AddRange(s.Favorites);
        // The main zone's own values stand at the top of the file; its name and history in its zone entry.
        var savedMain = s.Zones.FirstOrDefault(z => z.Id == MainZoneId);
        // The queue and history are only staged here; Rescan calls RestoreQueue once the library
        // exists, so queued ids can resolve.
        Main = new Zone(this, MainZoneId, savedMain?.Name)
        { _volume = Math.Clamp(s.Volume, 0, 100), _shuffle = s.Shuffle, _repeat = s.Repeat, _queueToRestore = s.Queue, _historyToRestore = savedMain?.History };
        _zones.Add(Main);
        // Entries with the main id or an empty id are skipped, so a second "main" entry cannot
        // create a duplicate zone.
        foreach (var z in s.Zones.Where(z => z.Id != MainZoneId && !string.IsNullOrEmpty(z.Id)))
            _zones.Add(new Zone(this, z.Id, z.Name)
            { _volume = Math.Clamp(z.Volume, 0, 100), _shuffle = z.Shuffle, _repeat = z.Repeat, _queueToRestore = z.Queue, _historyToRestore = z.History });
        LoadMeta();
        LoadSchedules();
        LoadUserPlaylists();
        StartClock();
    }

    /// <summary>Für die Installation (Windows/Linux) frei wählbarer Musikordner; Docker hat den fest im Container gemounteten /music.</summary>
    public bool SetMusicDir(string path)
    {
        // Under Docker the folder is fixed, so false is returned there, as it is for a blank path
        // or a path that does not exist.
        if (Platform == "docker" || string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        lock (_gate)
        {
            // The same folder, ignoring case, counts as success but triggers no save or rescan.
            if (string.Equals(_musicDir, path, StringComparison.OrdinalIgnoreCase)) return true;
            _musicDir = path;
            // Excluded folders are relative to the old root, so they are dropped along with it.
            _excluded.Clear();
        }
        Save();
        _ = Task.Run(Rescan);
        return true;
    }

    /// <summary>Webserver-Port: aus ASPNETCORE_URLS, sonst aus der Umgebung (PORT), sonst 6767.</summary>
    static int DetectPort()
    {
        var urls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        if (!string.IsNullOrWhiteSpace(urls) && Uri.TryCreate(urls.Split(';')[0].Replace("*", "localhost").Replace("+", "localhost"), UriKind.Absolute, out var u) && u.Port > 0)
            return u.Port;
        // PORT must parse to a value from 1 to 65535; anything else falls back to 6767.
        return int.TryParse(Environment.GetEnvironmentVariable("PORT"), out var p) && p is > 0 and < 65536 ? p : 6767;
    }

    /// <summary>Alle ausgehenden IPv4-Adressen dieses Rechners – NICHT Loopback (127.0.0.1) oder Docker-Bridges (172.17.x.x),
    /// sondern die, über die die Lautsprecher/das Handy den Rechner tatsächlich erreichen (WLAN, LAN, Tailscale/VPN).</summary>
    public static List<IPAddress> LanAddresses()
    {
        try
        {
            // Interfaces must be up, not loopback, not named like container bridges or veth pairs,
            // and not described as virtual; any exception yields an empty list.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && !n.Name.StartsWith("docker") && !n.Name.StartsWith("veth") && !n.Name.StartsWith("br-")
                    && !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                    && !n.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                    && !a.Address.ToString().StartsWith("169.254."))
                .Select(a => a.Address).Distinct().ToList();
        }
        catch { return []; }
    }

    /// <summary>
    /// Built from the cached addresses, so the list can lag a network change by up to 30 seconds.
    /// </summary>
    static string[] LanUrls() => LanIpsCached().Select(a => $"http://{a}:{WebPort}").ToArray();

    /// <summary>
    /// Empty when no HTTPS certificate is active.
    /// </summary>
    static string[] LanHttpsUrls() => HttpsCert.Active
        ? LanIpsCached().Select(a => $"https://{a}:{HttpsCert.Port}").ToArray()
        : [];

    /// <summary>Netzwerk-Adressen werden alle paar Sekunden abgefragt (WLAN kann sich ändern) – nicht bei jeder Statusabfrage.</summary>
    static List<IPAddress> LanIpsCached()
    {
        var c = _lanIps;
        // Refreshes at most every 30 seconds and keeps at most four addresses.
        if (DateTime.UtcNow - c.At < TimeSpan.FromSeconds(30)) return c.Ips;
        _lanIps = (DateTime.UtcNow, LanAddresses().Take(4).ToList());
        return _lanIps.Ips;
    }

    public string Version => Licensing.Version;

    public static bool SystemSoundAvailable => SystemSoundFactory != null;

    void Save()
    {
        try
        {
            // The snapshot is built under the lock but serialized and written outside it; a write
            // failure is logged, and the settings stay as they are in memory.
            SavedSettings s; lock (_gate) s = new SavedSettings
            {
                MusicDir = Platform == "docker" ? null : _musicDir,
                Volume = Main._volume, Shuffle = Main._shuffle, Repeat = Main._repeat,
                Crossfade = _crossfade, CrossfadeAlbum = _crossfadeAlbum, AirPlay2Input = _airplay2Input,
                UpdateDismissed = _updateDismissed,
                Devices = _devices.Select(d => new DeviceState { Host = d.Host, Name = d.Name, Volume = d.Volume, Zone = d.Zone, Gain = d.Gain, Eq = d.Eq, Selected = d.Zone == MainZoneId }).ToList(),
                ExcludedFolders = _excluded.ToList(), M3uFolders = _m3uFolders.ToList(),
                Queue = Main.SavedQueue(),
                Zones = _zones.Select(z => z.Saved()).ToList(),
                Favorites = _favorites.ToList()
            };
            // The JSON is indented and goes through SecureStore, the same store the constructor
            // reads from.
            SecureStore.WriteText(_settingsPath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log("Einstellungen nicht gespeichert: " + ex.Message); }
    }

    // ---------------------------------------------------------------- Bibliothek / Suche

    public void Rescan()
    {
        // _scanning stays true until the library is replaced or the directory walk fails.
        lock (_gate) { _scanning = true; _status = "Lese Musikordner …"; }
        List<string> audio, lists;
        try
        {
            // The walk skips hidden and system entries, the "@eaDir" and "#recycle" folders, the
            // Windows recycle bin and files starting with "._".
            var files = Directory.EnumerateFiles(_musicDir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System })
                .Where(f => !f.Contains("/@eaDir/") && !f.Contains("/#recycle/") && !f.Contains("\\$RECYCLE.BIN\\") && !Path.GetFileName(f).StartsWith("._")).ToList();
            // Case-insensitive sorting fixes the order in which new paths receive their ids.
            audio = files.Where(IsAudioFile).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            lists = files.Where(f => f.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            // On failure the previous library, ids and playlists stay as they were.
            lock (_gate) { _scanning = false; _status = "Musikordner nicht lesbar: " + ex.Message; }
            return;
        }
        lock (_gate)
        {
            _all.Clear(); _byId.Clear();
            foreach (var path in audio)
            {
                if (!_idByPath.TryGetValue(path, out var id)) { id = _idByPath.Count + 1; _idByPath[path] = id; }
                var folder = Path.GetRelativePath(_musicDir, Path.GetDirectoryName(path)!);
                // A leading track number is stripped from the title, so "03 - Intro.flac" becomes
                // "Intro"; the folder is stored with forward slashes and is empty at the music
                // root.
                var t = new TrackInfo(id, path, Regex.Replace(Path.GetFileNameWithoutExtension(path), @"^\d+\s*[-.–]\s*", ""), folder == "." ? "" : folder.Replace('\\', '/'));
                _all.Add(t); _byId[id] = t;
            }
            // Runs after _byId is rebuilt, so saved queues resolve against the new library.
            foreach (var z in _zones) z.RestoreQueue();
            _libraryVersion++;
            _scanning = false;
            _status = audio.Count == 0 ? "Keine Musikdateien in " + _musicDir + " gefunden" : $"{_all.Count} Titel eingelesen";
        }
        // Runs outside the lock because it reads files; it replaces the folder list when done.
        LoadFolderPlaylists(lists);
        StartMetaScan();
    }

    void StartMetaScan()
    {
        // A running metadata scan is cancelled before a new one starts on a snapshot of the track
        // list.
        _metaCts?.Cancel();
        var cts = _metaCts = new CancellationTokenSource();
        List<TrackInfo> tracks; lock (_gate) tracks = _all.ToList();
        _ = Task.Run(() => ReadMeta(tracks, cts));
    }

    static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// The match is exact, so excluding "Jazz" does not hide "Jazz/Live".
    /// </summary>
    bool Visible(TrackInfo t) => !_excluded.Contains(t.Folder);

    static bool IsAudioFile(string path) => AudioFiles.CanPlay(path);

    void LoadUserPlaylists()
    {
        var lists = new List<PlaylistFile>();
        // The glob also matches other extensions, so only .m3u and .m3u8 are kept; a file that
        // fails is logged and skipped, and one that M3u.Read returns null for is left out.
        try { if (Directory.Exists(_playlistDir))
            foreach (var f in Directory.EnumerateFiles(_playlistDir, "*.m3u*").Where(f => f.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)).Order(StringComparer.OrdinalIgnoreCase))
            { try { var name = Path.GetFileNameWithoutExtension(f); var paths = M3u.Read(f, _musicDir, true); if (paths != null) lists.Add(new PlaylistFile { Id = "u:" + name, Name = name, File = f, Paths = paths }); } catch (Exception ex) { Log($"Wiedergabeliste {f}: {ex.Message}"); } } } catch { }
        lock (_gate) { _userLists = lists; _playlistsVersion++; }
    }

    void LoadFolderPlaylists(List<string> files)
    {
        var lists = new List<PlaylistFile>();
        foreach (var f in files.Take(500))                       // begrenzt in Ordnern mit Unmengen .m3u
        { try { var rel = Path.GetRelativePath(_musicDir, f).Replace('\\', '/');
            // Entries are resolved relative to the list's own folder; these lists are read-only,
            // their id is "f:" plus the path relative to the music root, and a null read gives an
            // empty list.
            lists.Add(new PlaylistFile { Id = "f:" + rel, Name = Path.GetFileNameWithoutExtension(f), File = f, ReadOnly = true, Paths = M3u.Read(f, Path.GetDirectoryName(f)!, false) ?? [] }); } catch (Exception ex) { Log($"Wiedergabeliste {f}: {ex.Message}"); } }
        lock (_gate) { _folderLists = lists; _playlistsVersion++; _foldersVersion = -1; }
    }

    PlaylistFile? FindList(string id) => AllLists().FirstOrDefault(l => l.Id == id);
    /// <summary>
    /// Paths without an id, or whose id is no longer in the library, are dropped; folder lists also
    /// drop tracks in excluded folders.
    /// </summary>
    List<int> IdsOf(PlaylistFile l) => l.Paths.Where(_idByPath.ContainsKey).Select(p => _idByPath[p]).Where(_byId.ContainsKey)
        .Where(i => !l.ReadOnly || Visible(_byId[i])).ToList();
    /// <summary>
    /// User lists always appear; a folder list appears only when its folder was switched on with
    /// SetFolderM3u, is not excluded and still has at least one playable track.
    /// </summary>
    IEnumerable<PlaylistFile> AllLists() => _userLists.Concat(_folderLists.Where(l =>
    { var f = ListFolder(l); return _m3uFolders.Contains(f) && !_excluded.Contains(f) && IdsOf(l).Count > 0; }));
    string ListFolder(PlaylistFile l) { var rel = Path.GetRelativePath(_musicDir, Path.GetDirectoryName(l.File)!).Replace(Path.DirectorySeparatorChar, '/'); return rel == "." ? "" : rel; }

    public void SetFolderM3u(string folder, bool on)
    { lock (_gate) { if (on) _m3uFolders.Add(folder); else _m3uFolders.Remove(folder); _foldersVersion = -1; _playlistsVersion++; } Save(); }

    /// <summary>
    /// The covers are up to four track ids with distinct albums, falling back to the path so
    /// untagged tracks each count; missing is the stored entries minus the resolved ones, and
    /// duration is the rounded sum in seconds.
    /// </summary>
    object PlaylistSummaries() => AllLists().Select(l => { var ids = IdsOf(l); var covers = ids.DistinctBy(i => _meta.GetValueOrDefault(_byId[i].Path)?.Album ?? _byId[i].Path).Take(4).ToList();
        return new { id = l.Id, name = l.Name, readOnly = l.ReadOnly, count = ids.Count, missing = l.Paths.Count - ids.Count,
        duration = Math.Round(ids.Sum(i => _meta.GetValueOrDefault(_byId[i].Path)?.Duration ?? 0.0)), covers }; }).ToList();

    public object Playlists() { lock (_gate) return PlaylistSummaries(); }
    public object? Playlist(string id)
    {
        lock (_gate) { var l = FindList(id); if (l == null) return null;
            var ids = IdsOf(l); return new { id = l.Id, name = l.Name, readOnly = l.ReadOnly, tracks = ids, missing = l.Paths.Count - ids.Count }; }
    }

    /// <summary>Wiedergabeliste per Name oder Id (Externe API).</summary>
    public string? FindPlaylistId(string nameOrId)
    { lock (_gate) { var all = AllLists().ToList(); return (all.FirstOrDefault(l => l.Id == nameOrId) ?? all.FirstOrDefault(l => l.Name.Equals(nameOrId, StringComparison.OrdinalIgnoreCase))
        ?? all.FirstOrDefault(l => l.Name.StartsWith(nameOrId, StringComparison.OrdinalIgnoreCase))
        ?? all.FirstOrDefault(l => l.Name.Contains(nameOrId, StringComparison.OrdinalIgnoreCase)))?.Id; } }

    void WriteList(PlaylistFile l) { List<(string Path, string? Artist, string Title, double Duration)> items;
        // Metadata is copied under the lock; a missing title falls back to the file name and a
        // missing duration to 0.
        lock (_gate) items = l.Paths.Select(p => { var m = _meta.GetValueOrDefault(p); return (p, m?.Artist, m?.Title ?? Path.GetFileNameWithoutExtension(p), m?.Duration ?? 0); }).ToList();
        // The final flag tells M3u.Write whether the file lies under the user playlist directory.
        M3u.Write(l.File, items, _musicDir, l.File.StartsWith(_playlistDir, StringComparison.OrdinalIgnoreCase)); }

    public string? SavePlaylist(string name, IEnumerable<int> ids)
    {
        // M3u.FileName turns the trimmed name into the stored name, which also forms the id "u:"
        // plus that name.
        name = name.Trim(); if (name.Length == 0) return null;
        var file = M3u.FileName(name);
        PlaylistFile pl; lock (_gate)
        { var paths = ids.Where(_byId.ContainsKey).Select(i => _byId[i].Path).ToList();
            var existing = _userLists.FirstOrDefault(x => x.Id == "u:" + file);   // gleicher Name ⇒ überschreiben
            pl = existing ?? new PlaylistFile { Id = "u:" + file, Name = file, File = Path.Combine(_playlistDir, file + ".m3u8") };
            pl.Paths = paths;
            // A new list is inserted and the user lists are re-sorted by name; an overwritten one
            // keeps its place.
            if (!_userLists.Contains(pl)) { _userLists.Add(pl); _userLists.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)); }
            _playlistsVersion++; }
        WriteList(pl); return pl.Id;
    }

    public bool AddToPlaylist(string id, IEnumerable<int> ids)
    {
        PlaylistFile? l;
        lock (_gate)
        { l = FindList(id); if (l == null || l.ReadOnly) return false;
            // Entries are appended as they come, so duplicates are allowed; read-only and unknown
            // lists are rejected.
            l.Paths.AddRange(ids.Where(_byId.ContainsKey).Select(i => _byId[i].Path)); _playlistsVersion++; }
        WriteList(l); return true;
    }

    public bool SetPlaylistTracks(string id, IEnumerable<int> ids)
    {
        PlaylistFile? l;
        lock (_gate)
        { l = FindList(id); if (l == null || l.ReadOnly) return false;
            // Paths that never got an id are appended after the new order; paths that have an id
            // are kept only if their id is passed in.
            var unresolved = l.Paths.Where(p => !_idByPath.ContainsKey(p)).ToList();   // nicht-eingelesene Einträge behalten
            l.Paths = [..ids.Where(_byId.ContainsKey).Select(i => _byId[i].Path), ..unresolved]; _playlistsVersion++; }
        WriteList(l); return true;
    }

    public string? RenamePlaylist(string id, string newName)
    {
        PlaylistFile? l; var fileName = M3u.FileName(newName);
        lock (_gate)
        { l = FindList(id); if (l == null || l.ReadOnly || newName.Trim().Length == 0) return null;
            // Renaming fails if another user list already has the target id.
            if (_userLists.Any(x => x != l && x.Id == "u:" + fileName)) return null;   // Name schon vergeben
            var path = Path.Combine(_playlistDir, fileName + ".m3u8");
            // The file is moved without overwrite first; if the move throws, null is returned and
            // the list is unchanged.
            try { File.Move(l.File, path, false); } catch { return null; }
            _userLists.Remove(l);
            // The list is replaced by a new object with a new id, so the old id stops resolving.
            var moved = new PlaylistFile { Id = "u:" + fileName, Name = fileName, File = path, Paths = l.Paths };
            _userLists.Add(moved); _userLists.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            _playlistsVersion++; return moved.Id; }
    }

    public bool DeletePlaylist(string id)
    {
        lock (_gate)
        { var l = FindList(id); if (l == null || l.ReadOnly) return false;
            // The entry leaves memory only when the file deletion succeeds.
            try { File.Delete(l.File); } catch { return false; }
            _userLists.Remove(l); _playlistsVersion++; return true; }
    }

    /// <summary>Liste als .m3u8-Text zum Download (Premium).</summary>
    public (string name, string m3u)? ExportPlaylist(string id)
    {
        if (!_lic.IsLicensed) return null;
        PlaylistFile? l; lock (_gate) l = FindList(id);
        if (l == null) return null;
        // The list is written to a unique temp file through WriteList and read back, so the export
        // matches the normal file format.
        var tmp = Path.Combine(Path.GetTempPath(), "mrp-" + Guid.NewGuid().ToString("n") + ".m3u8");
        try { var copy = new PlaylistFile { Id = l.Id, Name = l.Name, File = tmp, Paths = l.Paths }; WriteList(copy);
            return (l.Name, File.ReadAllText(tmp)); }
        finally { try { File.Delete(tmp); } catch { } }
    }


    /// <summary>Bibliothek: version ändert sich, wenn sich der Track-Bestand ändert – der Browser holt sie dann einmalig.</summary>
    public object Library()
    {
        // Only visible tracks are included; tag values win, and the album falls back to the last
        // folder segment, so "Jazz/Live 1990" gives "Live 1990".
        lock (_gate) return new
        {
            version = _libraryVersion,
            tracks = _all.Where(Visible).Select(t => { _meta.TryGetValue(t.Path, out var m);
                return new { id = t.Id, title = m?.Title ?? t.Title, artist = m?.Artist, album = m?.Album ?? (t.Folder.Length == 0 ? null : Path.GetFileName(t.Folder)), folder = t.Folder, duration = m?.Duration ?? 0 }; }).ToList()
        };
    }

    // ---------------------------------------------------------------- Widget-API

    /// <summary>Schnellsuche für das Assistent-Widget (Bridge): Alben/Titel passend zum Suchbegriff.</summary>
    public object WidgetSearch(string q)
    {
        // A null query counts as empty, and an empty query returns empty albums and tracks.
        var words = (q ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return new { albums = Array.Empty<object>(), tracks = Array.Empty<object>() };
        var all = TrackList();
        // Every word must appear in the title, artist or album, ignoring case, so "love live"
        // matches "Love Song" on an album "Live".
        bool Hits(TrackView t) => words.All(w => t.Title.Contains(w, StringComparison.OrdinalIgnoreCase) || (t.Artist?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false) || (t.Album?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false));
        // Folders act as albums: the first 12 folders with any hit are returned, with the most
        // frequent non-null artist and all of the folder's track ids.
        var albums = all.GroupBy(t => t.Folder).Where(g => g.Any(Hits)).Take(12).Select(g =>
        { var f = g.First(); return new { folder = g.Key, album = f.Album, artist = g.Select(t => t.Artist).Where(a => a != null).GroupBy(a => a!).OrderByDescending(x => x.Count()).FirstOrDefault()?.Key, firstTrack = f.Id, trackIds = g.Select(t => t.Id).ToList() }; }).ToList();
        // At most 40 matching tracks are returned.
        var tracks = all.Where(Hits).Take(40).Select(t => new { id = t.Id, title = t.Title, artist = t.Artist, album = t.Album, duration = t.Duration }).ToList();
        return new { albums, tracks };
    }
}
