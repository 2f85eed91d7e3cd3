/*
 * Runs the Speaker program from the stubs folder as a child process bound to the given host, and
 * waits until it prints its ready line before handing back a handle. That program records what it
 * receives into a WAV file and writes a JSON file next to it. Samples reads that WAV as 16-bit
 * values while the process may still be writing. Info parses the JSON file. WaitAudio polls
 * Samples until enough audio has arrived. Dispose kills the process.
 */
using System.Diagnostics;
using System.Text.Json;

namespace MultiRoomPlayer.Tests;

/// <summary>
/// Runs stubs/Speaker (the AirPlay speaker stand-in) as its own process on its own address; the
/// WAV it writes and the JSON beside it (volume, path) are what the speaker received.
/// </summary>
internal sealed class SpeakerStandIn : IDisposable
{
    private readonly Process _process;
    public string Host { get; }
    public string Wav { get; }

    private SpeakerStandIn(Process process, string host, string wav) { _process = process; Host = host; Wav = wav; }

    public static SpeakerStandIn Start(string host, string name = "Box", bool airplay1 = false, bool announce = false, int? port = null)
    {
        // BaseDirectory ends with a separator; without the trim, GetDirectoryName would return the
        // target-framework folder itself instead of its parent.
        var baseDir = AppContext.BaseDirectory.TrimEnd('/');
        // For a base directory such as .../bin/Debug/net10.0 this yields "Debug", so the Speaker
        // build of the same configuration is used.
        string config = Path.GetFileName(Path.GetDirectoryName(baseDir)!);
        string dll = Path.GetFullPath(Path.Combine(baseDir, "../../../../../stubs/Speaker/bin", config, "net10.0/Speaker.dll"));
        string wav = Path.Combine(RunningServer.NewDir(), "speaker.wav");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // ArgumentList passes each value as its own argument, so a name or path with spaces stays
        // whole.
        foreach (var a in (string[])[dll, "--name", name, "--address", host, "--out", wav]) psi.ArgumentList.Add(a);
        if (airplay1) psi.ArgumentList.Add("--airplay1");
        if (port != null) { psi.ArgumentList.Add("--port"); psi.ArgumentList.Add(port.ToString()!); }
        // Without this flag the Speaker process also announces itself on the network.
        if (!announce) psi.ArgumentList.Add("--no-announce");
        var p = Process.Start(psi)!;
        var ready = new TaskCompletionSource();
        // TrySetResult rather than SetResult, because the marker text may be printed more than
        // once and a second SetResult would throw.
        p.OutputDataReceived += (_, e) => { if (e.Data?.Contains("bereit") == true) ready.TrySetResult(); };
        p.BeginOutputReadLine();
        // Blocks for up to 20 s; on timeout the process is killed so no orphan stays running.
        if (!ready.Task.Wait(TimeSpan.FromSeconds(20))) { p.Kill(); throw new TimeoutException("speaker stand-in did not start"); }
        return new SpeakerStandIn(p, host, wav);
    }

    /// <summary>The received audio as interleaved 16-bit samples.</summary>
    public short[] Samples()
    {
        // FileShare.ReadWrite lets this open the file while the Speaker process still has it open
        // for writing.
        using var f = new FileStream(Wav, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Skips the 44-byte header of a canonical WAV file; everything after it is sample data.
        var bytes = new byte[f.Length - 44];
        f.Seek(44, SeekOrigin.Begin);
        f.ReadExactly(bytes);
        // An odd trailing byte is dropped by the integer division.
        var s = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, s, 0, s.Length * 2);
        return s;
    }

    public JsonElement Info() => JsonDocument.Parse(File.ReadAllText(Wav + ".json")).RootElement;

    /// <summary>Waits until the speaker holds at least the given seconds of audio.</summary>
    public async Task<short[]> WaitAudio(double seconds, int timeout = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(timeout);
        while (true)
        {
            var s = Samples();
            // 88200 samples count as one second here; for example, 2.5 s of audio needs at least
            // 220500 samples.
            if (s.Length >= seconds * 88200) return s;
            if (DateTime.UtcNow > end) throw new TimeoutException($"speaker got only {s.Length / 88200.0:F1} s");
            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        // Kill throws if the process has already exited; the exception is swallowed so that
        // Dispose still reaches the line below.
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        _process.Dispose();
    }
}
