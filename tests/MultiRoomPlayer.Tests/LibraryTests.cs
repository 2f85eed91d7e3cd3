using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MultiRoomPlayer.Server;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>The music library: decoding, tags, covers, folders, queue and playlists, on a folder of files ffmpeg makes.</summary>
public class LibraryTests
{
    /// <summary>ffmpeg with a sine of the given length; extra arguments go before the output file.</summary>
    static void Make(string file, double seconds, int rate = 44100, params string[] extra)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in (string[])["-y", "-v", "error", "-f", "lavfi", "-i", $"sine=frequency=440:sample_rate={rate}:duration={seconds}", .. extra, file])
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    /// <summary>Reads the whole file and returns the seconds of 44.1 kHz stereo it gave.</summary>
    static double Decode(IAudioFile f)
    {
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
        Make(file, 4, rate, name.EndsWith(".ogg") ? ["-c:a", "libvorbis"] : []);
        Assert.True(AudioFiles.CanPlay(file));
        using var f = AudioFiles.Open(file);
        Assert.IsType(decoder, f);
        Assert.InRange(f.Length.TotalSeconds, 3.9, 4.15);
        Assert.InRange(Decode(f), 3.9, 4.15);
        f.Seek(TimeSpan.FromSeconds(3));
        Assert.InRange(f.Position.TotalSeconds, 2.95, 3.05);
        Assert.InRange(Decode(f), 0.9, 1.15);
    }
}
