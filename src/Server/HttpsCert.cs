using Microsoft.AspNetCore.Builder;

namespace MultiRoomPlayer.Server;

// Placeholder until the web issue: no certificate, plain HTTP only.
internal static class HttpsCert
{
    public static bool Active => false;
    public static int Port => 0;
    public static string? AddTo(WebApplicationBuilder builder, string urls, string configDir) => null;
}
