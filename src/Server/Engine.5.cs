namespace MultiRoomPlayer.Server;

// Placeholder until the licence issue: only what the build and the start need.
internal sealed partial class Engine
{
    object LicenseInfo() => new { state = _lic.State.ToString() };
    public Task CheckLicense() => Task.CompletedTask;
    public Task<(bool ok, string message)> ActivateLicense(string key) => throw new NotImplementedException();
    public Task<bool> DeactivateLicense() => throw new NotImplementedException();
    public string? ExportBackup() => throw new NotImplementedException();
    public string? RestoreBackup(string json) => throw new NotImplementedException();
    public string Diagnostics() => throw new NotImplementedException();
    public Task<(bool ok, string message)> SendFeedback(string? kind, string? message, string? email, bool? diagnostics, string? lang) => throw new NotImplementedException();
}
