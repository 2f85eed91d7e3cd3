/*
 * Plays one zone's playlist to a group of AirPlay speakers on a single connected session, opening
 * each track in turn and feeding PCM to the session's stream callback. Near a track's end, the
 * next file can be opened and mixed in with equal-power cos/sin gains. A file that is still fading
 * in when the old track ends is handed to the next loop iteration through hand, so its rise
 * continues without a gap. Seek, jump and crossfade settings come from fields that other members
 * write, and status and now-playing text are published under _gate.
 */
using MultiRoomPlayer.AirPlay;

namespace MultiRoomPlayer.Server;

internal sealed partial class Engine
{
  public sealed partial class Zone
  {
    static readonly TimeSpan FadeOutLength = TimeSpan.FromSeconds(30);

    void PlaybackLoop(List<(string Ip, double Volume)> devices, CancellationToken stop)
    {
      (IAudioFile Target, TrackInfo Info, long FadeIn, long FadeTotal) hand = default;
      try
      {
        using var session = RaopGroup.Connect(devices, Log, AirPlayLatency.NormalSamples);
        _session = session;
        // Each failure entry is cut at its first ':' so only the host part is shown.
        var note = session.Failed.Count == 0 ? ""
          : " · nicht erreichbar: " + string.Join(", ", session.Failed.Select(f => f.Split(':')[0]));
        foreach (var f in session.Failed) Log("nicht erreichbar: " + f);
        while (!stop.IsCancellationRequested)
        {
          // A jump overrides a track handed over from a crossfade, so that file is closed and the
          // jump target opens from its start.
          if (_jump != null && hand.Target != null) { hand.Target.Dispose(); hand = default; }
          // A handed-over track wins, then a requested jump, then the playlist neighbour.
          var track = hand.Info ?? _jump ?? Neighbor(_current, 1);
          _jump = null;
          if (track is null) break;                            // ende der liste
          _current = track;
          Remember(track);
          ReadTags(track);
          lock (_gate) _status = "Wiedergabe" + note;
          using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
          _trackCts = cts;
          IAudioFile? next = null;
          try
          {
            using var src = hand.Target ?? AudioFiles.Open(track.Path);
            var fadeIn = hand;
            hand = default;
            _source = src;
            TrackInfo? nextTrack = null;
            long fadeDone = 0, fadeTotal = 0;
            bool noFade = false, ended = false;
            byte[]? nextBuf = null;
            session.Stream(buf =>
            {
              // Once the old track has handed off, every later call returns 0.
              if (ended) return 0;
              // Exchanging with -1 consumes a pending seek exactly once; -1 means no seek is
              // pending.
              var skip = Interlocked.Exchange(ref _seekTicks, -1);
              if (skip >= 0)                                   // an die gewünschte stelle springen
              {
                src.Seek(TimeSpan.FromTicks(skip));
                // A seek drops any crossfade in progress and clears noFade, so a fade can be set
                // up again near the new end.
                next?.Dispose(); next = null;
                noFade = false;
                fadeIn = default;                              // der puffer gilt nicht mehr
              }
              int read = src.Read(buf);
              // rest einer überblendung: der übernommene titel steigt weiter an
              if (fadeIn.FadeIn > 0 && read > 0)
              {
                int readFrames = read / 4;
                for (int n = 0; n < readFrames; n++)
                {
                  // The gain continues from where the old track stopped: with FadeTotal 1000 and
                  // FadeIn 400 left, p starts at 0.6.
                  double p = Math.Min(1d, (double)(fadeIn.FadeTotal - fadeIn.FadeIn + n) / fadeIn.FadeTotal);
                  Mix(buf, n * 4, Math.Sin(p * Math.PI / 2), null, 0);
                }
                fadeIn.FadeIn = Math.Max(0, fadeIn.FadeIn - readFrames);
              }

              var fade = _crossfade;
              if (next == null && !noFade && fade > 0 && read > 0)
              {
                var rest = src.Length - src.Position;
                // A crossfade starts only inside the last fade seconds and only for tracks longer
                // than twice the fade, e.g. longer than 10 s for a 5 s fade.
                if (rest <= TimeSpan.FromSeconds(fade) && src.Length > TimeSpan.FromSeconds(fade * 2))
                {
                  var n = Neighbor(track, 1);
                  // There is no fade at the end of the list, or between tracks of one folder
                  // unless _crossfadeAlbum is set.
                  if (n is null || (!_crossfadeAlbum && n.Folder == track.Folder)) noFade = true;
                  else try
                    {
                      next = AudioFiles.Open(n.Path); nextTrack = n;
                      // The fade spans the actual remaining time at 44100 frames per second, e.g.
                      // 4.9 s gives 216090 frames; Max(1) keeps the divisor non-zero.
                      fadeTotal = Math.Max(1, (long)(rest.TotalSeconds * 44100));
                      fadeDone = 0;
                    }
                  catch { noFade = true; }
                }
              }
              if (next == null) return read;                   // ohne überblendung: nicht verändern
              if (nextBuf == null || nextBuf.Length != buf.Length) nextBuf = new byte[buf.Length];
              if (read < buf.Length) Array.Clear(buf, read, buf.Length - read);  // lücke gegen ein echtes ende unhörbar machen
              int r2 = next.Read(nextBuf);
              if (r2 < nextBuf.Length) Array.Clear(nextBuf, r2, nextBuf.Length - r2);
              // Frames are 4 bytes each; the old track falls with cos while the new one rises with
              // sin.
              int frames = buf.Length / 4;
              for (int n = 0; n < frames; n++)
              {
                double p = Math.Min(1d, (double)(fadeDone + n) / fadeTotal);
                Mix(buf, n * 4, Math.Cos(p * Math.PI / 2), nextBuf, Math.Sin(p * Math.PI / 2));
              }
              fadeDone += frames;
              if (read < buf.Length)                           // alter titel zu ende: der neue kommt nahtlos
              {
                // The frames of fade not yet done travel with the new file, so the next loop
                // iteration keeps raising its gain.
                hand = (next, nextTrack!, Math.Max(0, fadeTotal - fadeDone), fadeTotal);
                next = null;                                   // gehört jetzt hand
                ended = true;
                int shared = Math.Max(read, r2);
                if (shared <= 0) return 0;
                // For example, shared 1026 becomes 1028.
                return ((shared + 3) / 4) * 4;                 // an einen ganzen pcm-frame runden
              }
              return buf.Length;
            }, cts.Token);
          }
          // Before the source is open, an error is the file's (deleted, unreadable) and skips the
          // track; later, IO and socket errors are the speakers' and end the session.
          catch (Exception e) when (_source is null || e is not IOException and not System.Net.Sockets.SocketException)
          {
            lock (_gate) _status = "Übersprungen: " + e.Message;
          }
          finally { next?.Dispose(); _source = null; _trackCts = null; }
        }
        if (!stop.IsCancellationRequested)
        {
          // Waiting for the latency plus 500 ms lets the audio still buffered at the speakers play
          // out before the end is reported.
          Thread.Sleep(Latency + TimeSpan.FromMilliseconds(500));
          lock (_gate) _status = "Ende der Wiedergabeliste";
        }
      }
      catch (Exception e)
      {
        if (!stop.IsCancellationRequested) lock (_gate) _status = "Fehler: " + e.Message;
      }
      finally { hand.Target?.Dispose(); _session = null; if (!stop.IsCancellationRequested) _current = null; }
    }

    /// <summary>
    /// Uses the file's tags where they are present, keeps the track title and folder as fallbacks,
    /// and publishes the result together under _gate.
    /// </summary>
    void ReadTags(TrackInfo track)
    {
      string title = track.Title, artist = track.Folder, album = "";
      (int Id, byte[] Data, string Mime)? cover = null;
      try
      {
        using var tags = TagLib.File.Create(track.Path);
        if (!string.IsNullOrWhiteSpace(tags.Tag.Title)) title = tags.Tag.Title;
        if (!string.IsNullOrWhiteSpace(tags.Tag.FirstPerformer)) artist = tags.Tag.FirstPerformer;
        if (!string.IsNullOrWhiteSpace(tags.Tag.Album)) album = tags.Tag.Album;
        // Only the first embedded picture is used; a missing MIME type is treated as JPEG.
        if (tags.Tag.Pictures.FirstOrDefault() is { } pic) cover = (track.Id, pic.Data.Data,
          string.IsNullOrEmpty(pic.MimeType) ? "image/jpeg" : pic.MimeType);
      }
      catch { }
      // If the file has no usable picture, Art(track.Id) supplies the cover.
      if (cover == null && Art(track.Id) is var a && a != null) cover = (track.Id, a.Value.Data, a.Value.Mime);
      lock (_gate) { _nowTitle = title; _nowArtist = artist; _nowAlbum = album; _cover = cover; }
    }
  }
}
