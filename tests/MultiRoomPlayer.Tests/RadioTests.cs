using System.Net;
using System.Text.Json;
using MultiRoomPlayer.Server;
using RadioDirectory;
using Xunit;

namespace MultiRoomPlayer.Tests;

/// <summary>Internet radio against the directory stand-in: search, icons, playing stations, favourites.</summary>
public class RadioTests
{
    const string Pop = "5a0f0c1e-7d41-4b8e-9f0a-000000000001", Jazz = "5a0f0c1e-7d41-4b8e-9f0a-000000000002",
        Oldies = "5a0f0c1e-7d41-4b8e-9f0a-000000000003", Kaputt = "5a0f0c1e-7d41-4b8e-9f0a-000000000004";

    /// <summary>The directory stand-in on 127.0.0.5 and a server whose MRP_RADIO_DIRECTORY points at it.</summary>
    static async Task<(DirectoryServer Dir, RunningServer Server)> Start()
    {
        var dir = await DirectoryServer.Start("127.0.0.5");
        Environment.SetEnvironmentVariable("MRP_RADIO_DIRECTORY", dir.BaseUrl);
        return (dir, await RunningServer.Start());
    }

    static async Task<List<string?>> Names(RunningServer s, string query)
        => (await s.Get("/api/radio/search?" + query)).EnumerateArray().Select(x => x.GetProperty("name").GetString()).ToList();

    [Fact]
    public async Task SearchFindsStationsByNameCountryAndTag()
    {
        var (dir, s) = await Start();
        await using var _ = dir; await using var __ = s;
        var pop = (await s.Get("/api/radio/search?q=stand-in pop")).EnumerateArray().Single();
        Assert.Equal(Pop, pop.GetProperty("uuid").GetString());
        Assert.Equal(dir.StreamUrl + "/" + Pop, pop.GetProperty("url").GetString());
        Assert.Equal("DE", pop.GetProperty("countryCode").GetString());
        Assert.Equal(128, pop.GetProperty("bitrate").GetInt32());
        Assert.Equal(["Stand-in Jazz"], await Names(s, "country=Austria"));
        // Sorted by votes, most first.
        Assert.Equal(["Stand-in Pop", "Stand-in Oldies"], await Names(s, "tag=pop"));
        Assert.Equal(["Stand-in Oldies"], await Names(s, "tag=pop&country=France"));
        Assert.Empty(await Names(s, "q=gibtsnicht"));
    }

    [Fact]
    public async Task IconIsTheStationsImageOrNotFound()
    {
        var (dir, s) = await Start();
        await using var _ = dir; await using var __ = s;
        var icon = await s.Http.GetAsync("/api/radio/icon/" + Pop);
        Assert.Equal("image/png", icon.Content.Headers.ContentType?.MediaType);
        Assert.Equal("PNG"u8.ToArray(), (await icon.Content.ReadAsByteArrayAsync())[1..4]);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/api/radio/icon/" + Oldies)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/api/radio/icon/" + Kaputt)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Http.GetAsync("/api/radio/icon/unbekannt")).StatusCode);
    }
}
