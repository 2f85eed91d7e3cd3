/*
 * Entry point of the Windows app: some command-line switches run console test modes (licensing,
 * app listing, capture, AirPlay playback) or export the icon and exit; otherwise it runs the
 * single-instance desktop app. The desktop path installs the Windows audio and decoder hooks,
 * builds the Engine, starts the embedded web server on a free port and shows a ShellWindow pointed
 * at it, then stops engine and server when the application exits. A named mutex and event make any
 * later launch only signal the running instance to show its window.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using MultiRoomPlayer.AirPlay;
using MultiRoomPlayer.Server;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using Win = System.Windows;

namespace MultiRoomPlayer
{
    internal static class Program
    {
        /// <summary>
        /// Base name of both the single-instance mutex and the show event, which appends ".Show".
        /// </summary>
        private const string InstanceName = "MultiRoomPlayer.com.App";

        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern nint GetStdHandle(int which);

        [STAThread]
        static int Main(string[] args)
        {
            // A window program has no console: the test modes write to the caller's, unless their
            // output is redirected (then it already has a handle).
            if (args.Length > 0 && args[0] is "--license-test" or "--apps" or "--capture-test" or "--test" && GetStdHandle(-11) == 0)
                AttachConsole(-1);
            // Licensing test: prints the state before and after the trial sync and, when a key is
            // given as the second argument, activates it, revalidates online, reloads and
            // deactivates.
            if (args.Length >= 1 && args[0] == "--license-test")
            {
                var lic = new Licensing();
                Console.WriteLine("Server: " + Licensing.BaseUrl + ", Gerät: " + Licensing.MachineId);
                Console.WriteLine($"Start: {lic.State}, Testtage übrig: {lic.TrialDaysLeft}");
                lic.SyncTrialAsync().Wait();
                Console.WriteLine($"Nach Abgleich: {lic.State}, Testtage übrig: {lic.TrialDaysLeft}");
                if (args.Length >= 2)
                {
                    var (ok, meldung) = lic.ActivateAsync(args[1]).Result;
                    Console.WriteLine($"Aktivieren: {ok} - {meldung}");
                    Console.WriteLine($"Danach: {lic.State}, lizenziert für: {lic.LicensedTo}");
                    Console.WriteLine("Online-Prüfung: " + (lic.RevalidateAsync(true).Result ?? "in Ordnung"));
                    Console.WriteLine($"Neu geladen: {new Licensing().State}");
                    Console.WriteLine($"Deaktivieren: {lic.DeactivateAsync().Result}, danach: {lic.State}");
                }
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--apps")
                return AppCaptureTest.Apps(args.Length > 1 ? args[1] : null);
            if (args.Length >= 2 && args[0] == "--capture-test")
                return AppCaptureTest.Capture(args[1], args.Length > 2 ? int.Parse(args[2]) : 5);
            // AirPlay test: "--test find" lists devices found within 3 s; otherwise the arguments
            // are comma-separated hosts, "system" or an MP3 path, optional seconds (default 10)
            // and optional volume (default 40).
            if (args.Length >= 2 && args[0] == "--test" && (args.Length >= 3 || args[1] == "find"))
            {
                try
                {
                    int sekunden = args.Length > 3 ? int.Parse(args[3]) : 10;
                    if (args[1] == "find")
                    {
                        foreach (var device in AirPlayDiscovery.FindAsync(TimeSpan.FromSeconds(3)).Result)
                            Console.WriteLine($"{device.Name} | {device.Host}:{device.Port}");
                        return 0;
                    }
                    // Invariant culture so that a volume such as 40.5 parses the same under any
                    // locale.
                    double volume = args.Length > 4 ? double.Parse(args[4], CultureInfo.InvariantCulture) : 40;
                    using var group = RaopGroup.Connect(args[1].Split(','), volume, Console.WriteLine);
                    foreach (var fehler in group.Failed) Console.WriteLine("Nicht verbunden: " + fehler);
                    Console.WriteLine("Spiele ab …");
                    // Playback ends when this token cancels after the given number of seconds.
                    using var ende = new CancellationTokenSource(TimeSpan.FromSeconds(sekunden));
                    if (args[2] == "system")
                    {
                        using var system = new LoopbackSource();
                        group.Stream(system.Read, ende.Token);
                        Console.WriteLine("Systemton-Test fertig");
                        return 0;
                    }
                    using var mp3 = new Mp3Stream(args[2]);
                    group.Stream(mp3.Read, ende.Token);
                    Console.WriteLine($"Fertig bei {mp3.Position:mm\\:ss}");
                    return 0;
                }
                catch (Exception fehler)
                {
                    Console.WriteLine("FEHLER: " + fehler);
                    return 1;
                }
            }

            if (args.Length >= 2 && args[0] == "--icon")
            {
                Logo.SaveIco(args[1]);
                return 0;
            }

            // Nach einem Neustart: erst abwarten, bis die vorige Instanz geschlossen ist.
            if (args.Length >= 2 && args[0] == "--after" && int.TryParse(args[1], out var altePid))
            {
                // Waits up to 15 s for the previous instance to exit so the mutex below is free; a
                // process that no longer exists is ignored.
                try { Process.GetProcessById(altePid).WaitForExit(15000); } catch { }
            }

            // Only the process that creates the named mutex continues; any later launch sets the
            // show event and exits with 0.
            using var instanceMutex = new Mutex(true, InstanceName, out var firstInstance);
            using var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".Show");
            if (!firstInstance)
            {
                showSignal.Set();
                return 0;
            }

            Environment.SetEnvironmentVariable("MRP_PLATFORM", "windows");
            // Platform hooks are installed before the Engine is constructed; per-app audio is only
            // offered where ProcessLoopbackSource.IsSupported.
            Engine.SystemSoundFactory = () => new LoopbackSource();
            if (ProcessLoopbackSource.IsSupported)
                Engine.AppAudio = new WindowsAppAudio();
            AudioFiles.PlatformDecoder = path => MediaFoundationFile.TryOpen(path);
            AudioFiles.PlatformExtensions.UnionWith(new[] { ".m4a", ".aac", ".wma" });

            var configDir = Environment.GetEnvironmentVariable("CONFIG_DIR");
            // CONFIG_DIR overrides the storage folder when it is set and non-empty.
            var store = !string.IsNullOrEmpty(configDir) ? configDir : Licensing.StoreDir;
            var engine = new Engine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), store);
            int port = FreePort(6767);
            Engine.WebPort = port;

            var files = new ManifestEmbeddedFileProvider(typeof(Program).Assembly, "Server/wwwroot");
            // The server binds on all interfaces, while the shell window opens it through
            // localhost.
            var web = ServerHost.Build(engine, Array.Empty<string>(), $"http://0.0.0.0:{port}", files);
            web.StartAsync().GetAwaiter().GetResult();
            ServerHost.StartBackground(engine);

            // OnExplicitShutdown keeps the application running when its windows close; it ends
            // only when shutdown is requested explicitly.
            var app = new Win.Application { ShutdownMode = Win.ShutdownMode.OnExplicitShutdown };
            var shell = new ShellWindow(engine, $"http://localhost:{port}/", args.Contains("--minimized"));
            // Restart launches a new copy with --after and this process id, then quits; the new
            // copy waits for this one to exit before taking the mutex.
            Engine.RestartHandler = () => shell.Dispatcher.Invoke(() =>
            {
                try { Process.Start(Environment.ProcessPath!, $"--after {Environment.ProcessId}"); } catch { }
                shell.Quit();
            });
            new Thread(ShowWhenSecondStarts) { IsBackground = true, Name = "Einzelinstanz" }.Start();
            app.Run();

            // Runs after app.Run returns; each shutdown step is guarded so one failure does not
            // skip the other.
            try { engine.Stop(); } catch { }
            try { web.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(); } catch { }
            return 0;

            void ShowWhenSecondStarts()
            {
                // Loops on each signal from a later launch and marshals ShowFromTray to the UI
                // thread; as a background thread it does not keep the process alive.
                while (showSignal.WaitOne())
                    app.Dispatcher.BeginInvoke(new Action(shell.ShowFromTray));
            }
        }

        /// <summary>
        /// Returns the first port from preferred to preferred + 19 that a TcpListener can bind on
        /// all interfaces, e.g. 6767 to 6786; if none binds, preferred is returned anyway.
        /// </summary>
        private static int FreePort(int preferred)
        {
            for (int candidate = preferred; candidate < preferred + 20; candidate++)
            {
                try
                {
                    var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, candidate);
                    listener.Start();
                    listener.Stop();
                    return candidate;
                }
                catch (System.Net.Sockets.SocketException) { }
            }
            return preferred;
        }
    }
}
