/*
 * Tracks a trial period and a paid license for the current machine, keeping state in a JSON file
 * under the user's application data folder and, on Windows, in per-user registry values. The
 * constructor loads that file and reconciles the trial start and last-seen times. Tokens fetched
 * by SyncTrialAsync, ActivateAsync and RevalidateAsync are kept only when their signature verifies
 * against the embedded public key and, for machine-bound payloads, their device id equals
 * MachineId. State, IsLicensed and TrialDaysLeft are recomputed on every read from the stored
 * tokens and timestamps, using a clock that does not fall behind the recorded last-seen time.
 * Network and file errors are swallowed, so offline use continues within the trial or grace
 * limits.
 */
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MultiRoomPlayer;

public sealed class Licensing
{
    /// <summary>
    /// Applies once a verified trial token is stored; before that TrialDaysLeft counts against
    /// OfflineTrialDays.
    /// </summary>
    public const int TrialDays = 14;
    public const int OfflineTrialDays = 3;
    /// <summary>
    /// A bound license token counts as licensed for 60 days after the last successful server
    /// activation or validation, measured with the rollback-adjusted Now.
    /// </summary>
    private const int OfflineGraceDays = 60;

    private const string ProductionUrl = "https://licensing.example";
    private const string ProductionKey =
"-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEN0G1AG+bNnU/hk3TJUtJ21rDczOz\n" +
"roijuUAcc1E0WC3FMsi1a9JQAVK9PwN//jwrkXaQ8YSGBNPr2M3vsOPVTw==\n-----END PUBLIC KEY-----";

    // MRP_LICENSE_URL points runs and tests at another server (a stand-in); tokens still need the built-in key.
    public static string BaseUrl { get; } = Environment.GetEnvironmentVariable("MRP_LICENSE_URL") ?? ProductionUrl;
    static string PublicKeyPem => ProductionKey;

    /// <summary>
    /// Read whenever StorePath is used, and by StoredDeviceId; MachineId is cached on first use, so
    /// a new value must be set before the first Licensing or MachineId access to affect both.
    /// </summary>
    public static string StoreDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MultiRoomPlayer");

    static string StoreName        => "license.json";
    static string RegistryPath     => @"Software\MultiRoomPlayer";
    /// <summary>
    /// Serialized without JsonOpts, so the file uses the default PascalCase property names, unlike
    /// the camelCase token payloads.
    /// </summary>
    private sealed class Store
    {
        public DateTime? TrialStartUtc { get; set; }        // vertrauenswürdig: frühester gesehener Zeitstempel
        public DateTime? LastSeenUtc { get; set; }          // Rollback-Erkennung
        public string? TrialToken { get; set; }
        public string? LicenseToken { get; set; }
        public string? LicenseKey { get; set; }
        public DateTime? LicenseValidatedUtc { get; set; }
    }

    /// <summary>
    /// Payload of a license token, read with camelCase names; IsLicensed requires a positive Lid, a
    /// non-empty K and M equal to MachineId, while E is shown as the licensee.
    /// </summary>
    sealed record TokenPayload(int V, int Lid, string K, string M, string E, long Iat);
    /// <summary>
    /// Payload of a trial token; VerifyTrial accepts it only with Kind "trial" and Dev matching
    /// MachineId ignoring case, and Start and Iat are Unix seconds.
    /// </summary>
    sealed record TrialPayload(int V, string Kind, string Dev, long Start, long Iat);

    /// <summary>
    /// One shared client for every request; the 20-second timeout surfaces as an exception, which
    /// each caller catches.
    /// </summary>
    static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
        BaseAddress = new Uri(BaseUrl),
    };
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // MARK: - Zustände

    readonly Store _s;

    static string StorePath => Path.Combine(StoreDir, StoreName);

    /// <summary>
    /// A missing or unparsable file yields an empty Store, and EnsureTrialStart then starts the
    /// trial now unless the registry or a verified token holds an earlier start.
    /// </summary>
    public Licensing()
    {
        Store? s = null;
        try { if (File.Exists(StorePath)) s = JsonSerializer.Deserialize<Store>(File.ReadAllText(StorePath)); } catch { }
        _s = s ?? new Store();
        EnsureTrialStart();
    }

    void Save()
    {
        // Write failures are ignored, so changes then live only in memory until a later Save
        // succeeds.
        try { Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!); File.WriteAllText(StorePath, JsonSerializer.Serialize(_s)); }
        catch { }
    }

    /// <summary>Rollback-bereinigte aktuelle Zeit.</summary>
    DateTime Now
    {
        get
        {
            var t = DateTime.UtcNow;
            // Example: if LastSeenUtc is 10:00 and the system clock is set back to 08:00, Now
            // still returns 10:00, so setting the clock back cannot regain trial days.
            return _s.LastSeenUtc is { } l && l > t ? l : t;
        }
    }

    public static string? Version
    {
        get
        {
            var v = typeof(Licensing).Assembly.GetName().Version;
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static string BuyUrl => BaseUrl + "/de#pricing";

    public LicenseState State
    {
        get
        {
            if (IsLicensed) return LicenseState.Licensed;
            // Licensing takes precedence; otherwise zero remaining days means expired.
            return TrialDaysLeft <= 0 ? LicenseState.TrialExpired : LicenseState.Trial;
        }
    }

    public bool IsLicensed
    {
        get
        {
            var p = Payload;
            // Payload re-verifies the signature on every access; a token bound to another machine
            // id counts as unlicensed until RevalidateAsync reactivates.
            if (p is null || p.Lid <= 0 || string.IsNullOrEmpty(p.K) || p.M != MachineId) return false;
            var last = _s.LicenseValidatedUtc ?? DateTime.MinValue;
            // A null validation time becomes MinValue and fails; example: validated 61 days ago
            // gives false even though the token itself verifies.
            return last > Now.AddDays(-OfflineGraceDays);
        }
    }

    public string? LicensedTo => Payload?.E;
    public string? LicenseKey => _s.LicenseKey;

    /// <summary>Verbleibende Testtage; 3 vor der Server-Bestätigung, 14 danach.</summary>
    public int TrialDaysLeft
    {
        get
        {
            // Without a stored start the difference is zero, giving the full span. Example: span
            // 14, start 3.5 days ago, Floor gives 3, so 11 days remain; with the offline span of 3
            // the same start leaves 0.
            var start = _s.TrialStartUtc ?? Now;
            int span = VerifyTrial(_s.TrialToken) is not null ? TrialDays : OfflineTrialDays;
            return Math.Max(0, span - (int)Math.Floor((Now - start).TotalDays));
        }
    }

    /// <summary>True wenn die Serverbindung des 14-Tage-Testfensters signatur-verifiziert ist.</summary>
    public bool TrialConfirmed => VerifyTrial(_s.TrialToken) is not null;

    TokenPayload? Payload => Verify(_s.LicenseToken);

    // MARK: - Hardwarebindung

    static string? _machineId;
    /// <summary>
    /// Computed once per process and then reused, so later hardware or StoreDir changes do not
    /// alter it.
    /// </summary>
    public static string MachineId => _machineId ??= ComputeMachineId();

    static string ComputeMachineId()
    {
        string raw;
        // Windows uses MachineGuid from the 64-bit registry view, falling back to the machine
        // name; macOS uses IOPlatformUUID and other systems the sorted MAC list, both falling back
        // to a stored random id.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                      .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                raw = k?.GetValue("MachineGuid") as string ?? Environment.MachineName;
            }
            catch { raw = Environment.MachineName; }
        }
        else if (OperatingSystem.IsMacOS())
            raw = MacPlatformUuid() ?? StoredDeviceId();
        else
            raw = HardwareAddresses() ?? StoredDeviceId();
        // A prefix is added before hashing, and the first 32 hex characters, which are 16 bytes of
        // the SHA-256, form the id.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("MultiRoomPlayer|" + raw))).Substring(0, 32);
    }

    /// <summary>Gehashte Hardware-Hinweise (DMI-/Board-Seriennummern, globale MAC-Adressen) für die Trial-Anfrage.</summary>
    static string[] TrialHints()
    {
        var hints = new List<string>();
        try
        {
            // Read only off Windows; values shorter than 6 characters or made only of 0, '-', 'F'
            // or 'f' are skipped as placeholder serials.
            foreach (var path in new[] { "/sys/class/dmi/id/product_uuid", "/sys/class/dmi/id/board_serial", "/proc/device-tree/serial-number" })
            {
                if (OperatingSystem.IsWindows() || !File.Exists(path)) continue;
                var v = File.ReadAllText(path).Trim('\0', ' ', '\n', '\r');
                if (v.Length >= 6 && !v.All(c => c == '0' || c == '-' || c == 'F' || c == 'f'))
                    hints.Add("hw:" + v.ToUpperInvariant());
            }
        }
        catch { }
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                var b = n.GetPhysicalAddress().GetAddressBytes();
                // Keeps 6-byte addresses whose locally administered bit (0x02 in the first byte)
                // is clear and that are not all zero.
                if (b.Length == 6 && (b[0] & 2) == 0 && b.Any(x => x != 0))
                    hints.Add("mac:" + Convert.ToHexString(b));
            }
        }
        catch { }
        // Duplicates are removed, at most 12 hints are kept, and each is hashed with its own
        // prefix, so raw serials and addresses are not sent.
        return hints.Distinct().Take(12)
            .Select(h => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("MultiRoomPlayer|hint|" + h))))
            .ToArray();
    }

    /// <summary>Sortierte MAC-Adressen der physischen Netzwerkschnittstellen.</summary>
    static string? HardwareAddresses()
    {
        try
        {
            // Skips loopback and container or bridge interfaces by name, drops empty or all-zero
            // addresses, and sorts ordinally so enumeration order does not change the resulting
            // id.
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && !n.Name.StartsWith("docker") && !n.Name.StartsWith("veth")
                            && !n.Name.StartsWith("br-") && !n.Name.StartsWith("virbr"))
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(m => m.Length == 12 && m != "000000000000")
                .Distinct()
                .OrderBy(m => m, StringComparer.Ordinal)
                .ToList();
            return macs.Count > 0 ? string.Join(",", macs) : null;
        }
        catch { return null; }
    }

    /// <summary>macOS IOPlatformUUID.</summary>
    static string? MacPlatformUuid()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return null;
            string o = p.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, and the wait is capped at three seconds.
            p.WaitForExit(3000);
            // Accepts only a 36-character hex-and-dash UUID; the "mac:" prefix keeps this source
            // distinct from other raw inputs.
            var m = System.Text.RegularExpressions.Regex.Match(o, "\"IOPlatformUUID\"\\s*=\\s*\"([0-9A-Fa-f-]{36})\"");
            return m.Success ? "mac:" + m.Groups[1].Value.ToUpperInvariant() : null;
        }
        catch { return null; }
    }

    /// <summary>Anonyme Install-Id als Hardware-Id (nur ohne MachineGuid/IOPlatformUUID).</summary>
    static string StoredDeviceId()
    {
        var file = Path.Combine(StoreDir, "device-id");
        // Stored values of 10 characters or fewer are treated as absent; a new GUID in "N" form is
        // 32 hex characters.
        try { if (File.Exists(file)) { var v = File.ReadAllText(file).Trim(); if (v.Length > 10) return v; } } catch { }
        var id = Guid.NewGuid().ToString("N");
        // If the file cannot be written, the generated id lasts only for this process, and the
        // next run produces a different MachineId.
        try { Directory.CreateDirectory(StoreDir); File.WriteAllText(file, id); } catch { }
        return id;
    }

    // MARK: - Trial (dreifach redundant + Rollback-Erkennung)
    // Kanal 1: verifizierter Server-Token. Kanal 2: Registry (per-User).
    // Kanal 3: Datei. Anonyme Hardware-Hints werden via SHA-256
    // mit Domain-Separator gehasht bevor sie zum Server gehen.

    void EnsureTrialStart()
    {
        // The verified token's start, if any, also takes part in choosing the earliest start.
        var tokStart = VerifyTrial(_s.TrialToken)?.Start is long st
            ? DateTimeOffset.FromUnixTimeSeconds(st).UtcDateTime : (DateTime?)null;
        var now = DateTime.UtcNow;
        try
        {
            // Throwing here sends non-Windows systems to the catch branch, which uses only the
            // file and the token.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath)!;
            DateTime? Read(string name) => k.GetValue(name) is string s && long.TryParse(s, out var v)
                ? new DateTime(v, DateTimeKind.Utc) : (DateTime?)null;
            var regTrial = Read("ts");
            // Takes the earliest known start, so removing either the file or the registry value
            // leaves the other to keep the original start; registry values hold UTC ticks as
            // strings.
            var firstStart = new[] { _s.TrialStartUtc, regTrial, tokStart, now }.Where(d => d is not null).Min()!.Value;
            // Last-seen is the latest of file, registry and the current time, and it is written
            // back to both stores.
            var lastSeen = new[] { _s.LastSeenUtc, Read("ls"), now }.Where(d => d is not null).Max()!.Value;
            bool changed = _s.TrialStartUtc != firstStart || _s.LastSeenUtc != lastSeen;
            _s.TrialStartUtc = firstStart; _s.LastSeenUtc = lastSeen;
            if (changed) Save();
            if (regTrial != firstStart) k.SetValue("ts", firstStart.Ticks.ToString());
            k.SetValue("ls", lastSeen.Ticks.ToString());
        }
        catch
        {
            var firstStart = new[] { _s.TrialStartUtc, tokStart, now }.Where(d => d is not null).Min()!.Value;
            // Saves when the start moved or the stored last-seen is missing or more than 10
            // minutes old; example: last-seen 5 minutes ago is advanced in memory but not written.
            bool changed = _s.TrialStartUtc != firstStart
                || !(_s.LastSeenUtc is { } ls && ls >= now.AddMinutes(-10));
            _s.TrialStartUtc = firstStart;
            if (!(_s.LastSeenUtc is { } l0 && l0 >= now)) _s.LastSeenUtc = now;
            if (changed) Save();
        }
    }

    /// <summary>Holt den signierten Trial-Token vom Server und übernimmt dessen Zeitstempel.</summary>
    public async Task SyncTrialAsync()
    {
        // A licensed install does not need a trial token.
        if (IsLicensed) return;
        try
        {
            var resp = await Http.PostAsJsonAsync("/api/trial", new { machineId = MachineId, version = Version, hints = TrialHints() });
            if (!resp.IsSuccessStatusCode) return;
            var j = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // The token must verify and be bound to this machine; anything else leaves the stored
            // state unchanged.
            if (!j.TryGetProperty("token", out var t) || VerifyTrial(t.GetString()) is not { } tp) return;
            _s.TrialToken = t.GetString();
            var iat = DateTimeOffset.FromUnixTimeSeconds(tp.Iat).UtcDateTime;
            // Raises last-seen to the server's issue time, so Now cannot lag behind that time.
            if (_s.LastSeenUtc is null || _s.LastSeenUtc < iat) _s.LastSeenUtc = iat;
            Save();
            // Runs again so that the token's Start can move TrialStartUtc earlier and the registry
            // copies are updated.
            EnsureTrialStart();
        }
        catch { }
    }

    // MARK: - Aktivierung / Revalidierung

    public async Task<(bool ok, string msg)> ActivateAsync(string key)
    {
        try
        {
            var resp = await Http.PostAsJsonAsync("/api/license/activate",
                new { licenseKey = key.Trim(), machineId = MachineId,
                      machineLabel = Environment.MachineName + (OperatingSystem.IsWindows() ? "" : OperatingSystem.IsMacOS() ? " (Mac)" : " (Container)"),
                      version = Version, lang = "de" });
            var j = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // Stores the token only when the request succeeded, the signature verifies and the
            // token names this machine; the key kept is the payload's K, not the text that was
            // entered.
            if (resp.IsSuccessStatusCode && j.TryGetProperty("token", out var t)
                && Verify(t.GetString()) is { } p && p.M == MachineId)
            {
                _s.LicenseToken = t.GetString();
                _s.LicenseKey = p.K;
                _s.LicenseValidatedUtc = DateTime.UtcNow;
                Save();
                return (true, "licensing.example ist aktiviert. Lizenziert für " + p.E + ".");
            }
            // Uses the server's error text when present, otherwise the status code; a body that is
            // not JSON throws and ends in the connection message below.
            return (false, j.TryGetProperty("error", out var e)
                ? (e.GetString() ?? "Aktivierung fehlgeschlagen.")
                : $"Aktivierung fehlgeschlagen (HTTP {(int)resp.StatusCode}).");
        }
        catch (Exception ex) { return (false, "Keine Verbindung zu licensing.example: " + ex.Message); }
    }

    /// <summary>null = still weiternutzen (kein User-Fehler); sonst Fehlermeldung bei ungültiger Lizenz.</summary>
    public async Task<string?> RevalidateAsync(bool force = false)
    {
        if (_s.LicenseToken is null) return null;
        var p = Payload;
        // A token bound to a different machine id, for example after a hardware change, triggers a
        // new activation with the stored key.
        if (p is not null && p.M != MachineId && _s.LicenseKey is not null)
        {
            var (ok, msg) = await ActivateAsync(_s.LicenseKey);
            return ok ? null : msg;
        }
        // Without force, no request is sent within 3 days of the last validation.
        if (!force && _s.LicenseValidatedUtc is { } last && last > DateTime.UtcNow.AddDays(-3)) return null;
        try
        {
            var resp = await Http.PostAsJsonAsync("/api/license/validate",
                new { token = _s.LicenseToken, version = Version, lang = "de" });
            var j = await resp.Content.ReadFromJsonAsync<JsonElement>();
            if (resp.IsSuccessStatusCode && j.TryGetProperty("token", out var t) && Verify(t.GetString()) is not null)
            {
                _s.LicenseToken = t.GetString();
                _s.LicenseValidatedUtc = DateTime.UtcNow;
                Save();
                return null;
            }
            int code = (int)resp.StatusCode;
            // Only 400 and 403 remove the license; other status codes and exceptions keep it,
            // leaving IsLicensed to the 60-day grace period.
            if (code == 400 || code == 403)
            {
                _s.LicenseToken = null;
                _s.LicenseValidatedUtc = null;
                Save();
                return j.TryGetProperty("error", out var e) ? e.GetString() : "Lizenz ungültig.";
            }
        }
        catch { }
        return null;
    }

    public async Task<bool> DeactivateAsync()
    {
        // The local token is cleared only after the server confirms the deactivation.
        try { var r = await Http.PostAsJsonAsync("/api/license/deactivate", new { token = _s.LicenseToken }); if (!r.IsSuccessStatusCode) return false; }
        catch { return false; }
        _s.LicenseToken = null;
        _s.LicenseValidatedUtc = null;
        Save();
        return true;
    }

    // MARK: - Kryptographie / Tokens

    static byte[]? SignedBody(string? token)
    {
        try
        {
            // Format: base64url body, a dot, then a base64url signature in fixed-length r||s form
            // rather than DER.
            var parts = (token ?? "").Split('.');
            if (parts.Length != 2) return null;
            var body = UnB64(parts[0]);
            using var ec = ECDsa.Create();
            ec.ImportFromPem(PublicKeyPem.AsSpan());
            return ec.VerifyData(body, UnB64(parts[1]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                ? body : null;
        }
        catch { return null; }
    }

    static TokenPayload? Verify(string? token)
    {
        try
        {
            return SignedBody(token) is { } b
                ? JsonSerializer.Deserialize<TokenPayload>(b, JsonOpts) : null;
        }
        catch { return null; }
    }

    static TrialPayload? VerifyTrial(string? token)
    {
        try
        {
            return SignedBody(token) is { } b
                && JsonSerializer.Deserialize<TrialPayload>(b, JsonOpts) is { Kind: "trial", Dev: not null } tp
                && string.Equals(tp.Dev, MachineId, StringComparison.OrdinalIgnoreCase) ? tp : null;
        }
        catch { return null; }
    }

    static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding; a length of 10 gets two '=' and a length of 8 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
