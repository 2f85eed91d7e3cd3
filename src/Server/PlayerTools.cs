/*
 * Exposes the player to MCP clients as tools, each a short path: resolve the zone, playlist,
 * station, speaker or schedule argument through a private lookup, call one engine method, then
 * answer with the zone's status line from Done. Every lookup that finds nothing throws an
 * McpException built by Unknown, listing the names that do exist, so the client can correct itself
 * and retry. Read-only tools hand engine objects straight back for the SDK to serialize. The class
 * keeps no state of its own; the engine given to the constructor holds everything.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace MultiRoomPlayer.Server;

/// <summary>
/// The MCP endpoint's tools: what a listener does with the page, each a thin call into the engine.
/// Zones, playlists, stations, speakers and schedules are named by name or id; a name that matches
/// nothing answers with the names that exist, as the JSON API does. Admin tasks (licence, backup,
/// password, HomeKit) stay on the page.
/// </summary>
[McpServerToolType]
internal sealed class PlayerTools(Engine e)
{
    // The main zone has no name until it is renamed (lists show it as "Main"), so it is found by
    // its id "main" or by leaving the zone out.
    private const string ZoneArg = "Zone name or id; empty means the main zone (id main).";

    /// <summary>
    /// When FindZone returns null, the error lists each zone as name plus id, with unnamed zones
    /// shown as Main, so a caller can retry with the id.
    /// </summary>
    private Engine.Zone Zone(string? zone) => e.FindZone(zone)
        ?? throw Unknown("zone", zone, e.Zones().Select(z => $"{z.Name ?? "Main"} (id {z.Id})"));

    /// <summary>
    /// For example, Unknown("zone", "Loft", ["Main (id main)", "Den (id z2)"]) gives "No zone named
    /// 'Loft'. Existing: Main (id main), Den (id z2)"; a null name is joined as an empty entry.
    /// </summary>
    private static McpException Unknown(string what, string? name, IEnumerable<string?> names)
        => new($"No {what} named '{name}'. Existing: {string.Join(", ", names)}");

    // Actions answer with the zone's status line, so the caller sees e.g. "Kein Lautsprecher ausgewählt".
    private static string Done(Engine.Zone z) => $"{z.Name ?? "Main"}: {z.StatusText}";

    /// <summary>
    /// The engine's object is returned unchanged and serialized by the SDK, so its shape is what
    /// the client sees.
    /// </summary>
    [McpServerTool(Name = "get_state", ReadOnly = true), Description("What plays where: zones with current title, volume and status, speakers, radio favourites.")]
    public object State() => e.WidgetState();

    [McpServerTool(Name = "list_zones", ReadOnly = true), Description("Zones with their speakers and whether they play.")]
    public object Zones() => e.ZoneList();

    /// <summary>
    /// A null track is passed through, so the zone itself decides between resuming and starting.
    /// </summary>
    [McpServerTool(Name = "play"), Description("Play or resume in a zone; with a track id, play that track.")]
    public string Play([Description(ZoneArg)] string? zone = null, [Description("Track id from the library tools.")] int? track = null)
    { var z = Zone(zone); z.Play(track); return Done(z); }

    [McpServerTool(Name = "pause"), Description("Pause a zone.")]
    public string Pause([Description(ZoneArg)] string? zone = null) { var z = Zone(zone); z.Pause(); return Done(z); }

    [McpServerTool(Name = "stop"), Description("Stop a zone.")]
    public string Stop([Description(ZoneArg)] string? zone = null) { var z = Zone(zone); z.Stop(); return Done(z); }

    /// <summary>
    /// The delta is not checked here; any integer reaches Skip as given.
    /// </summary>
    [McpServerTool(Name = "skip"), Description("Next (1) or previous (-1) track in a zone.")]
    public string Skip([Description("1 = next, -1 = previous.")] int delta = 1, [Description(ZoneArg)] string? zone = null)
    { var z = Zone(zone); z.Skip(delta); return Done(z); }

    /// <summary>
    /// Seconds are passed unchanged; any limit comes from the zone's Seek.
    /// </summary>
    [McpServerTool(Name = "seek"), Description("Jump to a position in the current track.")]
    public string Seek(double seconds, [Description(ZoneArg)] string? zone = null) { var z = Zone(zone); z.Seek(seconds); return Done(z); }

    /// <summary>
    /// The volume is not clamped here; SetVolume receives whatever the client sent.
    /// </summary>
    [McpServerTool(Name = "set_volume"), Description("Set a zone's volume, 0 to 100.")]
    public string Volume(int volume, [Description(ZoneArg)] string? zone = null) { var z = Zone(zone); z.SetVolume(volume); return Done(z); }

    [McpServerTool(Name = "set_shuffle"), Description("Shuffle on or off in a zone.")]
    public string Shuffle(bool on, [Description(ZoneArg)] string? zone = null) { var z = Zone(zone); z.SetShuffle(on); return Done(z); }

    [McpServerTool(Name = "set_repeat"), Description("Repeat on or off in a zone.")]
    public string Repeat(bool on, [Description(ZoneArg)] string? zone = null) { var z = Zone(zone); z.SetRepeat(on); return Done(z); }

    /// <summary>
    /// The query goes to the engine unchanged; matching rules live there.
    /// </summary>
    [McpServerTool(Name = "search_library", ReadOnly = true), Description("Search the music library: matching tracks, albums and artists.")]
    public object Search(string query) => e.WidgetSearch(query);

    [McpServerTool(Name = "list_artists", ReadOnly = true), Description("All artists in the library.")]
    public object Artists() => e.WidgetArtists();

    [McpServerTool(Name = "list_albums", ReadOnly = true), Description("Albums, optionally of one artist; each names its folder.")]
    public object Albums(string? artist = null) => e.WidgetAlbums(artist);

    /// <summary>
    /// A folder the engine does not know gives null, which becomes an McpException naming that
    /// folder.
    /// </summary>
    [McpServerTool(Name = "get_album", ReadOnly = true), Description("An album's tracks (with ids), by its folder from list_albums.")]
    public object Album(string folder) => e.WidgetAlbum(folder) ?? throw new McpException($"No album in folder '{folder}'");

    /// <summary>
    /// Unlike PlayPlaylist, the mode is interpreted here rather than by the zone.
    /// </summary>
    [McpServerTool(Name = "play_tracks"), Description("Play tracks by id in a zone, or queue them.")]
    public string PlayTracks(int[] tracks, [Description("replace (play now), next (after the current track) or append.")] string mode = "replace",
                             [Description(ZoneArg)] string? zone = null)
    {
        // The zone is resolved before anything else, so an unknown zone is reported even when the
        // mode is also wrong.
        var z = Zone(zone);
        // The match is exact and case-sensitive: "next" and "append" are special, and anything
        // else, such as "Replace" or a typo, means replace.
        switch (mode)
        {
            case "next": z.QueuePlayNext(tracks); break;
            case "append": z.QueueAdd(tracks); break;
            // The queue is replaced first and then its first id is played; with an empty array the
            // queue is set but nothing starts.
            default: z.SetQueue(tracks); if (tracks.Length > 0) z.Play(tracks[0]); break;
        }
        return Done(z);
    }

    [McpServerTool(Name = "list_playlists", ReadOnly = true), Description("Playlists with id, name and track count.")]
    public object Playlists() => e.Playlists();

    [McpServerTool(Name = "play_playlist"), Description("Play a playlist by name or id in a zone, or queue it.")]
    public string PlayPlaylist(string playlist, [Description("replace, next or append.")] string mode = "replace", bool shuffle = false,
                               [Description(ZoneArg)] string? zone = null)
    {
        // The zone is resolved before the playlist, so an unknown zone is reported first.
        var z = Zone(zone);
        var id = PlaylistId(playlist);
        // The mode string and shuffle flag go to the zone unchecked; a false result, meaning
        // nothing could be played, becomes an error.
        return z.PlayPlaylist(id, mode, shuffle) ? Done(z) : throw new McpException($"Playlist '{playlist}' has no playable tracks");
    }

    /// <summary>
    /// The names for the error come from serializing Playlists() to JSON with default options and
    /// reading each array element's "name" property, so those objects need a property spelled
    /// exactly "name", or GetProperty throws instead.
    /// </summary>
    private string PlaylistId(string name) => e.FindPlaylistId(name) ?? throw Unknown("playlist", name,
        JsonSerializer.SerializeToElement(e.Playlists()).EnumerateArray().Select(p => p.GetProperty("name").GetString()));

    /// <summary>
    /// Null filters are passed through; the directory search treats them as empty.
    /// </summary>
    [McpServerTool(Name = "search_radio", ReadOnly = true), Description("Search internet radio stations by name, country or genre.")]
    public Task<List<RadioStation>> RadioSearch(string? query = null, string? country = null, string? tag = null)
        => e.RadioSearch(query, country, tag);

    [McpServerTool(Name = "radio_favorites", ReadOnly = true), Description("The listener's favourite stations.")]
    public List<RadioStation> Favorites() => e.Favorites();

    [McpServerTool(Name = "play_radio"), Description("Play a station in a zone: a favourite's name or a station uuid from search_radio.")]
    public async Task<string> PlayRadio(string station, [Description(ZoneArg)] string? zone = null)
    {
        // The zone is resolved before the station lookup, which may go over the network.
        var z = Zone(zone);
        z.PlayRadio(await Station(station));
        return Done(z);
    }

    /// <summary>
    /// A favourite whose name matches, ignoring case, wins; otherwise the string is tried as a
    /// directory uuid, and only if both fail is the error raised, listing favourites only.
    /// </summary>
    private async Task<RadioStation> Station(string station)
        => e.Favorites().FirstOrDefault(f => f.Name.Equals(station, StringComparison.OrdinalIgnoreCase))
           ?? await e.RadioByUuid(station)
           ?? throw Unknown("station", station, e.Favorites().Select(f => f.Name));

    [McpServerTool(Name = "list_speakers", ReadOnly = true), Description("Speakers with host, name, zone and volume.")]
    public List<DeviceState> Speakers() => e.DeviceList();

    [McpServerTool(Name = "set_speaker"), Description("Put a speaker into a zone or take it out, and/or set its own volume (0-100).")]
    public string Speaker([Description("Speaker name or host.")] string speaker, bool? selected = null, double? volume = null,
                          [Description(ZoneArg)] string? zone = null)
    {
        // The zone is checked first, even when only the volume changes.
        var z = Zone(zone);
        var all = e.DeviceList();
        // An exact, case-sensitive host match comes before a case-insensitive name match, so a
        // speaker whose name equals another's host cannot shadow it.
        var d = all.FirstOrDefault(x => x.Host == speaker)
                ?? all.FirstOrDefault(x => x.Name.Equals(speaker, StringComparison.OrdinalIgnoreCase))
                ?? throw Unknown("speaker", speaker, all.Select(x => x.Name));
        // Null selected or volume are passed on as null, so either can be set without the other.
        z.SetDevice(d.Host, selected, volume);
        return Done(z);
    }

    [McpServerTool(Name = "set_sleep_timer"), Description("Fade out and pause a zone after some minutes; 0 clears the timer.")]
    public string Sleep(int minutes, [Description(ZoneArg)] string? zone = null) { var z = Zone(zone); z.SetSleep(minutes); return Done(z); }

    /// <summary>
    /// Days is a bitmask per the description; for example, 31 sets bits 0 to 4, Monday to Friday.
    /// </summary>
    [McpServerTool(Name = "list_schedules", ReadOnly = true), Description("Schedules: time, days (bit 0 = Monday .. bit 6 = Sunday, 0 = once), action, zone.")]
    public List<Schedule> Schedules() => e.Schedules();

    [McpServerTool(Name = "add_schedule"), Description("Add a schedule that starts a playlist, the radio or the queue, or fades out, at a time on some days.")]
    public async Task<object> AddSchedule([Description("Time, HH:mm.")] string time, [Description("playlist, radio, queue or stop.")] string action,
        [Description("e.g. mo-fr, sa-so, daily, once, mo,mi,fr; empty means every day.")] string? days = null,
        string? name = null, [Description(ZoneArg)] string? zone = null,
        [Description("Playlist name or id, for action playlist.")] string? playlist = null,
        [Description("Favourite's name or station uuid, for action radio.")] string? station = null,
        bool shuffle = false, [Description("Volume 0-100 to set first.")] int? volume = null, bool fadeIn = false,
        [Description("Fade out after this many minutes.")] int? stopAfter = null)
    {
        // Lookups run inside the initializer in order: zone, days, playlist, station; the first
        // failure throws, and nothing is saved.
        var s = new Schedule
        {
            Name = name, Time = time, Action = action, Zone = Zone(zone).Id,
            Days = Engine.ParseDays(days) ?? throw new McpException($"Days '{days}' not understood (e.g. mo-fr, sa-so, daily, once, mo,mi,fr)"),
            Playlist = playlist is null ? null : PlaylistId(playlist),
            Station = station is null ? null : await Station(station),
            Shuffle = shuffle, Volume = volume, FadeIn = fadeIn, StopAfter = stopAfter,
        };
        // SaveSchedule returns null when the time or action is rejected; otherwise the new id is
        // returned as an object { id }.
        return e.SaveSchedule(s) is { } id ? new { id } : throw new McpException("Time must be HH:mm and action one of playlist, radio, queue, stop");
    }

    /// <summary>
    /// Unnamed schedules are listed by their id in the error.
    /// </summary>
    private Schedule FindSchedule(string schedule) => e.FindSchedule(schedule)
        ?? throw Unknown("schedule", schedule, e.Schedules().Select(s => s.Name ?? s.Id));

    /// <summary>
    /// The engine's message is returned as the tool's answer.
    /// </summary>
    [McpServerTool(Name = "run_schedule"), Description("Run a schedule now, by name or id.")]
    public string RunSchedule(string schedule) => e.RunScheduleNow(FindSchedule(schedule).Id!)!;

    /// <summary>
    /// The answer names the schedule by name, or by id when it has none.
    /// </summary>
    [McpServerTool(Name = "delete_schedule", Destructive = true), Description("Delete a schedule by name or id.")]
    public string DeleteSchedule(string schedule)
    { var s = FindSchedule(schedule); e.DeleteSchedule(s.Id!); return $"deleted {s.Name ?? s.Id}"; }
}
