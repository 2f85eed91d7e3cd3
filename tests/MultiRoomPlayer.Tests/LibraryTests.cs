/*
 * Tests the music library over a folder of audio files that ffmpeg generates once: decoding and
 * seeking, tag reading and its stored cache, cover art and thumbnails, folder inclusion and M3U
 * lists, the queue, user playlists and the widget read endpoints. The shared folder is built
 * lazily on first use and only read afterwards; the test that retags a file works on a copy. Most
 * tests start a RunningServer through Scanned, which rescans and waits until the four tracks are
 * listed and the tagged ones carry their tags, then query it over HTTP through small helpers for
 * tracks, ids and the queue. The decoder tests open files directly through AudioFiles.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MultiRoomPlayer.Server;
using SkiaSharp;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>The music library: decoding, tags, covers, folders, queue and playlists, on a folder of files ffmpeg makes.</summary>
public class LibraryTests
{
    /// <summary>
    /// Runs ffmpeg with overwrite and error-only output, creating the output's folder first; the
    /// last argument is always taken as the output file, and a non-zero exit fails the test with
    /// ffmpeg's error text as the message.
    /// </summary>
    static void Ffmpeg(params string[] args)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(args[^1])!);
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // ArgumentList passes each item as one argument even when it holds spaces, as the paths
        // and titles here do.
        foreach (var a in (string[])["-y", "-v", "error", .. args]) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is read to its end before waiting, so the process cannot stall on a full
        // pipe.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    /// <summary>A sine of the given length; extra arguments go before the output file.</summary>
    static void Tone(string file, double seconds, int rate = 44100, params string[] extra)
        => Ffmpeg(["-f", "lavfi", "-i", $"sine=frequency=440:sample_rate={rate}:duration={seconds}", .. extra, file]);

    /// <summary>
    /// A single red frame of w by h pixels, used as cover image.
    /// </summary>
    static void Picture(string file, int w, int h) => Ffmpeg("-f", "lavfi", "-i", $"color=red:size={w}x{h}", "-frames:v", "1", file);

    /// <summary>
    /// ffmpeg metadata options for title, artist and album, spliced into Tone's extra arguments.
    /// </summary>
    static string[] Tags(string title, string artist, string album) => ["-metadata", "title=" + title, "-metadata", "artist=" + artist, "-metadata", "album=" + album];

    /// <summary>
    /// The MP3s carry the LAME "Info" header ffmpeg writes by default, as most real files do.
    /// Album A: MP3 and FLAC with tags and an embedded cover; Album B: Ogg Vorbis with tags, cover.jpg
    /// and list.m3u; an untagged MP3 in the root; a folder without audio. Tests only read it.
    /// </summary>
    static readonly Lazy<string> Music = new(() =>
    {
        var dir = RunningServer.NewDir();
        // A temporary picture to embed into the MP3 and the FLAC, deleted at the end so it does
        // not lie in the root.
        var pic = Path.Combine(dir, "pic.jpg");
        Picture(pic, 64, 64);
        // Album B's folder cover is 90 by 60, not square, so the thumbnail test shows that the
        // output is square anyway.
        Picture(Path.Combine(dir, "Album B", "cover.jpg"), 90, 60);
        // Maps the tone and the picture as two streams, copies the picture unchanged and writes
        // ID3v2.3 tags.
        Tone(Path.Combine(dir, "Album A", "01 - Eins.mp3"), 3, 44100, ["-i", pic, "-map", "0", "-map", "1", "-c:v", "copy", "-id3v2_version", "3", .. Tags("Erster", "Anna", "Alpha")]);
        // The FLAC runs at 48 kHz and gets the picture marked as attached picture.
        Tone(Path.Combine(dir, "Album A", "02 - Zwei.flac"), 2, 48000, ["-i", pic, "-map", "0", "-map", "1", "-c:v", "copy", "-disposition:v", "attached_pic", .. Tags("Zweiter", "Anna", "Alpha")]);
        Tone(Path.Combine(dir, "Album B", "drei.ogg"), 2, 44100, ["-c:a", "libvorbis", .. Tags("Dritter", "Bert", "Beta")]);
        // Untagged MP3 in the root; the scan still lists it with the title Wurzel, without the
        // leading number and dash.
        Tone(Path.Combine(dir, "04 - Wurzel.mp3"), 1);
        // A folder with only a text file, used to check the message for a scan without audio.
        Directory.CreateDirectory(Path.Combine(dir, "Leer"));
        File.WriteAllText(Path.Combine(dir, "Leer", "liesmich.txt"), "keine Musik");
        // The list names a file beside it, one in Album A reached through .., and one that does
        // not exist, giving two found and one missing.
        File.WriteAllText(Path.Combine(dir, "Album B", "list.m3u"), "#EXTM3U\ndrei.ogg\n../Album A/01 - Eins.mp3\nfehlt.mp3\n");
        File.Delete(pic);
        return dir;
    });

    /// <summary>Starts a server on the shared music folder, rescans and waits for the tags.</summary>
    static async Task<RunningServer> Scanned(string? config = null, string? music = null)
    {
        var s = await RunningServer.Start(config, music ?? Music.Value);
        await s.Post("/api/rescan");
        // Four of the files are audio, so the scan is done when the count is 4 and scanning is
        // false.
        await s.WaitState(st => st.GetProperty("libraryCount").GetInt32() == 4 && !st.GetProperty("scanning").GetBoolean());
        // Tags arrive after the files are listed, so this waits up to ten seconds (100 rounds of
        // 100 ms) until at least three tracks have an artist string; the untagged root MP3 is not
        // counted.
        for (int i = 0; i < 100 && (await Tracks(s)).Count(t => t.GetProperty("artist").ValueKind == JsonValueKind.String) < 3; i++) await Task.Delay(100);
        return s;
    }

    static async Task<List<JsonElement>> Tracks(RunningServer s) => (await s.Get("/api/library")).GetProperty("tracks").EnumerateArray().ToList();

    static async Task<int> Id(RunningServer s, string title) => (await Tracks(s)).Single(t => t.GetProperty("title").GetString() == title).GetProperty("id").GetInt32();

    static async Task<List<int>> Queue(RunningServer s) => (await s.Get("/api/state")).GetProperty("queue").EnumerateArray().Select(e => e.GetInt32()).ToList();

    [Fact]
    public async Task RescanListsTaggedTracksOfRootAndSubfolders()
    {
        await using var s = await Scanned();
        Assert.Contains("4 Titel", (await s.Get("/api/state")).GetProperty("status").GetString());
        var byTitle = (await Tracks(s)).ToDictionary(t => t.GetProperty("title").GetString()!);
        // Order() sorts the titles, so the comparison does not depend on the order the library
        // returns.
        Assert.Equal(["Dritter", "Erster", "Wurzel", "Zweiter"], byTitle.Keys.Order());
        var flac = byTitle["Zweiter"];
        Assert.Equal(("Anna", "Alpha", "Album A"), (flac.GetProperty("artist").GetString(), flac.GetProperty("album").GetString(), flac.GetProperty("folder").GetString()));
        Assert.InRange(flac.GetProperty("duration").GetDouble(), 1.9, 2.1);
        Assert.InRange(byTitle["Erster"].GetProperty("duration").GetDouble(), 2.9, 3.2);
        Assert.Equal("Beta", byTitle["Dritter"].GetProperty("album").GetString());
        // Tracks in the root report an empty folder name.
        Assert.Equal("", byTitle["Wurzel"].GetProperty("folder").GetString());

        // A second server on the text-only folder must report that no music files were found.
        await using var empty = await RunningServer.Start(musicDir: Path.Combine(Music.Value, "Leer"));
        await empty.Post("/api/rescan");
        await empty.WaitState(st => st.GetProperty("status").GetString()!.StartsWith("Keine Musikdateien"));
    }

    [Fact]
    public async Task TagsAreKeptInTheConfigFolderAndReadAgainOnlyWhenAFileChanges()
    {
        // The shared folder is copied into a fresh one because this test rewrites one of its
        // files.
        var config = RunningServer.NewDir(); var music = RunningServer.NewDir();
        foreach (var f in Directory.EnumerateFiles(Music.Value, "*", SearchOption.AllDirectories))
        { var to = Path.Combine(music, Path.GetRelativePath(Music.Value, f)); Directory.CreateDirectory(Path.GetDirectoryName(to)!); File.Copy(f, to); }
        // The first server only builds the tag store and is disposed at once.
        await (await Scanned(config, music)).DisposeAsync();
        var store = Path.Combine(config, "meta.json");
        Assert.DoesNotContain("Erster", File.ReadAllText(store));                 // through SecureStore, not plain
        // The store's write time is kept to show that a scan of unchanged files does not rewrite
        // it.
        var written = File.GetLastWriteTimeUtc(store);

        // After a restart the tags are there before any file is read; unchanged files leave the store alone.
        await using var s = await RunningServer.Start(config, music);
        await s.Post("/api/rescan");
        await s.WaitState(st => st.GetProperty("libraryCount").GetInt32() == 4 && !st.GetProperty("scanning").GetBoolean());
        Assert.Contains(await Tracks(s), t => t.GetProperty("title").GetString() == "Erster");
        // Half a second leaves time for any write-back before the timestamps are compared.
        await Task.Delay(500);
        Assert.Equal(written, File.GetLastWriteTimeUtc(store));

        // A retagged file is read again and the library version moves so pages refetch.
        var version = (await s.Get("/api/library")).GetProperty("version").GetInt32();
        var ogg = Path.Combine(music, "Album B", "drei.ogg");
        // Rewrites drei.ogg with the title Neu, changing the file so the next scan must read it
        // again.
        Tone(ogg, 2, 44100, ["-c:a", "libvorbis", .. Tags("Neu", "Bert", "Beta")]);
        await s.Post("/api/rescan");
        // Tracks(s).Result blocks inside the predicate because WaitState takes a synchronous
        // condition.
        await s.WaitState(_ => Tracks(s).Result.Any(t => t.GetProperty("title").GetString() == "Neu"));
        Assert.True((await s.Get("/api/library")).GetProperty("version").GetInt32() > version + 1);
    }

    [Fact]
    public async Task CoversComeFromTheTagsOrTheFolderWithEtagAndSquareThumbnails()
    {
        await using var s = await Scanned();
        // The MP3's embedded 64-pixel picture comes back as JPEG at its own size.
        var mp3 = await s.Http.GetAsync($"/api/art/{await Id(s, "Erster")}");
        Assert.Equal("image/jpeg", mp3.Content.Headers.ContentType!.MediaType);
        Assert.Equal(64, SKBitmap.Decode(await mp3.Content.ReadAsByteArrayAsync()).Width);
        // Asking again with the ETag of the first answer must give 304 Not Modified.
        var again = new HttpRequestMessage(HttpMethod.Get, $"/api/art/{await Id(s, "Erster")}");
        again.Headers.TryAddWithoutValidation("If-None-Match", mp3.Headers.ETag!.ToString());
        Assert.Equal(HttpStatusCode.NotModified, (await s.Http.SendAsync(again)).StatusCode);

        var flac = await s.Http.GetByteArrayAsync($"/api/art/{await Id(s, "Zweiter")}");
        Assert.Equal(64, SKBitmap.Decode(flac).Height);
        // Album B has no embedded picture, so its folder cover.jpg is served byte for byte.
        var folder = await s.Http.GetByteArrayAsync($"/api/art/{await Id(s, "Dritter")}");
        Assert.Equal(File.ReadAllBytes(Path.Combine(Music.Value, "Album B", "cover.jpg")), folder);

        // size=100 asks for a thumbnail, yet the answer is expected as a 160 by 160 JPEG, square
        // although cover.jpg is 90 by 60.
        var thumb = await s.Http.GetAsync($"/api/art/{await Id(s, "Dritter")}?size=100");
        Assert.Equal("image/jpeg", thumb.Content.Headers.ContentType!.MediaType);
        using var bmp = SKBitmap.Decode(await thumb.Content.ReadAsByteArrayAsync());
        Assert.Equal((160, 160), (bmp.Width, bmp.Height));
        // The untagged root MP3 has neither an embedded picture nor a folder cover, so its art is
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync($"/api/art/{await Id(s, "Wurzel")}")).StatusCode);
    }

    [Fact]
    public async Task FoldersHideAndShowTracksAndOfferTheirM3uFiles()
    {
        await using var s = await Scanned();
        await s.Post("/api/folders/set?folder=Album A&included=false");
        Assert.DoesNotContain(await Tracks(s), t => t.GetProperty("folder").GetString() == "Album A");
        // setmany takes a JSON array of folder names; the empty string is the root folder, so
        // hiding Album B and "" after Album A leaves no tracks.
        await s.Post("/api/folders/setmany?included=false", new[] { "Album B", "" });
        Assert.Empty(await Tracks(s));
        await s.Post("/api/folders/setmany?included=true", new[] { "Album A", "Album B", "" });
        Assert.Equal(4, (await Tracks(s)).Count);

        Assert.Empty((await s.Get("/api/playlists")).EnumerateArray());
        // Playlists appear only once M3U files are switched on for a folder.
        await s.Post("/api/folders/m3u?folder=Album B&on=true");
        var list = (await s.Get("/api/playlists")).EnumerateArray().Single();
        // The list is named after its file without extension; count 2 and missing 1 match the
        // three entries of list.m3u.
        Assert.Equal(("list", 2, 1), (list.GetProperty("name").GetString(), list.GetProperty("count").GetInt32(), list.GetProperty("missing").GetInt32()));
        var ids = (await s.Get("/api/playlist?id=list")).GetProperty("tracks").EnumerateArray().Select(e => e.GetInt32());
        // Track order follows the file: drei.ogg (Dritter), then Album A's Eins (Erster).
        Assert.Equal([await Id(s, "Dritter"), await Id(s, "Erster")], ids);
    }

    [Fact]
    public async Task QueueDropsUnknownAndRepeatedIdsAndSurvivesARestart()
    {
        // One config folder for both runs so the queue can survive the restart.
        var config = RunningServer.NewDir();
        int a, b, c;
        await using (var s = await Scanned(config))
        {
            (a, b, c) = (await Id(s, "Erster"), await Id(s, "Zweiter"), await Id(s, "Dritter"));
            // PUT replaces the queue: 999 is unknown and the second a repeats, so [a, 999, a, b]
            // becomes [a, b].
            await s.Http.PutAsJsonAsync("/api/queue", new[] { a, 999, a, b });
            Assert.Equal([a, b], await Queue(s));
            // add appends only new, known ids: c is added, a is already queued and 998 is unknown,
            // giving [a, b, c].
            await s.Post("/api/queue/add", new[] { c, a, 998 });
            Assert.Equal([a, b, c], await Queue(s));
            // next moves c to the front, giving [c, a, b].
            await s.Post("/api/queue/next", new[] { c });
            Assert.Equal([c, a, b], await Queue(s));
            // addall appends the rest of the library, so all four tracks appear once each.
            await s.Post("/api/queue/addall");
            Assert.Equal(4, (await Queue(s)).Distinct().Count());
        }
        // After a restart on the same config the first three keep their order and all four remain.
        await using var r = await Scanned(config);
        Assert.Equal([c, a, b], (await Queue(r)).Take(3));
        Assert.Equal(4, (await Queue(r)).Count);
    }

    [Fact]
    public async Task UserPlaylistsAreSavedEditedRenamedDeletedAndSurviveARestart()
    {
        // The music folder given relative, as README's start does.
        var (config, music) = (RunningServer.NewDir(), Path.GetRelativePath(Environment.CurrentDirectory, Music.Value));
        int a, b, c;
        await using (var s = await Scanned(config, music))
        {
            (a, b, c) = (await Id(s, "Erster"), await Id(s, "Zweiter"), await Id(s, "Dritter"));
            // The unknown 999 is dropped on save; the answer's id is the name with the prefix u:.
            var mix = (await (await s.Post("/api/playlist/save?name=Mix", new[] { a, 999 })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
            Assert.Equal("u:Mix", mix);
            // add is called with the bare name Mix, not u:Mix, and still succeeds.
            Assert.True((await s.Post("/api/playlist/add?id=Mix", new[] { b })).IsSuccessStatusCode);
            // PUT replaces the list's tracks with c, a, b.
            Assert.True((await s.Http.PutAsJsonAsync("/api/playlist/tracks?id=u:Mix", new[] { c, a, b })).IsSuccessStatusCode);
            await s.Http.PutAsJsonAsync("/api/queue", new[] { b });
            Assert.True((await s.Post("/api/playlist/save?name=Warteschlange")).IsSuccessStatusCode);
            // Renaming onto an existing name gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await s.Post("/api/playlist/rename?id=u:Warteschlange&name=Mix")).StatusCode);
            Assert.True((await s.Post("/api/playlist/rename?id=u:Warteschlange&name=Weg")).IsSuccessStatusCode);
            Assert.True((await s.Post("/api/playlist/delete?id=u:Weg")).IsSuccessStatusCode);
            // Deleting the same list a second time gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await s.Post("/api/playlist/delete?id=u:Weg")).StatusCode);
            await s.Post("/api/playlist/save?name=Solo", new[] { b });
        }
        await using var r = await Scanned(config, music);
        var lists = (await r.Get("/api/playlists")).EnumerateArray().ToList();
        // Only Mix and Solo remain after the restart; Warteschlange was renamed to Weg and
        // deleted.
        Assert.Equal(["Mix", "Solo"], lists.Select(l => l.GetProperty("name").GetString()));
        // Mix holds Dritter (2 s), Erster (3 s) and Zweiter (2 s), 7 seconds in all, compared with
        // zero decimal places.
        Assert.Equal(7, lists[0].GetProperty("duration").GetDouble(), 0);
        Assert.Equal([c, a, b], (await r.Get("/api/playlist?id=u:Mix")).GetProperty("tracks").EnumerateArray().Select(e => e.GetInt32()));
    }

    [Fact]
    public async Task WidgetReadsSearchAlbumsArtistsAlbumAndPlaylist()
    {
        await using var s = await Scanned();
        // The lowercase words anna and alpha find only Album A's two tracks and that one album.
        var found = await s.Get("/api/widget/search?q=anna alpha");
        Assert.Equal(["Erster", "Zweiter"], found.GetProperty("tracks").EnumerateArray().Select(t => t.GetProperty("title").GetString()));
        Assert.Equal("Album A", found.GetProperty("albums").EnumerateArray().Single().GetProperty("folder").GetString());

        var albums = (await s.Get("/api/widget/albums")).EnumerateArray().Select(x => x.GetProperty("name").GetString());
        Assert.Equal(["Alpha", "Beta"], albums);
        // The artist filter matches bert against Bert regardless of case.
        Assert.Equal("Beta", (await s.Get("/api/widget/albums?artist=bert")).EnumerateArray().Single().GetProperty("name").GetString());
        var artists = (await s.Get("/api/widget/artists")).EnumerateArray().ToList();
        // The first artist listed must be Anna with her two tracks.
        Assert.Equal(("Anna", 2), (artists[0].GetProperty("name").GetString(), artists[0].GetProperty("tracks").GetInt32()));

        var album = await s.Get("/api/widget/album?folder=Album A");
        // The album's duration adds up its tracks: 3 s plus 2 s gives 5.0.
        Assert.Equal(("Alpha", "Anna", 5.0), (album.GetProperty("name").GetString(), album.GetProperty("artist").GetString(), album.GetProperty("duration").GetDouble()));
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/api/widget/album?folder=Nirgends")).StatusCode);

        // A user list of one track, read back through the widget endpoint; an unknown id gives
        // 404.
        await s.Post("/api/playlist/save?name=W", new[] { await Id(s, "Dritter") });
        var pl = await s.Get("/api/widget/playlist?id=u:W");
        Assert.Equal("Dritter", pl.GetProperty("tracks")[0].GetProperty("title").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/api/widget/playlist?id=u:Nichts")).StatusCode);
    }

    /// <summary>Reads the whole file and returns the seconds of 44.1 kHz stereo it gave.</summary>
    static double Decode(IAudioFile f)
    {
        // Counts decoded bytes to the end; at 4 bytes per stereo frame the seconds are bytes / 4 /
        // 44100, so 705600 bytes give 4 s, and the 22050 and 48000 Hz files must decode to the
        // same rate for this to hold.
        long bytes = 0; var buf = new byte[16384]; int n;
        while ((n = f.Read(buf)) > 0) bytes += n;
        return bytes / 4.0 / 44100;
    }

    [Theory]
    [InlineData("a.mp3", 44100, typeof(Mp3Stream))]
    [InlineData("b.mp3", 22050, typeof(Mp3Stream))]
    [InlineData("c.mp3", 48000, typeof(Mp3Stream))]
    [InlineData("d.flac", 48000, typeof(FlacFile))]
    [InlineData("e.ogg", 44100, typeof(FfmpegFile))]
    public void OpenDecodesToTheRightLengthAndSeeks(string name, int rate, Type decoder)
    {
        var file = Path.Combine(RunningServer.NewDir(), name);
        // Only the Ogg case needs an encoder named; the other formats follow from the extension.
        Tone(file, 4, rate, name.EndsWith(".ogg") ? ["-c:a", "libvorbis"] : []);
        Assert.True(AudioFiles.CanPlay(file));
        using var f = AudioFiles.Open(file);
        // The file type picks the decoder: MP3 and FLAC have their own, Ogg goes to FfmpegFile.
        Assert.IsType(decoder, f);
        // Both the reported and the decoded length must be near 4 s, with a little more room above
        // than below.
        Assert.InRange(f.Length.TotalSeconds, 3.9, 4.15);
        Assert.InRange(Decode(f), 3.9, 4.15);
        // After seeking to 3 s the position must be within 50 ms of it and about one second must
        // remain to decode.
        f.Seek(TimeSpan.FromSeconds(3));
        Assert.InRange(f.Position.TotalSeconds, 2.95, 3.05);
        Assert.InRange(Decode(f), 0.9, 1.15);
    }

    [Fact]
    public void AFileTheOwnDecoderDeclinesGoesToFfmpeg()
    {
        var dir = RunningServer.NewDir();
        // Writes WAV data under a .flac name, so the FLAC decoder declines it and Open falls back
        // to FfmpegFile.
        Tone(Path.Combine(dir, "wav.flac"), 2, 44100, ["-f", "wav"]);
        using var f = AudioFiles.Open(Path.Combine(dir, "wav.flac"));
        Assert.IsType<FfmpegFile>(f);
        Assert.InRange(Decode(f), 1.95, 2.05);
    }

    [Fact]
    public void AdtsDurationCountsTheFramesOfARawAacFile()
    {
        var file = Path.Combine(RunningServer.NewDir(), "roh.aac");
        // A raw AAC stream of 5 s at 48 kHz; the frame count must give between 4.95 and 5.1
        // seconds.
        Tone(file, 5, 48000, ["-c:a", "aac"]);
        Assert.InRange(AudioFiles.AdtsDuration(file).TotalSeconds, 4.95, 5.1);
    }
}
