namespace MultiRoomPlayer;

/// <summary>Konsolen-Testmodi für den Ton einzelner Programme: --apps listet, --capture-test
/// nimmt einen Prozess auf und zeigt, was ProcessLoopbackSource meldet.</summary>
internal static class AppCaptureTest
{
    /// <summary>Lists what /api/system/apps lists; the filter matches exe, name or window title.</summary>
    public static int Apps(string? filter)
    {
        try
        {
            var apps = new WindowsAppAudio().List().Where(a => filter == null
                || $"{a.Exe} {a.Name} {a.Title}".Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var a in apps)
                Console.WriteLine($"{(a.Active ? "▶" : " ")} {a.Exe} | {a.Name} | {a.Title}");
            Console.WriteLine($"{apps.Count} Programme mit Ton");
            return 0;
        }
        catch (Exception fehler)
        {
            Console.WriteLine("FEHLER: " + fehler);
            return 1;
        }
    }

    /// <summary>Captures a process (number or exe name, as Open picks it) for the given seconds,
    /// reading at playback pace, and prints once a second what the source reports.</summary>
    public static int Capture(string process, int seconds)
    {
        try
        {
            int pid = int.TryParse(process, out var number) ? number : WindowsAppAudio.ProcessOf(process);
            using var source = new ProcessLoopbackSource(pid);
            Console.WriteLine($"Prozess {source.ProcessId}, Format {source.Format}");
            var buffer = new byte[17640];   // 0.1 s at 44.1 kHz S16 stereo
            int peak = 0;
            for (int tick = 1; tick <= seconds * 10 && !source.TargetExited; tick++)
            {
                Thread.Sleep(100);
                int read = source.Read(buffer);
                for (int i = 0; i < read; i += 2)
                    peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(buffer, i)));
                if (tick % 10 != 0) continue;
                Console.WriteLine($"{tick / 10,3} s: {source.CapturedFrames} Frames, {source.Underruns} Aussetzer, Pegel {peak * 100 / 32768} %");
                peak = 0;
            }
            Console.WriteLine(source.TargetExited ? "Programm beendet" : "Aufnahme-Test fertig");
            return 0;
        }
        catch (Exception fehler)
        {
            Console.WriteLine("FEHLER: " + fehler);
            return 1;
        }
    }
}
