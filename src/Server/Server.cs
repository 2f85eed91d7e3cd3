/*
 * Declares the audio contracts: IPcmSource and IAudioFile each fill a caller's buffer and return a
 * count, IAudioFile adds position, length and seeking, and IAppAudio lists apps and opens PCM
 * sources.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace MultiRoomPlayer.Server;

interface IPcmSource : IDisposable
{
    int Read(byte[] buffer);
}

/// <summary>Schnittstelle für fremde Audio-Player: endlicher 16-Bit-Strom, gestoppt wird über Dispose.</summary>
interface IAudioFile : IDisposable
{
    TimeSpan Position { get; }
    TimeSpan Length { get; }
    void Seek(TimeSpan position);
    int Read(byte[] buffer);
}

interface IAppAudio
{
    IReadOnlyList<AudioAppInfo> List();
    IPcmSource Open(string exe);
    string TitleOf(string exe);
}
