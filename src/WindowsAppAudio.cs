using MultiRoomPlayer.Server;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace MultiRoomPlayer;

/// <summary>Programme mit Ton, wie der Windows-Mixer sie kennt (Audiositzungen aller aktiven
/// Ausgabegeräte), und deren Ton einzeln über Process-Loopback.</summary>
internal sealed class WindowsAppAudio : IAppAudio
{
    public IReadOnlyList<AudioAppInfo> List()
    {
        // A program often has several sessions (several devices, or one per child process, as
        // browsers do): one line per exe, active when any of its sessions plays.
        var apps = new Dictionary<string, AudioAppInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pid, active, display) in Sessions())
        {
            using var process = TryProcess(pid);
            if (process == null) continue;
            string exe = process.ProcessName;   // ProcessName has no ".exe"
            if (apps.TryGetValue(exe, out var known))
            {
                if (active && !known.Active) apps[exe] = known with { Active = true };
                continue;
            }
            apps[exe] = new AudioAppInfo(exe, NameOf(process, display), TitleOf(exe), active);
        }
        return apps.Values.OrderByDescending(a => a.Active).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public IPcmSource Open(string exe) => new ProcessLoopbackSource(ProcessOf(exe));

    /// <summary>The first visible window title among the program's processes; the process that
    /// plays is often a windowless child (browsers), so all processes of the exe are asked.</summary>
    public string TitleOf(string exe)
    {
        string? title = null;
        foreach (var process in Process.GetProcessesByName(exe))
        {
            using (process)
                try { if (title == null && !string.IsNullOrWhiteSpace(process.MainWindowTitle)) title = process.MainWindowTitle; } catch { }
        }
        return title;
    }

    /// <summary>The process whose sound is captured: the one holding the exe's audio session,
    /// an active one first; without a session the exe's first running process.</summary>
    internal static int ProcessOf(string exe)
    {
        exe = Path.GetFileNameWithoutExtension(exe.Trim());
        int? found = null;
        foreach (var (pid, active, _) in Sessions().OrderByDescending(s => s.Active))
        {
            using var process = TryProcess(pid);
            if (process != null && process.ProcessName.Equals(exe, StringComparison.OrdinalIgnoreCase)) { found = pid; break; }
        }
        if (found == null)
        {
            var processes = Process.GetProcessesByName(exe);
            found = processes.FirstOrDefault()?.Id;
            foreach (var p in processes) p.Dispose();
        }
        return found ?? throw new ArgumentException($"Das Programm „{exe}“ läuft nicht.");
    }

    /// <summary>All audio sessions of the active output devices, without the system sounds
    /// (process 0) and without this program's own.</summary>
    static List<(int Pid, bool Active, string Display)> Sessions()
    {
        var sessions = new List<(int, bool, string)>();
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active))
        {
            using (device)
            {
                var all = device.AudioSessionManager.Sessions;
                for (int i = 0; i < all.Count; i++)
                {
                    using var session = all[i];
                    int pid = (int)session.GetProcessID;
                    if (session.IsSystemSoundsSession || pid == 0 || pid == Environment.ProcessId) continue;
                    sessions.Add((pid, session.State == AudioSessionState.AudioSessionStateActive, session.DisplayName));
                }
            }
        }
        return sessions;
    }

    static Process? TryProcess(int pid)
    {
        try { return Process.GetProcessById(pid); } catch (ArgumentException) { return null; }
    }

    /// <summary>The session's own name where the program sets one ("@…" is an unresolved resource
    /// reference), else the exe's file description ("Google Chrome"), else the process name.</summary>
    static string NameOf(Process process, string? display)
    {
        if (!string.IsNullOrWhiteSpace(display) && !display.StartsWith('@')) return display;
        try
        {
            if (process.MainModule?.FileVersionInfo.FileDescription is { Length: > 0 } description) return description;
        }
        catch { /* no access to elevated or protected processes */ }
        return process.ProcessName;
    }
}
