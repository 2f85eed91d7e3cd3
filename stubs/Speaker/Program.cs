// Stand-in for an AirPlay speaker (a device, not part of this repository). It runs the program's
// own AirPlayReceiver (linked from src/Server), so it speaks both paths the sender uses: AirPlay 1
// (RAOP, encrypted ANNOUNCE refused with 415) and AirPlay 2 on the same port (transient pair-setup,
// encrypted RTSP and audio, GET /info). It announces itself by mDNS under its name and writes the
// audio it receives, decoded, to a WAV file (44.1 kHz, 16 bit, stereo); OUT.json beside it holds
// the volume last set (dB), the path (AirPlay 1/2) and the sender.
//
//   Speaker --name NAME --address IP [--port N] --out FILE.wav [--airplay1] [--no-announce]
//
// --airplay1 makes it an AirPlay-1-only speaker (default port 5000 instead of 7000).
using System.Net;
using System.Text.Json;
using MultiRoomPlayer.Server;

string Arg(string name, string? fallback = null) =>
    args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback
    ?? throw new ArgumentException("fehlt: " + name);
bool airplay1 = args.Contains("--airplay1");
string name = Arg("--name", "Lautsprecher");
var address = IPAddress.Parse(Arg("--address", "0.0.0.0"));
int port = int.Parse(Arg("--port", airplay1 ? "5000" : "7000"));
string output = Path.GetFullPath(Arg("--out"));

var wav = new WavFile(output);
AirPlaySender? sender = null;
AirPlayReceiver? receiver = null;
// Written whole and then moved over the old one, so a reader never sees half a file.
void Report()
{
    lock (wav)
    {
        File.WriteAllText(output + ".tmp", JsonSerializer.Serialize(new
        {
            name, volume = receiver?.Volume, protocol = sender?.Protocol, sender = sender?.Name, bytes = wav.Bytes,
        }));
        File.Move(output + ".tmp", output + ".json", true);
    }
}
receiver = new AirPlayReceiver(name, [address], port, !airplay1, s =>
{
    sender = s;
    Console.WriteLine($"{s.Protocol} von {s.Name}");
    Report();
    return wav;
}, Console.WriteLine);
receiver.VolumeChanged += db => { Console.WriteLine($"Lautstärke {db} dB"); Report(); };
wav.Ended += Report;
if (!args.Contains("--no-announce")) receiver.Announce();
Report();
Console.WriteLine($"Lautsprecher {name} bereit auf {address}:{receiver.Port}");
var done = new ManualResetEventSlim();
AppDomain.CurrentDomain.ProcessExit += (_, _) => { receiver.Dispose(); done.Set(); };
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();
receiver.Dispose();

/// <summary>Ein WAV, an das jede Sitzung anhängt; die Längen im Kopf stimmen nach jedem Schreiben.</summary>
sealed class WavFile : IAirPlaySink
{
    private readonly FileStream _file;
    public long Bytes { get; private set; }
    public event Action? Ended;

    public WavFile(string path)
    {
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        var h = new BinaryWriter(_file);
        h.Write("RIFF"u8); h.Write(36); h.Write("WAVEfmt "u8); h.Write(16);
        h.Write((short)1); h.Write((short)2); h.Write(44100); h.Write(44100 * 4); h.Write((short)4); h.Write((short)16);
        h.Write("data"u8); h.Write(0);
        h.Flush();
    }

    public void Write(ReadOnlySpan<byte> pcm)
    {
        lock (_file)
        {
            _file.Seek(0, SeekOrigin.End);
            _file.Write(pcm);
            Bytes += pcm.Length;
            _file.Seek(4, SeekOrigin.Begin);
            _file.Write(BitConverter.GetBytes((int)(36 + Bytes)));
            _file.Seek(40, SeekOrigin.Begin);
            _file.Write(BitConverter.GetBytes((int)Bytes));
            _file.Flush();
        }
    }

    public void Title(string? title, string? artist) => Console.WriteLine($"Titel: {artist} {title}");
    public void Cover(byte[] data, string mime) => Console.WriteLine($"Cover: {mime}, {data.Length} Bytes");
    public void End() { Console.WriteLine("Sitzung beendet"); Ended?.Invoke(); }
}
