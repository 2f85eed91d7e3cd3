/*
 * Manages zones, speakers, radio favourites, timed schedules and update checks for the engine,
 * with most playback calls forwarded to the Main zone. Every shared list and field is read and
 * written under _gate, and each change is then persisted: schedules through SaveSchedules into
 * their own file, everything else through Save. A one-second timer started by StartClock drives
 * Tick, which advances each zone's own timer and selects the schedules due in the current minute.
 * Each due schedule runs on the thread pool through RunSchedule, which records a log entry and
 * then re-checks the result fifteen seconds later. Update checks run on a separate six-hour timer
 * and are reported through UpdateInfo.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using MultiRoomPlayer.AirPlay;

namespace MultiRoomPlayer.Server;

/// <summary>Backend-Zustand: Lautsprecher-Inventar, Senderliste, Wiedergabequelle.</summary>
internal sealed partial class Engine
{
    /// <summary>
    /// Trims the name and cuts it to at most 40 characters; a name that is empty after trimming is
    /// stored as null. Returns false only when no zone has the id, and in that case nothing is
    /// saved.
    /// </summary>
    public bool RenameZone(string id, string name)
    {
        name = name.Trim();
        if (name.Length > 40)
        {
            name = name[..40];
        }

        lock (_gate)
        {
            Zone? z = _zones.FirstOrDefault(x => x.Id == id);
            if (z == null)
            {
                return false;
            }

            z.Name = name.Length == 0 ? null : name;
        }

        Save();
        return true;
    }

    /// <summary>
    /// The main zone can never be deleted because the lookup excludes MainZoneId. The zone is
    /// stopped before it leaves the list, and every device assigned to it is left without a zone
    /// rather than removed.
    /// </summary>
    public bool DeleteZone(string id)
    {
        Zone? z;
        lock (_gate)
        {
            // Only the lookup runs under the lock; z.Stop() runs after the lock is released.
            z = _zones.FirstOrDefault(x => x.Id == id && x.Id != MainZoneId);
        }

        if (z == null)
        {
            return false;
        }

        z.Stop();
        lock (_gate)
        {
            _zones.Remove(z);
            foreach (DeviceState d in _devices.Where(d => d.Zone == id))
            {
                d.Zone = null;
            }
        }

        Save();
        return true;
    }

    /// <summary>
    /// True when at least one zone is playing, in contrast to IsPlaying, which looks only at the
    /// main zone.
    /// </summary>
    public bool AnyPlaying
    {
        get
        {
            lock (_gate)
            {
                return _zones.Any(z => z.IsPlaying);
            }
        }
    }
    /// <summary>
    /// This member and the ones below act only on the main zone, so callers without a zone id
    /// control the Main zone.
    /// </summary>
    public bool IsPlaying => Main.IsPlaying;
    public (double Position, double Duration) Position() => Main.Position();
    public (byte[] Data, string Mime)? Cover() => Main.Cover();
    public string? CurrentStationUuid => Main.CurrentStationUuid;
    public List<int> QueueIds() => Main.QueueIds();
    public int MasterVolume => Main.MasterVolume;
    public void SetDevice(string host, bool? selected, double? volume) => Main.SetDevice(host, selected, volume);
    public void SetVolume(int volume) => Main.SetVolume(volume);
    public void SetQueue(IEnumerable<int> ids) => Main.SetQueue(ids);
    public void QueueAdd(IEnumerable<int> ids) => Main.QueueAdd(ids);
    public void QueuePlayNext(IEnumerable<int> ids) => Main.QueuePlayNext(ids);
    public void QueueAddAll() => Main.QueueAddAll();
    public void SetShuffle(bool on) => Main.SetShuffle(on);
    public void SetRepeat(bool on) => Main.SetRepeat(on);
    public void PlayRadio(RadioStation station) => Main.PlayRadio(station);
    public void PlaySystem() => Main.PlaySystem();
    public void PlaySystem(string app) => Main.PlaySystem(app);
    public void Play(int? id = null) => Main.Play(id);
    public void Pause() => Main.Pause();
    public void Toggle() => Main.Toggle();
    public void Stop() => Main.Stop();
    public void Skip(int delta) => Main.Skip(delta);
    public void Seek(double seconds) => Main.Seek(seconds);
    public bool PlayPlaylist(string id, string mode = "replace", bool shuffle = false) => Main.PlayPlaylist(id, mode, shuffle);

    /// <summary>
    /// Marks a discovery as running, scans for three seconds and merges the results into the device
    /// list by host. Save runs whether the scan succeeded or failed.
    /// </summary>
    public async Task Discover()
    {
        lock (_gate)
        {
            _status = "Suche Lautsprecher …";
            _discovering = true;
        }

        try
        {
            List<FoundDevice> found = await AirPlayDiscovery.FindAsync(TimeSpan.FromSeconds(3));
            lock (_gate)
            {
                foreach (FoundDevice fd in found)
                {
                    // Devices are matched by host, so a known speaker only has its name refreshed.
                    // Its zone, volume, gain and EQ stay as they were.
                    DeviceState? existing = _devices.FirstOrDefault(d => d.Host == fd.Host);
                    if (existing is not null)
                    {
                        existing.Name = fd.Name;
                    }
                    else
                    {
                        // Newly found speakers get no Zone and therefore stay unassigned until a
                        // zone is chosen for them.
                        _devices.Add(new DeviceState { Host = fd.Host, Name = fd.Name });
                    }
                }

                _status = found.Count == 1 ? "1 Lautsprecher gefunden" : $"{found.Count} Lautsprecher gefunden";
            }
        }
        catch (Exception e)
        {
            lock (_gate)
            {
                _status = "Suche fehlgeschlagen: " + e.Message;
            }
        }
        finally
        {
            lock (_gate)
            {
                // Reset in finally, so the discovering flag cannot stay set after an exception.
                _discovering = false;
            }
        }

        Save();
    }

    /// <summary>Fügt einen Lautsprecher per IP-Adresse hinzu.</summary>
    public async Task<bool> AddDevice(string host, string? zoneId = null)
    {
        host = host.Trim();
        string name;
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(3) };
            // Asks the host on port 7000 for /info and reads the reply as a binary plist. Any
            // failure, such as a timeout or a reply that is not a plist, goes to the catch and
            // returns false with nothing saved.
            byte[] data = await http.GetByteArrayAsync("http://" + host + ":7000/info");
            Dictionary<string, object?>? plist = BPlist.Read(data) as Dictionary<string, object?>;
            // Falls back to the host string when the plist has no string "name" entry.
            name = plist?.GetValueOrDefault("name") as string ?? host;
        }
        catch
        {
            lock (_gate)
            {
                _status = host + " antwortet nicht als Lautsprecher";
            }

            return false;
        }

        lock (_gate)
        {
            DeviceState? existing = _devices.FirstOrDefault(d => d.Host == host);
            if (existing is not null)
            {
                existing.Name = name;
                // An already known device keeps the zone it has. Only an unassigned device gets
                // the requested zone, or the main zone when none is given.
                existing.Zone ??= zoneId ?? MainZoneId;
            }
            else
            {
                _devices.Add(new DeviceState { Host = host, Name = name, Zone = zoneId ?? MainZoneId });
            }

            _status = name + " hinzugefügt";
        }

        Save();
        return true;
    }

    /// <summary>
    /// Combines the device volume with the zone volume and then offsets the result by gain.
    /// Example: Volume 50 at zone volume 80 gives v = 40, and Gain 3 adds 10, so the result is 50.
    /// With a fade of 0.5 it becomes 25.
    /// </summary>
    internal static double Effective(DeviceState d, double zoneVolume, double fade = 1)
    {
        double v = d.Volume * zoneVolume / 100; // AirPlay-Anteil
        // A silent share or a finished fade returns exactly 0 before gain is applied, so a
        // positive gain cannot make a muted speaker audible.
        if (v <= 0 || fade <= 0)
        {
            return 0;
        }

        double level = d.Gain * 10.0 / 3;
        // A gain of -10 subtracts about 33.3 points. With v = 20 that gives -13.3, which is
        // clamped to 0.5, so a speaker that is audible never drops below 0.5.
        return Math.Clamp(v + level, 0.5, 100) * fade;
    }

    public void SetDeviceGain(string host, int gain)
    {
        Zone? zone;
        lock (_gate)
        {
            DeviceState? d = _devices.FirstOrDefault(x => x.Host == host);
            if (d == null)
            {
                return;
            }

            // Gain is limited to -10…10, which Effective turns into -33.3…+33.3 volume points.
            d.Gain = Math.Clamp(gain, -10, 10);
            zone = d.Zone == null ? null : _zones.FirstOrDefault(z => z.Id == d.Zone);
        }

        // Runs outside the lock and only when the device belongs to an existing zone, so the new
        // gain reaches the speaker immediately.
        zone?.PushVolume(host);
        Save();
    }

    /// <summary>Equalizer eines Lautsprechers (Bänder in dB) — oder löschen.</summary>
    public void SetDeviceEq(string host, int[]? gains)
    {
        lock (_gate)
        {
            DeviceState? d = _devices.FirstOrDefault(x => x.Host == host);
            if (d == null)
            {
                return;
            }

            // The EQ is kept only when it has exactly one value per band and at least one value is
            // non-zero. A null array, a wrong length or an all-flat EQ clears the setting to null,
            // and each band is limited to ±MaxDb.
            d.Eq = gains is not null && gains.Length == Equalizer.Bands.Length && !gains.All(g => g == 0)
                ? gains.Select(g => Math.Clamp(g, -Equalizer.MaxDb, Equalizer.MaxDb)).ToArray()
                : null;
            Equalizer.Set(host, d.Eq); // live auf dem Stream — hörbar beim Verstellen
        }

        Save();
    }

    public void RemoveDevice(string host)
    {
        lock (_gate)
        {
            // Removes every entry for the host and saves even when none existed.
            _devices.RemoveAll(d => d.Host == host);
        }

        Save();
    }

    /// <summary>Crossfade der Playlist-Zone in Sekunden (0–12) und der Umschalter für den Wechsel des Albums/der Wiedergabeliste.</summary>
    public void SetCrossfade(int? seconds, bool? album)
    {
        if (seconds != null)
        {
            // Values outside 0…12 are clamped, and a null argument leaves that setting unchanged.
            _crossfade = Math.Clamp(seconds.Value, 0, 12);
        }

        if (album != null)
        {
            _crossfadeAlbum = album.Value;
        }

        Save();
    }

    /// <summary>Sendersuche im Verzeichnis, gefiltert nach Name (Freitext), Land oder Genre.</summary>
    public Task<List<RadioStation>> RadioSearch(string query, string country, string tag, int limit = 60) => _radio.Search(query, country, tag, limit);

    /// <summary>Senderlogo eines Senders.</summary>
    public Task<(byte[] Data, string Mime)?> RadioIcon(string uuid) => _radio.Icon(uuid);

    public List<RadioStation> Favorites()
    {
        lock (_gate)
        {
            return _favorites.ToList();
        }
    }

    /// <summary>
    /// Looks in the favourites first and asks the radio directory only when the uuid is not among
    /// them. The lock is released before the await.
    /// </summary>
    public async Task<RadioStation?> RadioByUuid(string uuid)
    {
        lock (_gate)
        {
            RadioStation? hit = _favorites.FirstOrDefault(f => f.Uuid == uuid);
            if (hit is not null)
            {
                return hit;
            }
        }

        return await _radio.ByUuid(uuid);
    }

    public void SetFavorite(RadioStation station, bool on)
    {
        lock (_gate)
        {
            // Removing first means a station is never listed twice. Switching a favourite on again
            // moves it to the end of the list.
            _favorites.RemoveAll(f => f.Uuid == station.Uuid);
            if (on)
            {
                _favorites.Add(station);
                _radio.Remember(station);
            }
        }

        Save();
    }

    public void SetFavoriteOrder(IEnumerable<string> uuids)
    {
        List<string> order = uuids.ToList();
        lock (_gate)
        {
            // Favoriten, die in der Liste fehlen, ans Ende, Reihenfolge sonst halten.
            List<RadioStation> sorted = _favorites.OrderBy(s =>
            {
                int i = order.IndexOf(s.Uuid);
                return i < 0 ? int.MaxValue : i;
            }).ToList();
            _favorites.Clear();
            _favorites.AddRange(sorted);
        }

        Save();
    }

    // MARK: Wiedergabe der Programme (Windows-WASAPI; auf macOS/Docker nicht verfügbar)
    public IReadOnlyList<AudioAppInfo> ListAudioApps()
    {
        try
        {
            // AppAudio may be null, which yields an empty list. Errors are logged and also yield
            // an empty list, so callers never see an exception.
            return AppAudio?.List() ?? Array.Empty<AudioAppInfo>();
        }
        catch (Exception e)
        {
            Log("Programme mit Ton: " + e.Message);
            return Array.Empty<AudioAppInfo>();
        }
    }

    // MARK: Zeitpläne

    // Zeitpläne wohnen in einer eigenen Datei.
    private string SchedulesPath => Path.Combine(ConfigDir, "schedules.json");

    /// <summary>
    /// Appends whatever the file contains to _schedules, so it relies on the list being empty when
    /// it is called. A missing file is not an error, while unreadable JSON is only logged.
    /// </summary>
    private void LoadSchedules()
    {
        try
        {
            string? text = SecureStore.ReadText(SchedulesPath);
            if (text is not null)
            {
                _schedules.AddRange(JsonSerializer.Deserialize<List<Schedule>>(text) ?? []);
            }
        }
        catch (Exception e)
        {
            Log("Zeitpläne nicht lesbar: " + e.Message);
        }
    }

    private void SaveSchedules()
    {
        try
        {
            string text;
            lock (_gate)
            {
                // Only the serialization runs under the lock; the file write happens after it is
                // released.
                text = JsonSerializer.Serialize(_schedules, new JsonSerializerOptions { WriteIndented = true });
            }

            SecureStore.WriteText(SchedulesPath, text);
        }
        catch (Exception e)
        {
            Log("Zeitpläne nicht gespeichert: " + e.Message);
        }
    }

    // Eine Sekunde genügt: das Minutenraster wird am Schluss auf volle Minuten geglättet,
    // und das Einschlafen löst im selben Takt aus.
    private void StartClock()
    {
        // ??= keeps repeated calls from creating a second timer and so from firing schedules
        // twice.
        _clock ??= new Timer(_ => Tick(), null, 1000, 1000);
    }

    private void Tick()
    {
        try
        {
            // Pro-Zone-Timer (Einschlafen): jede Runde auf jeder Zone prüfen.
            foreach (Zone z in Zones())
            {
                z.Tick();
            }

            DateTime now = DateTime.Now;
            // Seconds are dropped so that every tick within the same minute compares against the
            // same value.
            DateTime minute = new(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            List<Schedule> due;
            lock (_gate)
            {
                due = _schedules.Where(s => s.Enabled && IsDue(s, minute)).ToList();
            }

            foreach (Schedule s in due)
            {
                lock (_gate)
                {
                    // Set before the run is started, so the tick one second later finds LastRun ==
                    // minute and IsDue returns false. Without this the schedule would start about
                    // sixty times in that minute.
                    s.LastRun = minute; // vorweg markieren: kein zweiter Start innerhalb derselben Minute
                }

                // Each run is started without awaiting it, so a slow start does not block the
                // clock.
                _ = Task.Run(() => RunSchedule(s, false));
            }
        }
        catch (Exception e)
        {
            Log("Uhr: " + e.Message);
        }
    }

    /// <summary>
    /// Requires Time in exact "HH:mm" form, which SaveSchedule produces; a malformed time is never
    /// due. Days == 0 matches every day. Otherwise today's bit must be set, and the schedule must
    /// not already have run in this minute.
    /// </summary>
    private static bool IsDue(Schedule s, DateTime minute)
    {
        if (!TimeOnly.TryParseExact(s.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly t))
        {
            return false;
        }

        if (t.Hour != minute.Hour || t.Minute != minute.Minute)
        {
            return false;
        }

        if (s.Days != 0 && (s.Days & DayBit(minute.DayOfWeek)) == 0)
        {
            return false;
        }

        return s.LastRun is not { } last || last < minute;
    }

    /// <summary>
    /// Monday maps to bit 0 up to Saturday at bit 5, and Sunday to bit 6, matching the order in
    /// ParseDays. Example: Wednesday is 3, giving 1 &lt;&lt; 2 = 4.
    /// </summary>
    private static int DayBit(DayOfWeek d) => d == DayOfWeek.Sunday ? 1 << 6 : 1 << ((int)d - 1);

    /// <summary>Führt einen Zeitplan aus. Liefert einen kurzen Statustext (Log und Vorschau).</summary>
    private string RunSchedule(Schedule s, bool manual)
    {
        Zone? found = FindZone(s.Zone);
        // A found zone is accepted only when its Id equals the schedule's zone, or when the
        // schedule targets the main zone. Any other result counts as a zone that no longer exists.
        Zone? zone = found is not null && (found.Id == s.Zone || s.Zone == MainZoneId) ? found : null;
        // Unnamed schedules are labelled in the log with their time and action, for example "07:30
        // radio".
        string name = string.IsNullOrWhiteSpace(s.Name) ? s.Time + " " + s.Action : s.Name!;

        string status;
        if (zone == null)
        {
            status = "Zone gibt es nicht mehr";
        }
        else if (s.Action == "stop")
        {
            // Sanft ausblenden statt hart abzubrechen: 30 Sekunden bis stille.
            zone.SleepInSeconds(30);
            status = "blendet aus";
        }
        else
        {
            // The volume and fade-in are applied before the source is checked. They therefore
            // still take effect when the schedule then reports that no station or playlist is
            // available.
            if (s.Volume is int v)
            {
                zone.SetVolume(v);
            }

            // Sanft einblenden über 60 Sekunden statt sofort mit voller Lautstärke.
            if (s.FadeIn)
            {
                zone.StartFadeIn(TimeSpan.FromSeconds(60));
            }

            string? listId = null;
            if (s.Action == "radio" && s.Station is null)
            {
                status = "Kein Sender gewählt";
            }
            else if (s.Action == "playlist" && (s.Playlist is null || (listId = FindPlaylistId(s.Playlist)) is null))
            {
                status = "Wiedergabeliste gibt es nicht mehr";
            }
            else
            {
                switch (s.Action)
                {
                    case "radio":
                        zone.PlayRadio(s.Station!);
                        break;
                    case "playlist":
                        zone.PlayPlaylist(listId!, shuffle: s.Shuffle);
                        break;
                    // Any other known action simply resumes playback in the zone.
                    default:
                        zone.Play();
                        break;
                }

                if (s.StopAfter is int stop && stop > 0)
                {
                    // Sets the zone's sleep timer to StopAfter, which SaveSchedule limits to
                    // 1…1440, so the started playback ends on its own.
                    zone.SetSleep(stop);
                }

                status = "gestartet";
            }
        }

        ScheduleLogEntry entry = new(DateTime.Now, name, status);
        lock (_gate)
        {
            if (!manual)
            {
                // Timed runs record the minute of completion. Manual test runs leave LastRun and
                // Enabled untouched, so they do not block or cancel the real run.
                s.LastRun = new DateTime(entry.At.Year, entry.At.Month, entry.At.Day, entry.At.Hour, entry.At.Minute, 0);
            }

            s.LastResult = status;
            // A one-time schedule (Days == 0) switches itself off after its first timed run.
            if (s.Days == 0 && !manual)
            {
                s.Enabled = false; // einmalig
            }

            _scheduleLog.Add(entry);
            // Keeps only the 30 most recent log entries by dropping from the front.
            while (_scheduleLog.Count > 30)
            {
                _scheduleLog.RemoveAt(0);
            }
        }

        SaveSchedules();
        Log($"Zeitplan „{name}“{(manual ? " (Test)" : "")}: {status}");

        // Erfolg wurde mit „gestartet“ gemeldet, bevor der Speaker irgendetwas bestätigt hat —
        // danach ehrlich prüfen: läuft die Wiedergabe noch, hat sie überlebt.
        if (zone is not null && status == "gestartet")
        {
            _ = Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(_ =>
            {
                string verified = zone.IsPlaying ? "läuft" : zone.StatusText;
                lock (_gate)
                {
                    // The entry is found again by record equality. If it has already been pushed
                    // out of the log, only LastResult is updated.
                    int i = _scheduleLog.IndexOf(entry);
                    if (i >= 0)
                    {
                        // The record is replaced with a copy because records are changed with
                        // with, not edited in place.
                        _scheduleLog[i] = entry with { Result = verified };
                    }

                    s.LastResult = verified;
                }

                SaveSchedules();
                Log($"Zeitplan „{name}“: {verified}");
            });
        }

        return status;
    }

    public List<Schedule> Schedules()
    {
        lock (_gate)
        {
            return _schedules.ToList();
        }
    }

    public string? SaveSchedule(Schedule s)
    {
        // Any time the invariant culture can parse is accepted and then rewritten as "HH:mm". An
        // unparsable time or an unknown action returns null and stores nothing.
        if (!TimeOnly.TryParse(s.Time, CultureInfo.InvariantCulture, out TimeOnly t))
        {
            return null;
        }

        // Nur bekannte Aktionen speichern.
        if (!ScheduleActions.Contains(s.Action))
        {
            return null;
        }

        s.Time = t.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Only the seven weekday bits are kept. 0 remains the one-time marker.
        s.Days &= 0b1111111;
        // Names are trimmed and cut to 60 characters; blank names become null, so the time and
        // action are used as the label.
        s.Name = string.IsNullOrWhiteSpace(s.Name) ? null : s.Name.Trim()[..Math.Min(60, s.Name.Trim().Length)];
        s.Volume = s.Volume is int v ? Math.Clamp(v, 0, 100) : null;
        // StopAfter values of zero or below are dropped, and larger values are capped at 24 * 60 =
        // 1440.
        s.StopAfter = s.StopAfter is int x && x > 0 ? Math.Min(x, 24 * 60) : null;
        lock (_gate)
        {
            // Unbekannte Zone: auf die Hauptzone fallen, statt den Plan bei jedem Start
            // mit „Zone gibt es nicht mehr“ enden zu lassen.
            if (!_zones.Any(z => z.Id == s.Zone))
            {
                s.Zone = MainZoneId;
            }
            // An empty id, or an id that is not found, creates a new schedule with a fresh id. An
            // existing schedule is replaced at the same position and keeps its run history.
            Schedule? existing = string.IsNullOrEmpty(s.Id) ? null : _schedules.FirstOrDefault(x => x.Id == s.Id);
            if (existing is not null)
            {
                s.LastRun = existing.LastRun;
                s.LastResult = existing.LastResult;
                _schedules[_schedules.IndexOf(existing)] = s;
            }
            else
            {
                // Fresh ids are "s" followed by the first eight hex digits of a new GUID.
                s.Id = "s" + Guid.NewGuid().ToString("n")[..8];
                s.LastRun = null;
                s.LastResult = null;
                _schedules.Add(s);
            }
        }

        SaveSchedules();
        return s.Id;
    }

    public bool DeleteSchedule(string id)
    {
        bool removed;
        lock (_gate)
        {
            removed = _schedules.RemoveAll(s => s.Id == id) > 0;
        }

        if (removed)
        {
            // The file is written only when something was actually removed.
            SaveSchedules();
        }

        return removed;
    }

    /// <summary>Schlägt einen Zeitplan per Id oder Namen nach.</summary>
    public Schedule? FindSchedule(string nameOrId)
    {
        lock (_gate)
        {
            // An exact id match wins over a name match. Names are compared ignoring case, and the
            // first match in list order is returned.
            return _schedules.FirstOrDefault(s => s.Id == nameOrId)
                ?? _schedules.FirstOrDefault(s => string.Equals(s.Name, nameOrId, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Sofort ausführen (Knopf in der App); liefert das Ergebnis.</summary>
    public string? RunScheduleNow(string id)
    {
        Schedule? s;
        lock (_gate)
        {
            s = _schedules.FirstOrDefault(x => x.Id == id);
        }

        // Runs the schedule on the calling thread and returns its immediate status. The
        // fifteen-second check still follows in the background.
        return s is null ? null : RunSchedule(s, true);
    }

    /// <summary>
    /// Gives the server's local time, weekday and UTC offset, for example offsetMinutes = 60 at
    /// UTC+1, so the clients can show when schedules will fire.
    /// </summary>
    private object ClockInfo()
    {
        DateTime now = DateTime.Now;
        TimeZoneInfo tz = TimeZoneInfo.Local;
        return new
        {
            time = now.ToString("HH:mm", CultureInfo.InvariantCulture),
            // 0 = Sonntag … 6 = Samstag (wie DateTime.DayOfWeek)
            day = (int)now.DayOfWeek,
            zone = tz.Id,
            offsetMinutes = tz.GetUtcOffset(now).TotalMinutes,
        };
    }

    /// <summary>Tage aus Freitext: „daily“/„täglich“, „mo-fr“/„werktags“, „sa-so“/„wochenende“ oder Listen wie „mo,mi,fr“.</summary>
    public static int? ParseDays(string? text)
    {
        // An empty text means every day, 0b1111111 = 127, not a one-time schedule.
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0b1111111;
        }

        // After lower-casing and removing spaces, "Mo, Mi, Fr" becomes "mo,mi,fr".
        string t = text.Trim().ToLowerInvariant().Replace(" ", "");
        switch (t)
        {
            case "daily":
            case "everyday":
            case "täglich":
            case "all":
                return 0b1111111;
            case "mo-fr":
            case "weekdays":
            case "werktags":
            case "mon-fri":
                return 0b0011111;
            case "sa-so":
            case "weekend":
            case "sat-sun":
            case "wochenende":
                return 0b1100000;
            case "einmalig":
            case "once":
                return 0;
        }

        // The row index is the bit number, from Monday at 0 to Sunday at 6, the same layout DayBit
        // uses.
        string[][] names =
        [
            ["mo", "mon", "monday", "montag"],
            ["tu", "di", "tue", "tuesday", "dienstag"],
            ["we", "mi", "wed", "wednesday", "mittwoch"],
            ["th", "do", "thu", "thursday", "donnerstag"],
            ["fr", "fri", "friday", "freitag"],
            ["sa", "sat", "saturday", "samstag"],
            ["su", "so", "sun", "sunday", "sonntag"],
        ];
        int bits = 0;
        // Example: "mo,mi,fr" sets bits 0, 2 and 4, giving 21. Ranges are accepted only as the
        // fixed words above, so "di-do" is an unknown token and returns null.
        foreach (string part in t.Split(',', ';'))
        {
            int idx = Array.FindIndex(names, n => Array.Exists(n, name => name == part));
            if (idx < 0)
            {
                return null;
            }

            // Repeated days just set the same bit again.
            bits |= 1 << idx;
        }

        return bits;
    }

    // MARK: Update-Prüfung
    //
    // Nur lesen: die App lädt nichts und installiert nichts herunter, sie weist auf die neue Version hin.
    public static bool UpdateCheckEnabled
    {
        get
        {
            // MRP_UPDATE_CHECK takes precedence over UPDATE_CHECK. An unset variable keeps checks
            // enabled, and only 0, false, off or no turn them off.
            string? v = (Environment.GetEnvironmentVariable("MRP_UPDATE_CHECK") ?? Environment.GetEnvironmentVariable("UPDATE_CHECK"))?.Trim().ToLowerInvariant();
            return v is not ("0" or "false" or "off" or "no");
        }
    }

    public void StartUpdateChecks()
    {
        // Does nothing when checks are disabled or already scheduled, so only one timer ever
        // exists.
        if (!UpdateCheckEnabled || _updateTimer is not null)
        {
            return;
        }

        // The first check runs 20 seconds after start and then every six hours. The returned task
        // is discarded, since CheckForUpdate handles its own errors.
        _updateTimer = new Timer(_ => _ = CheckForUpdate(), null, TimeSpan.FromSeconds(20), TimeSpan.FromHours(6));
    }

    public async Task<object> CheckForUpdate()
    {
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MultiRoomPlayer-UpdateCheck");
            using JsonDocument doc = JsonDocument.Parse(await http.GetStringAsync(Licensing.BaseUrl + "/api/version"));
            // A reply without a string "version" sets latest to null, so no update is reported.
            string? latest = doc.RootElement.TryGetProperty("version", out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            lock (_gate)
            {
                _latestVersion = latest;
                _updateChecked = DateTime.UtcNow;
                _updateError = null;
            }
        }
        catch (Exception e)
        {
            lock (_gate)
            {
                // The check time is updated on failure too. The last known version is kept and
                // only the error is recorded.
                _updateChecked = DateTime.UtcNow;
                _updateError = e.Message;
            }
        }

        return UpdateInfo();
    }

    public void DismissUpdate(string? version)
    {
        // The dismissed version is stored as given, so UpdateInfo hides only that version.
        _updateDismissed = version;
        Save();
    }

    /// <summary>
    /// Only the current version has any "-" or "+" suffix removed. Example: latest "1.5.0" against
    /// current "1.4.2-beta" compares 1.5.0 with 1.4.2 and returns true. If either side cannot be
    /// parsed, the result is false.
    /// </summary>
    internal static bool IsNewer(string? latest, string current)
        => latest is not null
           && System.Version.TryParse(latest, out System.Version? a)
           && System.Version.TryParse(current.Split('-', '+')[0], out System.Version? b)
           && a > b;

    /// <summary>Direktlink zum Download der laufenden Plattform.</summary>
    private static string UpdateUrl
        => Licensing.BaseUrl + (Platform switch
        {
            "windows" => "/download/windows",
            "mac" => "/download/mac",
            _ => "/docker#update",
        });

    public object UpdateInfo()
    {
        lock (_gate)
        {
            // Read under the lock together with the dismissed version, so the available and
            // dismissed flags come from the same state.
            bool newer = IsNewer(_latestVersion, Licensing.Version);
            return new
            {
                enabled = UpdateCheckEnabled,
                current = Licensing.Version,
                latest = _latestVersion,
                available = newer,
                // „Später“ gilt nur für die Version, die gemeldet wurde — eine NOCH neuere zeigt sich erneut.
                dismissed = newer && _updateDismissed == _latestVersion,
                url = UpdateUrl,
                // Auf Docker ehrlich sein: das spielt der Anbieter nicht in die Instanz ein.
                manual = Platform == "docker" ? "docker compose pull && docker compose up -d" : null,
                @checked = _updateChecked,
                error = _updateError,
            };
        }
    }
}
