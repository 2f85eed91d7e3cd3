using Microsoft.Extensions.FileProviders;

namespace MultiRoomPlayer.Server;

/// <summary>
/// Start of the server program (Linux/Docker, macOS): what Program.cs does, less the window and
/// the Windows hooks. CONFIG_DIR is the config folder and the licence's store, MUSIC_DIR the music.
/// </summary>
internal static class ServerMain
{
    static int Main(string[] args)
    {
        var configDir = Environment.GetEnvironmentVariable("CONFIG_DIR");
        if (!string.IsNullOrEmpty(configDir)) Licensing.StoreDir = configDir;
        var engine = new Engine(Environment.GetEnvironmentVariable("MUSIC_DIR") ?? "/music", Licensing.StoreDir);
        var files = new ManifestEmbeddedFileProvider(typeof(ServerMain).Assembly, "Server/wwwroot");
        var web = ServerHost.Build(engine, args, null, files);
        web.Start();
        ServerHost.StartBackground(engine);
        web.WaitForShutdown();
        engine.Stop();
        return 0;
    }
}
