/*
 * Plain record holding one radio station's directory data: the identifier, name and stream URL
 * default to empty strings, the optional text fields stay null, and the numbers default to zero.
 */
using System.Net.Http;
using System.Net.Http.Json;
using NAudio.Wave;

namespace MultiRoomPlayer.Server;

/// <summary>Radio-Sender aus radio-browser.info.</summary>
public sealed record RadioStation
{
    public string Uuid { get; init; } = "";
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    public string? Favicon { get; init; }
    public string? Homepage { get; init; }
    public string? Country { get; init; }
    public string? CountryCode { get; init; }
    public string? Tags { get; init; }
    public string? Codec { get; init; }
    public int Bitrate { get; init; }
    public int Votes { get; init; }
}
