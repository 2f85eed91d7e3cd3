using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Wpf;
using MultiRoomPlayer.Server;
using Forms = System.Windows.Forms;

namespace MultiRoomPlayer;

/// <summary>Das Programmfenster: die Weboberfläche des eigenen Servers in WebView2, dazu das
/// Symbol im Infobereich. Schließen versteckt nur das Fenster; Beenden steht im Menü des Symbols.</summary>
internal sealed class ShellWindow : Window
{
    private readonly Forms.NotifyIcon _tray;
    // Held here so the taskbar buttons and media keys live as long as the window.
    private readonly MediaControls _media;
    // The zone the page shows, as it last posted it; null until the page has loaded.
    private string? _zone;
    private bool _quitting;

    public ShellWindow(Engine engine, string url, bool minimized)
    {
        Title = "MultiRoomPlayer";
        Width = 1200;
        Height = 820;
        Icon = Logo.Render(64);
        Content = new WebView2
        {
            // WebView2's default data folder lies beside the exe, which a normal user cannot write
            // under Program Files.
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MultiRoomPlayer", "WebView2"),
            },
            Source = new Uri(url),
        };
        // The page posts the id of the zone it shows (at load and on each change), so the buttons
        // and media keys act on that zone; until then on the main zone.
        ((WebView2)Content).WebMessageReceived += (_, e) => _zone = e.TryGetWebMessageAsString();
        _media = new MediaControls(engine, this, () => _zone ?? engine.Main.Id);

        bool de = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(de ? "Öffnen" : "Open", null, (_, _) => ShowFromTray());
        menu.Items.Add(de ? "Beenden" : "Quit", null, (_, _) => Quit());
        _tray = new Forms.NotifyIcon { Icon = TrayIcon(), Text = "MultiRoomPlayer", ContextMenuStrip = menu, Visible = true };
        _tray.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) ShowFromTray(); };
        // With --minimized (autostart) only the tray icon appears; the server runs anyway.
        if (!minimized) Show();
    }

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Ends the dispatcher; Program then stops the engine and the web host.</summary>
    public void Quit()
    {
        _quitting = true;
        // Without Dispose the icon stays in the tray until the mouse passes over it.
        _tray.Dispose();
        Close();
        Application.Current.Shutdown();
    }

    // Closing only hides: the server keeps playing, and the tray icon brings the window back.
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_quitting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>The tray wants a GDI icon: the logo drawn at the small icon size, handed over as
    /// PNG.</summary>
    private static System.Drawing.Icon TrayIcon()
    {
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(Logo.Render(Forms.SystemInformation.SmallIconSize.Width)));
        using var stream = new MemoryStream();
        png.Save(stream);
        using var bitmap = new System.Drawing.Bitmap(stream);
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }
}
