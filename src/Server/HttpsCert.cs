using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace MultiRoomPlayer.Server;

/// <summary>
/// HTTPS neben HTTP, sobald im Konfigurationsordner ein Zertifikat liegt: https.pfx (ohne
/// Kennwort) oder https.crt mit https.key (PEM). Ohne Zertifikat bleibt alles beim Alten.
/// Der HTTPS-Port ist der HTTP-Port + 1 (6767 → 6768).
/// </summary>
internal static class HttpsCert
{
    public static bool Active { get; private set; }
    public static int Port { get; private set; }

    /// <summary>Returns the listen URLs (the plain ones plus HTTPS), or null when no certificate is set up.</summary>
    public static string? AddTo(WebApplicationBuilder builder, string urls, string configDir)
    {
        Active = false; Port = 0;
        var cert = Load(configDir);
        if (cert == null) return null;
        var https = urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            .Select(u => u.Replace("*", "0.0.0.0").Replace("+", "0.0.0.0"))
            .Select(u => Uri.TryCreate(u, UriKind.Absolute, out var x) ? x : null).Where(x => x != null)
            // With port 0 (any free port) a free port is picked now, so Port names the real one.
            .Select(x => $"https://{x!.Host}:{(x.Port == 0 ? FreePort() : x.Port + 1)}").Distinct().ToList();
        if (https.Count == 0) return null;
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
        Active = true;
        Port = new Uri(https[0]).Port;
        Engine.Log("HTTPS aktiv: " + string.Join(", ", https));
        return string.Join(';', [urls, .. https]);
    }

    static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start(); int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    static X509Certificate2? Load(string dir)
    {
        string pfx = Path.Combine(dir, "https.pfx"), crt = Path.Combine(dir, "https.crt"), key = Path.Combine(dir, "https.key");
        try
        {
            if (File.Exists(pfx)) return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
            if (File.Exists(crt) && File.Exists(key))
            {
                // Reloaded as PKCS#12, since a key taken straight from PEM is ephemeral and SslStream refuses it on some systems.
                using var pem = X509Certificate2.CreateFromPemFile(crt, key);
                return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
            }
        }
        catch (Exception e) { Engine.Log("HTTPS-Zertifikat nicht lesbar: " + e.Message); }
        return null;
    }
}
