using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace MultiRoomPlayer.Server;

/// <summary>
/// Optionales Passwort für geteilte/öffentliche Nutzung. access.json (über SecureStore) hält den
/// Passwort-Hash und die ausgegebenen Anmelde-Tokens, damit ein Neustart niemanden abmeldet.
/// Ein Token kommt aus dem Cookie der Anmeldung oder aus einem Bearer-Header (Skripte, MCP).
/// </summary>
internal sealed class AccessGuard
{
    public const string Cookie = "mrp_auth";
    const int MaxFails = 5;                                   // Fehlversuche je Adresse, dann gesperrt
    static readonly TimeSpan LockTime = TimeSpan.FromMinutes(5);

    sealed class Data
    {
        public string? Salt { get; set; }
        public string? Hash { get; set; }
        public List<string> Tokens { get; set; } = [];
    }

    readonly string _path;
    readonly object _lock = new();
    Data _d = new();
    // Fehlversuche je Client-Adresse; nur im Speicher, ein Neustart hebt eine Sperre auf.
    readonly Dictionary<string, (int Fails, DateTime Until)> _fails = [];

    public AccessGuard(string configDir)
    {
        _path = Path.Combine(configDir, "access.json");
        try { if (SecureStore.ReadText(_path) is { } text) _d = JsonSerializer.Deserialize<Data>(text) ?? new(); }
        catch { }
        SecureStore.Resave += Save;
    }

    public bool Enabled { get { lock (_lock) return _d.Hash != null; } }

    public bool IsAllowed(HttpContext ctx)
    {
        if (!Enabled) return true;
        var token = Token(ctx);
        if (string.IsNullOrEmpty(token)) return false;
        lock (_lock) return _d.Tokens.Contains(token);
    }

    public (bool ok, string reason) Login(HttpContext ctx, string? password)
    {
        if (!Enabled) return (false, "disabled");
        string ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "";
        lock (_lock)
        {
            var f = _fails.GetValueOrDefault(ip);
            if (f.Until > DateTime.UtcNow) return (false, "locked");
            if (!Matches(password))
            {
                // The attempt that reaches the limit starts the lockout; counting starts afresh after it.
                f.Fails++;
                _fails[ip] = f.Fails >= MaxFails ? (0, DateTime.UtcNow + LockTime) : (f.Fails, DateTime.MinValue);
                Engine.Log("Anmeldung fehlgeschlagen von " + ip);
                return (false, "wrong");
            }
            _fails.Remove(ip);
        }
        IssueToken(ctx);
        return (true, "");
    }

    public void Logout(HttpContext ctx)
    {
        var token = Token(ctx);
        lock (_lock) if (token != null && _d.Tokens.Remove(token)) Save();
        ctx.Response.Cookies.Delete(Cookie);
    }

    /// <summary>
    /// Setzt das Passwort (leer = aus). Alle bisherigen Anmeldungen verfallen; wer es setzt, bleibt
    /// mit einem neuen Token angemeldet.
    /// </summary>
    public void SetPassword(HttpContext ctx, string? password)
    {
        lock (_lock)
        {
            _d.Tokens.Clear();
            if (string.IsNullOrEmpty(password)) { _d.Salt = _d.Hash = null; }
            else
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                _d.Salt = Convert.ToBase64String(salt);
                _d.Hash = Convert.ToBase64String(Derive(password, salt));
            }
        }
        Save();
        if (Enabled) IssueToken(ctx); else ctx.Response.Cookies.Delete(Cookie);
        Engine.Log(Enabled ? "Passwort gesetzt" : "Passwort entfernt");
    }

    static string? Token(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : ctx.Request.Cookies[Cookie];
    }

    static byte[] Derive(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32);

    bool Matches(string? password)
        => password != null && _d.Salt != null && _d.Hash != null
           && CryptographicOperations.FixedTimeEquals(Derive(password, Convert.FromBase64String(_d.Salt)), Convert.FromBase64String(_d.Hash));

    void IssueToken(HttpContext ctx)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (_lock)
        {
            _d.Tokens.Add(token);
            // Old logins beyond the newest 50 fall away, so the file cannot grow without end.
            if (_d.Tokens.Count > 50) _d.Tokens.RemoveRange(0, _d.Tokens.Count - 50);
        }
        Save();
        ctx.Response.Cookies.Append(Cookie, token, new CookieOptions
        {
            HttpOnly = true, SameSite = SameSiteMode.Strict, Secure = ctx.Request.IsHttps,
            Expires = DateTimeOffset.UtcNow.AddYears(1), Path = "/",
        });
    }

    void Save()
    {
        lock (_lock)
            try { SecureStore.WriteText(_path, JsonSerializer.Serialize(_d, new JsonSerializerOptions { WriteIndented = true })); }
            catch { }
    }
}

internal sealed record LoginInput(string? Password);

internal sealed record FeedbackInput(string? Kind, string? Message, string? Email, bool? Diagnostics, string? Lang);
