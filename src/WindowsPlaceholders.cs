using MultiRoomPlayer.Server;

namespace MultiRoomPlayer;

// Placeholders until the Windows issue: only what the build needs.
[System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"),
 System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
interface IAgileObject { }

sealed class ShellWindow : System.Windows.Window
{
    public ShellWindow(Engine engine, string url, bool minimized) => throw new NotImplementedException();
    public void ShowFromTray() { }
    public void Quit() { }
}

sealed class WindowsAppAudio : IAppAudio
{
    public IReadOnlyList<AudioAppInfo> List() => throw new NotImplementedException();
    public IPcmSource Open(string exe) => throw new NotImplementedException();
    public string TitleOf(string exe) => throw new NotImplementedException();
}

static class AppCaptureTest
{
    public static int Apps(string? filter) => throw new NotImplementedException();
    public static int Capture(string process, int seconds) => throw new NotImplementedException();
}
