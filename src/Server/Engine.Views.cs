/*
 * Builds read-only views of the engine's library, playlists, devices and zones, and serves cover
 * art and cached square thumbnails. TrackList joins each visible track with its tag metadata under
 * _gate, and the album, artist and playlist widgets are projections of that list. State and
 * WidgetState copy the zone list under the lock, read positions outside it, then lock again to
 * build the views. State rebuilds the folder summary only when _libraryVersion has moved.
 * SetFolder, SetFolders and CreateZone change shared state under the lock and call Save after
 * releasing it.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Runtime.InteropServices;
using SkiaSharp;
using TagLib;

namespace MultiRoomPlayer.Server
{
    sealed partial class Engine
    {
        /// <summary>
        /// Picks the most frequent non-blank artist, ignoring case, and returns the first-seen
        /// spelling; for "A","a","B" the group "A" has count 2 and wins. OrderByDescending is
        /// stable, so a tie goes to the artist seen first. Returns null when every artist is blank.
        /// </summary>
        static string MainArtist(IEnumerable<TrackView> g) =>
            g.Select(t => t.Artist).Where(a => !string.IsNullOrWhiteSpace(a))
             .GroupBy(a => a, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Count())
             .FirstOrDefault()?.Key;

        /// <summary>
        /// Albums are grouped by exact folder string, and tracks with an empty folder are left out.
        /// The cover is the first track's id, which Art and Thumb accept.
        /// </summary>
        public object WidgetAlbums(string artist)
        {
            var albums = TrackList()
                .Where(t => t.Folder.Length > 0)
                .GroupBy(t => t.Folder)
                .Select(g => new { folder = g.Key, name = g.First().Album ?? Path.GetFileName(g.Key),
                                   artist = MainArtist(g), cover = g.First().Id, count = g.Count(),
                                   artists = g.Select(t => t.Artist).Where(a => a != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList() });
            // An album matches if any of its tracks has this artist, ignoring case, not only when
            // its main artist does. The query stays deferred until ToList below.
            if (!string.IsNullOrEmpty(artist))
                albums = albums.Where(a => a.artists.Contains(artist, StringComparer.OrdinalIgnoreCase));
            // An album with no main artist is sorted under the key "~". The last Select drops the
            // per-album artist list, which is only needed for filtering.
            return albums.OrderBy(a => a.artist ?? "~", StringComparer.CurrentCultureIgnoreCase)
                         .ThenBy(a => a.name, StringComparer.CurrentCultureIgnoreCase)
                         .Select(a => new { folder = a.folder, name = a.name, artist = a.artist, cover = a.cover, count = a.count }).ToList();
        }

        /// <summary>
        /// Artists are grouped ignoring case and named by their first-seen spelling. The album
        /// count is the number of distinct exact folder strings, and the empty root folder counts
        /// as one.
        /// </summary>
        public object WidgetArtists() =>
            TrackList().Where(t => !string.IsNullOrWhiteSpace(t.Artist))
                .GroupBy(t => t.Artist, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { name = g.First().Artist, albums = g.Select(t => t.Folder).Distinct().Count(),
                                   tracks = g.Count(), cover = g.First().Id })
                .OrderBy(a => a.name, StringComparer.CurrentCultureIgnoreCase).ToList();

        /// <summary>
        /// Math.Round uses banker's rounding by default, so a duration of 2.5 becomes 2 and 3.5
        /// becomes 4.
        /// </summary>
        private static object TrackRows(IEnumerable<TrackView> tracks) =>
            tracks.Select(t => new { id = t.Id, title = t.Title, artist = t.Artist, album = t.Album, duration = Math.Round(t.Duration) }).ToList();

        /// <summary>
        /// Matches folders by exact string and returns null for an unknown folder. The total is
        /// summed before rounding, so two 1.4 durations give 3, not 2.
        /// </summary>
        public object WidgetAlbum(string folder)
        {
            var tracks = TrackList().Where(t => t.Folder == folder).ToList();
            return tracks.Count == 0 ? null : new
            {
                folder, name = tracks[0].Album ?? Path.GetFileName(folder), artist = MainArtist(tracks),
                cover = tracks[0].Id, duration = Math.Round(tracks.Sum(t => t.Duration)),
                tracks = TrackRows(tracks)
            };
        }

        public object WidgetPlaylist(string id)
        {
            List<int> ids; string name;
            // Only the id list and name are copied under the lock. Matching them against the
            // library is done after the lock is released.
            lock (_gate)
            {
                var list = FindList(id);
                if (list == null) return null;
                ids = IdsOf(list); name = list.Name;
            }
            var byId = TrackList().ToDictionary(t => t.Id);
            // Ids that are no longer in the visible library are dropped. Playlist order and any
            // repeated ids are kept.
            var tracks = ids.Where(byId.ContainsKey).Select(i => byId[i]).ToList();
            // The cover is null when no playlist track is left.
            return new { id, name, cover = tracks.FirstOrDefault()?.Id, duration = Math.Round(tracks.Sum(t => t.Duration)),
                         tracks = TrackRows(tracks) };
        }

        /// <summary>
        /// When a track has no metadata entry, its artist is null, its duration is 0, its title
        /// comes from the track itself, and its album is the last folder name, or null at the root.
        /// </summary>
        public List<TrackView> TrackList()
        {
            lock (_gate)
                return _all.Where(Visible).Select(t =>
                {
                    _meta.TryGetValue(t.Path, out var meta);
                    return new TrackView(t.Id, meta?.Title ?? t.Title, meta?.Artist,
                        meta?.Album ?? (t.Folder.Length == 0 ? null : Path.GetFileName(t.Folder)),
                        t.Folder, meta?.Duration ?? 0);
                }).ToList();
        }

        /// <summary>
        /// Selected is true exactly when the device is assigned to the main zone.
        /// </summary>
        public List<DeviceState> DeviceList()
        {
            lock (_gate)
                return _devices.Select(d => new DeviceState { Host = d.Host, Name = d.Name,
                    Selected = d.Zone == MainZoneId, Zone = d.Zone, Volume = d.Volume,
                    Gain = d.Gain, Eq = d.Eq }).ToList();
        }

        /// <summary>
        /// Both version counters are bumped so that State rebuilds its folder list and playlist
        /// summaries can be refreshed. Save runs outside the lock.
        /// </summary>
        public void SetFolder(string folder, bool included)
        {
            lock (_gate)
            {
                if (included) _excluded.Remove(folder);
                else _excluded.Add(folder);
                _libraryVersion++;
                _playlistsVersion++;
            }
            Save();
        }

        /// <summary>
        /// The whole batch gets one version bump and one Save, instead of one per folder.
        /// </summary>
        public void SetFolders(IEnumerable<string> folders, bool included)
        {
            lock (_gate)
            {
                foreach (var folder in folders)
                {
                    if (included) _excluded.Remove(folder);
                    else _excluded.Add(folder);
                }
                _libraryVersion++;
                _playlistsVersion++;
            }
            Save();
        }

        /// <summary>
        /// The ETag is quoted, as HTTP requires, and built from the id and the metadata's Modified
        /// value, or 0 when there is none. A retag changes it.
        /// </summary>
        public (byte[] data, string type, string etag)? Art(int id)
        {
            TrackInfo track; TrackMeta meta;
            lock (_gate)
            {
                track = _byId.GetValueOrDefault(id);
                meta = track == null ? null : _meta.GetValueOrDefault(track.Path);
            }
            if (track == null) return null;
            var etag = $"\"{id}-{meta?.Modified ?? 0}\"";
            // The file's tags are opened only when there is no metadata or it records a picture. A
            // front cover is preferred over any other embedded picture, and a missing MIME type
            // defaults to image/jpeg.
            if (meta == null || meta.Picture)
            {
                try
                {
                    using var file = TagLib.File.Create(track.Path, ReadStyle.None);
                    var pic = file.Tag.Pictures.FirstOrDefault(p => p.Type == PictureType.FrontCover)
                              ?? file.Tag.Pictures.FirstOrDefault();
                    if (pic != null)
                        return (pic.Data.Data, string.IsNullOrEmpty(pic.MimeType) ? "image/jpeg" : pic.MimeType, etag);
                }
                catch { }
            }
            var dir = Path.GetDirectoryName(track.Path);
            // The order of CoverFiles sets their priority. A name ending in ".png" is served as
            // image/png, and any other as image/jpeg.
            foreach (var name in CoverFiles)
            {
                var path = Path.Combine(dir, name);
                if (System.IO.File.Exists(path))
                    return (System.IO.File.ReadAllBytes(path), name.EndsWith(".png") ? "image/png" : "image/jpeg", etag);
            }
            return null;
        }

        public (byte[] data, string type, string etag)? Thumb(int id, int size)
        {
            // The size is snapped to one of three buckets: 100 gives 160, 200 gives 320, 1000
            // gives 640, and zero or negative values give 160.
            size = size <= 160 ? 160 : size <= 320 ? 320 : 640;
            TrackInfo track; TrackMeta meta;
            lock (_gate)
            {
                track = _byId.GetValueOrDefault(id);
                meta = track == null ? null : _meta.GetValueOrDefault(track.Path);
            }
            if (track == null) return null;
            var etag = $"\"{id}-{meta?.Modified ?? 0}-{size}\"";
            // The cache name combines the first 20 hex digits of the SHA-1 of the path with
            // Modified and size. Retagged art therefore gets a new file, and this method never
            // removes the old one.
            var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(track.Path))).Substring(0, 20);
            var cached = Path.Combine(_artDir, $"{hash}-{meta?.Modified ?? 0}-{size}.jpg");
            try
            {
                if (System.IO.File.Exists(cached))
                    return (System.IO.File.ReadAllBytes(cached), "image/jpeg", etag);
            }
            catch { }
            if (Art(id) is not { } art) return null;
            try
            {
                using var src = SKBitmap.Decode(art.data);
                // If Skia cannot decode the bytes, the original art is returned as is.
                if (src == null) return (art.data, art.type, etag);
                int side = Math.Min(src.Width, src.Height);
                using var dst = new SKBitmap(size, size, false);
                using (var canvas = new SKCanvas(dst))
                using (var image = SKImage.FromBitmap(src))
                {
                    // Crops the centred square: for a 600x400 image the side is 400 and the crop
                    // starts at x=100, y=0. It is then scaled to size×size, which enlarges small
                    // images as well.
                    var crop = SKRect.Create((src.Width - side) / 2f, (src.Height - side) / 2f, side, side);
                    canvas.DrawImage(image, crop, SKRect.Create(0, 0, size, size),
                        new SKSamplingOptions(SKCubicResampler.Mitchell), null);
                }
                using var data = dst.Encode(SKEncodedImageFormat.Jpeg, 82);
                var bytes = data.ToArray();
                // A failed cache write is ignored, and the freshly encoded JPEG is still returned.
                try
                {
                    Directory.CreateDirectory(_artDir);
                    System.IO.File.WriteAllBytes(cached, bytes);
                }
                catch { }
                return (bytes, "image/jpeg", etag);
            }
            catch
            {
                // Any other rendering failure falls back to the full-size original art.
                return (art.data, art.type, etag);
            }
        }

        // Just the small live things.
        public object WidgetState()
        {
            // The zone list is copied under the lock so Position can be called on each zone
            // without holding it. pos[i] lines up with zones[i].
            List<Zone> zones; lock (_gate) zones = _zones.ToList();
            var pos = zones.Select(z => z.Position()).ToList();
            lock (_gate)
            {
                // Views are built under the lock so that the status text and its timestamp are
                // read together. Only the queue length is sent.
                var views = zones.Select((z, i) => z.View(pos[i], _statusText, _statusAt)).ToList();
                return new
                {
                    zones = views.Select(v => new { id = v.Id, name = v.Name, playing = v.Playing, paused = v.Paused,
                        radio = v.Radio, system = v.System, current = v.Current, position = v.Position,
                        duration = v.Duration, volume = v.Volume, status = v.Status, queue = v.Queue.Count,
                        devices = v.Devices }),
                    devices = _devices.Select(d => new { host = d.Host, name = d.Name, zone = d.Zone, volume = d.Volume }).ToList(),
                    favorites = _favorites.Select(f => new { uuid = f.Uuid, name = f.Name }).ToList()
                };
            }
        }

        public object State()
        {
            List<Zone> zones;
            lock (_gate) zones = _zones.ToList();
            var pos = zones.Select(z => z.Position()).ToList();   // positions read outside the lock
            lock (_gate)
            {
                if (_foldersVersion != _libraryVersion)
                {   // the track/excluded sets only change when _libraryVersion does; rebuild lazily here
                    // Counts folder lists per folder, ignoring case, so the lookup below matches
                    // folders whatever their case.
                    var m3uCount = _folderLists.GroupBy(ListFolder)
                        .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
                    // Folders are grouped by exact string but sorted ignoring case. Each entry
                    // shows whether it is excluded and whether it has M3U lists.
                    _folders = _all.GroupBy(t => t.Folder).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new { folder = g.Key, count = g.Count(), included = !_excluded.Contains(g.Key),
                        m3uCount = m3uCount.GetValueOrDefault(g.Key), m3u = _m3uFolders.Contains(g.Key) })
                    .ToList();
                    _foldersVersion = _libraryVersion;
                }
                var views = zones.Select((z, i) => z.View(pos[i], _statusText, _statusAt)).ToList();
                // The first zone's view supplies the top-level playback fields. The other zones
                // appear only under zones.
                var main = views[0];
                return new
                {
                playing = main.Playing,
                paused = main.Paused,
                radio = main.Radio,
                favorites = _favorites.ToList(),
                system = main.System,
                soundAvailable = SystemSoundAvailable,
                soundObserver = SystemSoundAvailable && AppAudio != null,
                lanUrls = LanUrls(),
                lanHttpsUrls = LanHttpsUrls(),
                homekit = HomeKitState?.Invoke(),
                access = AccessEnabled?.Invoke() ?? false,
                playlistsVersion = _playlistsVersion,
                playlists = PlaylistSummaries(),
                current = main.Current,
                position = main.Position,
                duration = main.Duration,
                volume = main.Volume,
                shuffle = main.Shuffle,
                repeat = main.Repeat,
                crossfade = _crossfade,
                crossfadeAlbum = _crossfadeAlbum,
                airplay2 = AirPlay2ForZones,
                announceAirplay2 = AirPlayReceiver.AnnounceAirPlay2,
                status = main.Status,
                scanning = _scanning,
                discovering = _discovering,
                license = LicenseInfo(),
                update = UpdateInfo(),
                libraryVersion = _libraryVersion,
                libraryCount = _all.Count,
                musicDir = _musicDir,
                version = Licensing.Version,
                platform = Platform,
                queue = main.Queue,
                zones = views,
                schedules = _schedules.ToList(),
                scheduleLog = _scheduleLog.TakeLast(12).Reverse().ToList(),
                clock = ClockInfo(),
                devices = _devices.Select(d => new { host = d.Host, name = d.Name,
                    selected = d.Zone == MainZoneId, zone = d.Zone, volume = d.Volume,
                    gain = d.Gain, eq = d.Eq }).ToList(),
                folders = _folders
                };
            }
        }

        public Zone Main { get; }

        /// <summary>
        /// An empty or unknown id falls back to Main instead of null. An empty id returns without
        /// taking the lock.
        /// </summary>
        public Zone GetZone(string id)
        {
            if (string.IsNullOrEmpty(id)) return Main;
            lock (_gate) return _zones.FirstOrDefault(z => z.Id == id) ?? Main;
        }

        /// <summary>GetZone plus a by-name fallback (case-insensitive, then
        /// prefix).</summary>
        public Zone FindZone(string nameOrId)
        {
            // A blank input gives Main. Surrounding spaces are trimmed before matching.
            if (string.IsNullOrWhiteSpace(nameOrId)) return Main;
            nameOrId = nameOrId.Trim();
            // The prefix match takes the first zone in list order, so "kit" matches "Kitchen".
            // Unlike GetZone, no match returns null.
            lock (_gate)
                return _zones.FirstOrDefault(z => z.Id == nameOrId)
                    ?? _zones.FirstOrDefault(z => string.Equals(z.Name, nameOrId, StringComparison.OrdinalIgnoreCase))
                    ?? _zones.FirstOrDefault(z => z.Name?.StartsWith(nameOrId, StringComparison.OrdinalIgnoreCase) == true);
        }

        /// <summary>
        /// Returns a copy, so callers can iterate it without holding _gate.
        /// </summary>
        public List<Zone> Zones() { lock (_gate) return _zones.ToList(); }

        public object ZoneList()
        {
            // An unnamed zone is listed as "Main". Devices and hosts are the ones whose Zone
            // equals this zone's id.
            lock (_gate)
                return _zones.Select(z => new {
                    id = z.Id, name = z.Name ?? "Main", playing = z.IsPlaying,
                    devices = _devices.Where(d => d.Zone == z.Id).Select(d => d.Name).ToList(),
                    hosts = _devices.Where(d => d.Zone == z.Id).Select(d => d.Host).ToList() }).ToList();
        }

        public Zone CreateZone(string name)
        {
            // The name is trimmed and cut to 40 characters. An empty result gives a null name,
            // which ZoneList shows as "Main".
            name = name.Trim();
            if (name.Length > 40) name = name[..40];
            Zone z;
            lock (_gate)
            {
                // The id is "z" followed by the first 8 hex digits of a new GUID. It is not
                // checked against existing zones.
                z = new Zone(this, "z" + Guid.NewGuid().ToString("n").Substring(0, 8),
                    name.Length == 0 ? null : name);
                _zones.Add(z);
            }
            Save();
            return z;
        }
    }
}
