using Microsoft.AspNetCore.Http;

namespace MultiRoomPlayer.Server;

// Placeholder until the web issue: no password, everything allowed.
internal sealed class AccessGuard
{
    public AccessGuard(string configDir) { }
    public bool Enabled => false;
    public bool IsAllowed(HttpContext ctx) => true;
    public (bool ok, string reason) Login(HttpContext ctx, string? password) => (false, "disabled");
    public void Logout(HttpContext ctx) { }
}

internal sealed record LoginInput(string? Password);

internal sealed record FeedbackInput(string? Kind, string? Message, string? Email, bool? Diagnostics, string? Lang);
