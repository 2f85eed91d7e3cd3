using System.Diagnostics;
using System.Globalization;

namespace MultiRoomPlayer.Server;

/// <summary>
/// Welche Dateien abspielbar sind und welcher Decoder sie öffnet: zuerst die eigenen (MP3, FLAC),
/// dann der des Systems (Windows: Media Foundation, macOS: AudioToolbox), zuletzt ffmpeg.
/// </summary>
internal static class AudioFiles
{
    /// <summary>Setzt das Windows-Programm (Media Foundation); null heißt: kein Systemdecoder.</summary>
    public static Func<string, IAudioFile?>? PlatformDecoder { get; set; }
    public static HashSet<string> PlatformExtensions { get; } = new(StringComparer.OrdinalIgnoreCase);

    static readonly HashSet<string> Own = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".flac" };
    static readonly HashSet<string> FfmpegExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp3", ".flac", ".ogg", ".oga", ".opus", ".m4a", ".m4b", ".aac", ".wav", ".wma", ".aif", ".aiff", ".ape", ".wv", ".mka" };

    // Einmal gesucht: ein Rescan fragt CanPlay für jede Datei.
    static readonly Lazy<string?> Ffmpeg = new(() => Find("ffmpeg")), Ffprobe = new(() => Find("ffprobe"));

    public static bool CanPlay(string path)
    {
        var ext = Path.GetExtension(path);
        return Own.Contains(ext)
            || PlatformDecoder != null && PlatformExtensions.Contains(ext)
            || OperatingSystem.IsMacOS() && MacAudioFile.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase)
            || Ffmpeg.Value != null && FfmpegExtensions.Contains(ext);
    }

    public static IAudioFile Open(string path)
    {
        Exception? error = null;
        var ext = Path.GetExtension(path);
        // A file the own decoder declines (e.g. 32-bit FLAC) goes on to the other decoders.
        try
        {
            if (ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase)) return new Mp3Stream(path);
            if (ext.Equals(".flac", StringComparison.OrdinalIgnoreCase)) return new FlacFile(path);
        }
        catch (Exception ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException) { error = ex; }
        if (PlatformDecoder?.Invoke(path) is { } platform) return platform;
        if (MacAudioFile.TryOpen(path) is { } mac) return mac;
        if (Ffmpeg.Value != null) return new FfmpegFile(path);
        throw error ?? new NotSupportedException("Kein Decoder für " + Path.GetFileName(path));
    }

    /// <summary>Länge und Kanalzahl der ersten Audiospur laut ffprobe; ohne ffprobe Länge 0, Stereo.</summary>
    public static (TimeSpan Duration, int Channels) Probe(string path)
    {
        if (Ffprobe.Value is not { } exe) return (TimeSpan.Zero, 2);
        var psi = Start(exe, ["-v", "error", "-select_streams", "a:0", "-show_entries", "format=duration:stream=channels",
            "-of", "default=noprint_wrappers=1", path]);
        using var proc = Process.Start(psi) ?? throw new IOException("ffprobe startet nicht");
        proc.ErrorDataReceived += (_, _) => { };
        proc.BeginErrorReadLine();
        var text = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        double seconds = 0; int channels = 2;
        foreach (var line in text.Split('\n', StringSplitOptions.TrimEntries))
        {
            // "N/A" (e.g. a stream without length) leaves the defaults in place.
            if (line.StartsWith("duration=") && double.TryParse(line[9..], NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) seconds = d;
            else if (line.StartsWith("channels=") && int.TryParse(line[9..], out var c) && c > 0) channels = c;
        }
        return (TimeSpan.FromSeconds(seconds), channels);
    }

    /// <summary>Startdaten für ffmpeg: stdout (PCM) und stderr (Fehlertext) umgeleitet, kein Fenster.</summary>
    public static ProcessStartInfo FfmpegStart(IEnumerable<string> args) =>
        Start(Ffmpeg.Value ?? throw new FileNotFoundException("ffmpeg nicht gefunden", "ffmpeg"), args);

    static ProcessStartInfo Start(string exe, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>Neben dem Programm (Windows-Installation bringt ffmpeg mit), sonst im PATH.</summary>
    static string? Find(string name)
    {
        var file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var dirs = new List<string>();
        if (OperatingSystem.IsWindows()) dirs.Add(AppContext.BaseDirectory);
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return dirs.Select(d => Path.Combine(d.Trim('"'), file)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Länge einer rohen AAC-Datei aus ihren ADTS-Frames: je Frame 1024 Samples mal Anzahl der
    /// Rohdatenblöcke, bei der Rate aus dem Kopf. Ein ID3-Tag am Anfang wird übersprungen.
    /// </summary>
    public static TimeSpan AdtsDuration(string path)
    {
        int[] rates = [96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350];
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var h = new byte[10];
        long pos = 0, samples = 0; int rate = 0;
        if (fs.Read(h, 0, 10) == 10 && h[0] == 'I' && h[1] == 'D' && h[2] == '3')
            pos = 10 + (h[6] << 21 | h[7] << 14 | h[8] << 7 | h[9]);
        while (pos + 7 <= fs.Length)
        {
            fs.Position = pos;
            if (fs.Read(h, 0, 7) < 7) break;
            // Without a sync word the next byte is tried, so junk between frames is skipped.
            if (h[0] != 0xFF || (h[1] & 0xF6) != 0xF0) { pos++; continue; }
            int len = (h[3] & 3) << 11 | h[4] << 3 | h[5] >> 5;
            int idx = h[2] >> 2 & 15;
            if (len < 7 || idx >= rates.Length) { pos++; continue; }
            rate = rates[idx];
            samples += 1024L * ((h[6] & 3) + 1);
            pos += len;
        }
        return rate == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((double)samples / rate);
    }
}
