using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;

namespace MultiRoomPlayer.Server;

// Placeholder until the web issue.
internal sealed class PlayerHub : Hub { }

internal sealed class StateBroadcaster : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
