using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace MultiRoomPlayer.Server;

// Lizenz und Testzeit, Sicherung, Diagnose und Rückmeldung.
internal sealed partial class Engine
{
    static readonly HttpClient FeedbackHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    object LicenseInfo() => new { state = _lic.State.ToString(), trialDaysLeft = _lic.TrialDaysLeft, licensedTo = _lic.LicensedTo };

    /// <summary>Beim Start und danach alle 12 Stunden: Testzeit mit dem Server abgleichen und die Lizenz
    /// nachprüfen (RevalidateAsync fragt den Server selbst nur alle 3 Tage).</summary>
    public async Task CheckLicense()
    {
        while (true)
        {
            await _lic.SyncTrialAsync();
            if (await _lic.RevalidateAsync() is { } error) Log("Lizenz: " + error);
            await Task.Delay(TimeSpan.FromHours(12));
        }
    }

    public async Task<(bool ok, string message)> ActivateLicense(string key)
    {
        var (ok, message) = await _lic.ActivateAsync(key);
        Log("Lizenz: " + message);
        return (ok, message);
    }

    public Task<bool> DeactivateLicense() => _lic.DeactivateAsync();

    /// <summary>Die Konfigurationsdateien als Klartext in einer JSON-Datei; null ohne Lizenz.</summary>
    public string? ExportBackup()
    {
        if (!_lic.IsLicensed) return null;
        var files = new Dictionary<string, string>();
        foreach (var name in BackupFiles)
            if (SecureStore.ReadText(Path.Combine(ConfigDir, name)) is { } text) files[name] = text;
        return JsonSerializer.Serialize(new { app = "MultiRoomPlayer", version = Version, created = DateTime.UtcNow, files },
            new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Spielt eine Sicherung ein; null = gelungen, sonst der Fehler ("licensed" ohne Lizenz).</summary>
    public string? RestoreBackup(string json)
    {
        if (!_lic.IsLicensed) return "licensed";
        Dictionary<string, string>? files;
        try { using var doc = JsonDocument.Parse(json); files = doc.RootElement.GetProperty("files").Deserialize<Dictionary<string, string>>(); }
        catch { return "Keine gültige Sicherung"; }
        // Only the files a backup holds are written, never another path named in the upload.
        var known = files?.Where(f => BackupFiles.Contains(f.Key)).ToList() ?? [];
        if (known.Count == 0) return "Keine gültige Sicherung";
        foreach (var (name, text) in known) SecureStore.WriteText(Path.Combine(ConfigDir, name), text);
        // The running program would write its own state over the restored files; from here on it
        // writes nothing, and the restart loads them.
        SecureStore.Freeze();
        Log("Sicherung eingespielt, starte neu");
        RestartHandler?.Invoke();
        return null;
    }

    /// <summary>Erster Lauf: als Klartext angenommene Dateien verschlüsselt zurückschreiben, sobald alle Stores geladen sind.</summary>
    public void ResaveStores()
    {
        Save();
        SaveSchedules();
        List<PlaylistFile> lists; lock (_gate) lists = _userLists.ToList();
        foreach (var l in lists) WriteList(l);
        SecureStore.RaiseResave();
    }

    /// <summary>Bericht für den Support, als Klartext: ohne Lizenzschlüssel, Passwort und Setup-Code.</summary>
    public string Diagnostics()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"MultiRoomPlayer {Version} ({Platform})");
        sb.AppendLine($"System: {RuntimeInformation.OSDescription}, {RuntimeInformation.OSArchitecture}, .NET {Environment.Version}");
        sb.AppendLine($"Zeit: {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"Lizenz: {_lic.State}, Testtage übrig: {_lic.TrialDaysLeft}, bestätigt: {_lic.TrialConfirmed}");
        sb.AppendLine($"Konfiguration: {ConfigDir}");
        lock (_gate)
        {
            sb.AppendLine($"Musikordner: {_musicDir} ({(Directory.Exists(_musicDir) ? "vorhanden" : "fehlt")})");
            sb.AppendLine($"Bibliothek: {_all.Count} Titel, {_excluded.Count} ausgeschlossene Ordner, {_userLists.Count + _folderLists.Count} Wiedergabelisten{(_scanning ? ", liest ein" : "")}");
            sb.AppendLine($"Status: {_status}");
            sb.AppendLine("Zonen:");
            foreach (var z in _zones)
                sb.AppendLine($"  {z.Id} \"{z.Name ?? "Main"}\": {(z.IsPlaying ? "spielt" : "still")}, {z.StatusText}");
            sb.AppendLine("Lautsprecher:");
            foreach (var d in _devices)
                sb.AppendLine($"  {d.Host} \"{d.Name}\": Zone {d.Zone ?? "-"}, Lautstärke {d.Volume}");
        }
        sb.AppendLine("Protokoll:");
        lock (RecentLog) foreach (var line in RecentLog) sb.AppendLine("  " + line);
        return sb.ToString();
    }

    /// <summary>Schickt Rückmeldung, Fehlerbericht oder Vorschlag an den Lizenzserver, auf Wunsch mit dem Diagnosebericht.</summary>
    public async Task<(bool ok, string message)> SendFeedback(string? kind, string? message, string? email, bool? diagnostics, string? lang)
    {
        if (string.IsNullOrWhiteSpace(message)) return (false, "Bitte eine Nachricht eingeben.");
        try
        {
            var resp = await FeedbackHttp.PostAsJsonAsync(Licensing.BaseUrl + "/api/feedback", new
            {
                kind = kind ?? "feedback", message, email, lang = lang ?? "de", version = Version, platform = Platform,
                diagnostics = diagnostics == true ? Diagnostics() : null,
            });
            if (resp.IsSuccessStatusCode) return (true, "Danke, die Nachricht ist angekommen.");
            return (false, $"Senden fehlgeschlagen (HTTP {(int)resp.StatusCode}).");
        }
        catch (Exception ex) { return (false, "Keine Verbindung zum Server: " + ex.Message); }
    }
}
