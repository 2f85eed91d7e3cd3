using System.Text.Json;

namespace MultiRoomPlayer.Server;

internal sealed partial class Engine
{
    string MetaPath => Path.Combine(ConfigDir, "meta.json");

    /// <summary>Gespeicherte Tags vom letzten Lauf, damit ein Neustart nicht jede Datei wieder liest.</summary>
    void LoadMeta()
    {
        try
        {
            if (SecureStore.ReadText(MetaPath) is { } text && JsonSerializer.Deserialize<Dictionary<string, TrackMeta>>(text) is { } saved)
                lock (_gate) foreach (var (path, m) in saved) _meta[path] = m;
        }
        catch (Exception e) { Log("Metadaten nicht lesbar: " + e.Message); }
    }

    /// <summary>
    /// Liest die Tags (TagLib) der Dateien, deren Größe oder Änderungszeit sich geändert hat; die
    /// Bibliotheksversion steigt mit jedem Schub, damit die Seiten neu laden.
    /// </summary>
    void ReadMeta(List<TrackInfo> tracks, CancellationTokenSource cts)
    {
        var batch = new Dictionary<string, TrackMeta>();
        long flushed = Environment.TickCount64;
        bool changed = false;
        void Flush()
        {
            if (batch.Count == 0) return;
            lock (_gate) { foreach (var (p, m) in batch) _meta[p] = m; _libraryVersion++; }
            batch.Clear(); changed = true; flushed = Environment.TickCount64;
        }
        foreach (var t in tracks)
        {
            // A newer rescan cancels this one; what was read so far stays.
            if (cts.IsCancellationRequested) break;
            FileInfo fi;
            try { fi = new FileInfo(t.Path); if (!fi.Exists) continue; } catch { continue; }
            long size = fi.Length, modified = fi.LastWriteTimeUtc.Ticks;
            TrackMeta? old; lock (_gate) old = _meta.GetValueOrDefault(t.Path);
            if (old != null && old.Size == size && old.Modified == modified) continue;
            // An unreadable file is stored without tags, so it is not retried until it changes.
            var m = new TrackMeta { Size = size, Modified = modified };
            try
            {
                using var f = TagLib.File.Create(t.Path);
                m.Title = NullIfEmpty(f.Tag.Title);
                m.Artist = NullIfEmpty(f.Tag.FirstPerformer) ?? NullIfEmpty(f.Tag.FirstAlbumArtist);
                m.Album = NullIfEmpty(f.Tag.Album);
                m.Duration = Math.Round(f.Properties?.Duration.TotalSeconds ?? 0, 1);
                m.Picture = f.Tag.Pictures.Length > 0;
                // TagLib counts MP3s with a LAME "Info" header twice; the decoder's length is the one playback shows.
                if (Path.GetExtension(t.Path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                { using var mp3 = new Mp3Stream(t.Path); m.Duration = Math.Round(mp3.Length.TotalSeconds, 1); }
            }
            catch (Exception e) { Log($"Tags {Path.GetFileName(t.Path)}: {e.Message}"); }
            batch[t.Path] = m;
            if (batch.Count >= 200 || Environment.TickCount64 - flushed > 1000) Flush();
        }
        Flush();
        if (!cts.IsCancellationRequested)
        {
            // Entries of files no longer in the library are dropped once a full pass is done.
            var keep = tracks.Select(t => t.Path).ToHashSet();
            lock (_gate) foreach (var p in _meta.Keys.Where(p => !keep.Contains(p)).ToList()) { _meta.Remove(p); changed = true; }
        }
        if (!changed) return;
        string json; lock (_gate) json = JsonSerializer.Serialize(_meta);
        try { SecureStore.WriteText(MetaPath, json); } catch (Exception e) { Log("Metadaten nicht gespeichert: " + e.Message); }
    }
}
