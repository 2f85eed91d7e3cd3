using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;
using MultiRoomPlayer.Server;
using Windows.Media;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT;

namespace MultiRoomPlayer;

/// <summary>Wires the player window into Windows' own media surface: taskbar thumbnail
/// previews with ⏮/⏯/⏭ buttons, and the system transport controls (SMTC) — media keys,
/// Bluetooth headset buttons and the like.
/// All calls act on the zone the callback names, same as the in-app buttons.</summary>
internal sealed class MediaControls
{
    private static readonly System.Windows.Media.ImageSource PlayIcon  = Icon("M 4,2 L 14,8 L 4,14 Z");
    private static readonly System.Windows.Media.ImageSource PauseIcon = Icon("M 3,2 H 7 V 14 H 3 Z M 9,2 H 13 V 14 H 9 Z");
    private static readonly System.Windows.Media.ImageSource NextIcon  = Icon("M 2,2 L 10,8 L 2,14 Z M 11,2 H 14 V 14 H 11 Z");
    private static readonly System.Windows.Media.ImageSource PrevIcon  = Icon("M 14,2 L 6,8 L 14,14 Z M 2,2 H 5 V 14 H 2 Z");

    private readonly Engine _engine;
    private readonly Func<string> _zone;
    private readonly ThumbButtonInfo _prev, _play, _next;
    private readonly SystemMediaTransportControls _smtc;
    private readonly Windows.Media.Playback.MediaPlayer _player;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly bool _de;
    /// <summary>
    /// Zone id, title, artist, album and cover index joined with '|'; SMTC text is rewritten only
    /// when this changes.
    /// </summary>
    private string _shown = "";          // change detector: zone | title | artist | album | cover
    /// <summary>
    /// -2 never equals a real cover index or the -1 "no cover" value, so the first Update always
    /// sets the thumbnail.
    /// </summary>
    private int _coverShown = -2;        // the cover last pushed to SMTC

    public MediaControls(Engine engine, Window window, Func<string> zone)
    {
        _engine = engine;
        _zone = zone;
        _de = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

        _prev = new ThumbButtonInfo { ImageSource = PrevIcon, Description = _de ? "Zurück" : "Previous" };
        _play = new ThumbButtonInfo { ImageSource = PlayIcon, Description = _de ? "Wiedergabe" : "Play" };
        _next = new ThumbButtonInfo { ImageSource = NextIcon, Description = _de ? "Weiter" : "Next" };
        // Each click resolves the zone at click time, not at construction.
        _prev.Click += (_, _) => Do(z => z.Skip(-1));
        _play.Click += (_, _) => Do(z => z.Toggle());
        _next.Click += (_, _) => Do(z => z.Skip(1));
        window.TaskbarItemInfo = new TaskbarItemInfo { ThumbButtonInfos = new ThumbButtonInfoCollection { _prev, _play, _next } };

        // A hidden WinRT MediaPlayer supplies the SMTC instance; its built-in command
        // handling is switched off so only our handlers drive playback.
        try
        {
            _player = new Windows.Media.Playback.MediaPlayer();
            // With the command manager on, the MediaPlayer would handle the buttons itself against
            // its own empty playback.
            _player.CommandManager.IsEnabled = false;   // we drive SMTC ourselves, not the element defaults
            _smtc = _player.SystemMediaTransportControls;
            _smtc.IsEnabled = true;
            _smtc.IsPlayEnabled = _smtc.IsPauseEnabled = _smtc.IsPreviousEnabled = _smtc.IsNextEnabled = _smtc.IsStopEnabled = true;
            _smtc.ButtonPressed += (_, e) =>
            {
                switch (e.Button)
                {
                    // Play and Pause are made idempotent, since media keys may send either
                    // regardless of state; only Play uses Toggle.
                    case SystemMediaTransportControlsButton.Play:     Do(z => { if (!z.IsPlaying) z.Toggle(); }); break;
                    case SystemMediaTransportControlsButton.Pause:    Do(z => { if (z.IsPlaying) z.Pause(); }); break;
                    case SystemMediaTransportControlsButton.Next:     Do(z => z.Skip(1)); break;
                    case SystemMediaTransportControlsButton.Previous: Do(z => z.Skip(-1)); break;
                    case SystemMediaTransportControlsButton.Stop:     Do(z => z.Stop()); break;
                }
            };
        }
        catch
        {
            // If MediaPlayer/SMTC fails to initialize, run without it — taskbar thumbnails still work.
            _smtc = null!;
        }

        // Polled once a second at background priority on the window's dispatcher, so Update always
        // runs on the UI thread.
        _timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => Update(), window.Dispatcher);
        _timer.Start();
        // Immediate first run so the buttons are correct before the first tick.
        Update();
    }

    private Engine.Zone Zone => _engine.GetZone(_zone());

    private void Do(Action<Engine.Zone> act)
    {
        // The zone is taken on the calling thread; the action runs on the thread pool so UI and
        // SMTC callbacks do not wait on playback work, and its exceptions are swallowed.
        Engine.Zone z = Zone;
        System.Threading.Tasks.Task.Run(() => { try { act(z); } catch { } });
    }

    private void Update()
    {
        Engine.Zone z = Zone;
        (string? title, string? artist, string? album, int cover, bool playing, bool loading) = z.Now();
        // play/pause glyph and tooltip only flip once the audio really runs —
        // "Pause" while buffering is as wrong as "Play" while streaming
        bool real = playing && !loading;
        _play.ImageSource = real ? PauseIcon : PlayIcon;
        _play.Description = real ? "Pause" : (_de ? "Wiedergabe" : "Play");
        if (_smtc == null) return;
        // Paused if a title is known but not really playing, otherwise Stopped.
        _smtc.PlaybackStatus = real ? MediaPlaybackStatus.Playing : title != null ? MediaPlaybackStatus.Paused : MediaPlaybackStatus.Stopped;

        string key = $"{z.Id}|{title}|{artist}|{album}|{cover}";
        if (key == _shown) return;
        _shown = key;
        SystemMediaTransportControlsDisplayUpdater u = _smtc.DisplayUpdater;
        u.Type = MediaPlaybackType.Music;
        // SMTC shows a fallback title when nothing is loaded.
        u.MusicProperties.Title = title ?? "player.example";
        u.MusicProperties.Artist = artist ?? "";
        u.MusicProperties.AlbumTitle = album ?? "";
        if (cover != _coverShown)
        {
            _coverShown = cover;
            // Cleared first, so a missing or failing cover leaves no stale art.
            u.Thumbnail = null;
            if (cover >= 0 && z.Cover() is { } art)
            {
                // cover bytes go through an in-memory stream into the SMTC tile
                try
                {
                    var stream = new InMemoryRandomAccessStream();
                    using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
                    {
                        writer.WriteBytes(art.data);
                        // Blocks until the bytes are committed to the stream.
                        writer.StoreAsync().GetAwaiter().GetResult();
                        // Detaching keeps disposing the writer from closing the stream SMTC will
                        // read.
                        writer.DetachStream();
                    }
                    u.Thumbnail = RandomAccessStreamReference.CreateFromStream(stream);
                }
                catch { }
            }
        }
        // Nothing shows in SMTC until Update commits the changed properties.
        u.Update();
    }

    // small white glyph on a 16×16 box
    private static System.Windows.Media.ImageSource Icon(string path)
    {
        var glyph = new GeometryDrawing(System.Windows.Media.Brushes.White, null, System.Windows.Media.Geometry.Parse(path));
        var group = new DrawingGroup();
        // a transparent 16×16 box fixes the drawing's bounds
        group.Children.Add(new GeometryDrawing(System.Windows.Media.Brushes.Transparent, null, new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 16, 16))));
        group.Children.Add(glyph);
        var img = new DrawingImage(group);
        img.Freeze();
        return img;
    }

}
