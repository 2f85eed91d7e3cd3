/*
 * Sets up and drives one audio stream to a network speaker. Start negotiates over RTSP. For
 * AirPlay 2 that is transient pairing, a session SETUP and an audio SETUP as binary plists; the
 * legacy path uses ANNOUNCE with SDP and a Transport-header SETUP. Either path ends with RECORD
 * and a volume SET_PARAMETER. Background threads answer timing requests, resend packets from a
 * 1024-slot history, and post feedback or stats. The caller first anchors the stream with Anchor
 * or AnchorTo, then calls Send for each packet of PCM. Send maps an RTP position to clock time
 * with a sync packet about once a second, then encodes, encrypts and sends the audio; _seq,
 * _rtpTime and _history are shared between that send path and the control thread.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Text;

namespace MultiRoomPlayer.AirPlay;

/// <summary>
/// Streams ALAC audio to an AirPlay receiver. AirPlay 2 pairs with HomeKit
/// pair-setup "transient"; all RTSP traffic after pairing is ChaCha20-Poly1305
/// encrypted, and so is the audio. Timing is PTP for devices that use it
/// (see UsePtp), NTP otherwise. AirPlay 1 (ANNOUNCE/RSA) uses NTP and an
/// RSA-wrapped AES key, or cleartext when the device refuses encryption.
/// Data sockets are plain UDP.
/// </summary>
internal sealed class RaopSession : IDisposable
{
    /// <summary>
    /// RTP timestamps advance one per audio frame at this rate, so one packet of 352 frames covers
    /// about 8 ms.
    /// </summary>
    public const int SampleRate = 44100;
    public const int FramesPerPacket = 352;

    // Default device latency in frames (1.5 s).
    public const int DefaultLatency = 66150;

    /// <summary>
    /// Control connection for every request of the session; after PairTransient it carries
    /// encrypted traffic.
    /// </summary>
    private readonly RtspConnection _rtsp;
    /// <summary>
    /// Request target for all session requests: a random numeric path on the local address, built
    /// in the constructor.
    /// </summary>
    private readonly string _uri;
    /// <summary>
    /// Both endpoints are filled from the SETUP replies, so Start must complete before Send is
    /// called.
    /// </summary>
    private IPEndPoint _audioEp = null!;
    private IPEndPoint _controlEp = null!;
    /// <summary>
    /// Device PTP address registered with PtpClock; Dispose removes it again.
    /// </summary>
    private IPAddress? _ptpPeer;
    /// <summary>
    /// Records that this session took a reference on the shared PtpClock, so that Dispose releases
    /// it exactly once.
    /// </summary>
    private bool _ptpAcquired;

    // AirPort public RSA key (SubjectPublicKeyInfo, base64), wraps the AES key.
    private const string AirPortPublicKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA59dE8qLieItsH1WgjrcFRKj6eUWqi+bGLOX1HL3U3GhC/j0Qg90u3sG/1CUtwC5vOYvfDmFI6oSFXi5ELabWJmT2dKHzBJKa3k9ok+8t9ucRqMd6DZHJ2YCCLlDRKSKv6kDqnw4UwPdpOMXziC/AMj3Z/lUVX1G7WSHCAWKf1zNS1eLvqr+boEjXuBOitnZ/bDzPHrTOZz0Dew0uowxf/+sG+NCK3eQJVxqcaJ/vEHKIVd2M+5qL71yJQ+87X6oV3eaYvt3zWZYD6z5vYTcrtij2VZ9Zmni/UAaHqn9JdsBWLUEpVviYnhimNVvYFZeCXg/IdTQ+x4IRdiXNv5hEewIDAQAB";

    /// <summary>
    /// Bound to any free port; used only for sending audio.
    /// </summary>
    private readonly UdpClient _audio = new(0);
    private readonly UdpClient _control = UdpPorts.Open();
    private readonly UdpClient _timing = UdpPorts.Open();

    /// <summary>
    /// Random starting values: GetInt32 excludes its upper bound, so SSRC and RTP time stay below
    /// 2^31 and the sequence number below 65535.
    /// </summary>
    private readonly uint _ssrc = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
    private ushort _seq = (ushort)RandomNumberGenerator.GetInt32(ushort.MaxValue);
    private uint _rtpTime = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
    private bool _firstPacket = true;
    private bool _firstSync = true;
    /// <summary>
    /// Legacy-only AES key and IV; the key goes to the device RSA-wrapped in the SDP.
    /// </summary>
    private readonly byte[] _aesKey = RandomNumberGenerator.GetBytes(16);
    private readonly byte[] _aesIv = RandomNumberGenerator.GetBytes(16);
    /// <summary>
    /// Set by PairTransient before the session SETUP, whose reply may open the EventChannel that
    /// receives it.
    /// </summary>
    private byte[] _sharedSecret = Array.Empty<byte>(); // SRP session key (event-channel HKDF salt)
    /// <summary>
    /// Sent to the device as "shk" in the audio SETUP, and it also keys _audioCipher, so both sides
    /// hold the same key.
    /// </summary>
    private readonly byte[] _audioKey = RandomNumberGenerator.GetBytes(32);
    private Aes? _aes; // null => AirPlay 2 or cleartext AirPlay 1

    /// <summary>
    /// Clamped by the constructor to 11025..88200 frames, which is 0.25 s to 2 s at 44100 Hz.
    /// </summary>
    public int Latency { get; }                   // device buffer depth, default 1.5 s

    // Shared monotonic clock: a wall-clock base taken once at start plus a
    // stopwatch, so all timing and sync packets share one monotonic clock.
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Both bases are static: every session in the process shares one clock, which is what lets
    /// AnchorTo compare the timelines of two sessions.
    /// </summary>
    private static readonly ulong _ntpBase = ToNtp(DateTime.UtcNow);
    /// <summary>
    /// DateTime ticks are 100 ns, hence the factor 100 to get nanoseconds.
    /// </summary>
    private static readonly ulong _ptpBase = (ulong)((DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100); // nanoseconds since unix epoch

    /// <summary>
    /// True only when UsePtp selects PTP and PtpClock.Acquire succeeds.
    /// </summary>
    public bool Ptp { get; private set; }
    public bool Legacy { get; }
    /// <summary>
    /// Created only when the session SETUP reply carries a positive eventPort.
    /// </summary>
    private EventChannel? _events;

    // AirPlay 2 audio is ChaCha20-Poly1305 encrypted; the nonce is a 64-bit
    // packet counter.
    private ulong _audioNonce;
    private readonly ChaCha20Poly1305 _audioCipher;

    // Anchor of this stream's timeline: the clock time at which _anchorRtp is
    // due. Streams of a room are aligned with AnchorTo.
    private double _anchorTime = -1;
    private uint _anchorRtp;
    /// <summary>
    /// Clock time of the last sync packet; -1 forces a sync on the next Send.
    /// </summary>
    private double _lastSync = -1;

    /// <summary>
    /// Unix-epoch nanoseconds: the start base plus elapsed stopwatch ticks times 100.
    /// </summary>
    internal static ulong PtpNow() => _ptpBase + (ulong)(_clock.Elapsed.Ticks * 100);

    // Environment variable selecting PTP: off/ntp, on/all, or (default) Sonos devices only.
    public const string PtpVariable = "MULTIROOMPLAYER_AIRPLAY_PTP";
    /// <summary>
    /// DeviceInfo is looked up on port 7000 with this host, independent of the RTSP port.
    /// </summary>
    public string Host { get; }
    /// <summary>
    /// Diagnostic counters; only the first three feedback failures are logged.
    /// </summary>
    private int _feedbackErrors, _resendRequests, _controlIn;
    private long _sent;
    private int _timingCount;
    private ushort _firstSeq;
    /// <summary>
    /// Ring of sent packets indexed by seq % 1024. Since 65536 is a multiple of 1024, sequence
    /// wrap-around keeps each slot consistent.
    /// </summary>
    private readonly byte[][] _history = new byte[1024][];
    private readonly Action<string> _log;
    /// <summary>
    /// Cancelled by Dispose to end every background thread.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public RaopSession(string host, Action<string>? log = null, int port = 7000,
        bool legacy = false, int latency = DefaultLatency)
    {
        // For example, 200000 becomes 88200 and 5000 becomes 11025.
        Latency = Math.Clamp(latency, 11025, 88200);
        _log = log ?? (_ => { });
        Host = host;
        Legacy = legacy;
        _rtsp = new RtspConnection(host, port);
        _audioCipher = new ChaCha20Poly1305(_audioKey);
        _uri = $"rtsp://{_rtsp.LocalAddress}/{RandomNumberGenerator.GetInt32(int.MaxValue)}";
    }

    /// <summary>
    /// NTP 32.32 fixed point: whole seconds since 1900 in the high word and the fraction times 2^32
    /// in the low word, so a fraction of 0.5 s becomes 0x80000000.
    /// </summary>
    private static ulong ToNtp(DateTime utc)
    {
        var span = utc - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var sec = (ulong)span.TotalSeconds;
        var frac = (ulong)((span.TotalSeconds - sec) * 4294967296.0);
        return (sec << 32) | frac;
    }

    /// NTP wall time: a base from UTC at start plus monotonic elapsed, so all
    /// timing/sync packets share one monotonic clock.
    private ulong NtpNow()
    {
        // Elapsed seconds are converted to the same 32.32 format and added to the base, so the
        // result never goes backwards.
        double t = _clock.Elapsed.TotalSeconds;
        return _ntpBase + (ulong)(t * 4294967296.0);
    }

    /// <summary>
    /// The order matters. Pairing comes first because it encrypts all later requests. The timing
    /// and control threads start before SETUP advertises their ports. The PTP decision is made
    /// before the session SETUP because it selects that request's timing fields.
    /// </summary>
    public void Start(double volumePercent)
    {
        if (Legacy) { StartLegacy(volumePercent); return; }

        // Besides encrypting the connection, this sets _sharedSecret, which the event channel
        // below needs.
        PairTransient();
        _log("Gekoppelt (transient), Verbindung verschlüsselt");

        new Thread(TimingLoop) { IsBackground = true, Name = "AirPlay-Timing" }.Start();
        new Thread(ControlLoop) { IsBackground = true, Name = "AirPlay-Control" }.Start();
        int controlPort = ((IPEndPoint)_control.Client.LocalEndPoint!).Port;
        int timingPort = ((IPEndPoint)_timing.Client.LocalEndPoint!).Port;
        // Random MAC whose first octet 02 marks a locally administered unicast address; it serves
        // as both deviceID and macAddress.
        var mac = "02:" + string.Join(":", RandomNumberGenerator.GetBytes(5).Select(b => b.ToString("X2")));

        if (UsePtp(DeviceInfo.Get(Host, 7000)))
        {
            // PtpClock is process-wide; only the first session sets its log.
            if (PtpClock.Log == null)
                PtpClock.Log = _log;
            // When Acquire fails, Ptp stays false and the NTP timing fields are sent instead.
            if (PtpClock.Acquire())
            {
                _ptpAcquired = true;
                Ptp = true;
            }
            else
            {
                _log("PTP nicht möglich (" + PtpClock.Error + ") - versuche NTP; dieser Lautsprecher bleibt damit vermutlich stumm");
            }
        }

        var setup = new Dictionary<string, object>
        {
            ["deviceID"] = mac,
            ["macAddress"] = mac,
            ["sessionUUID"] = Guid.NewGuid().ToString().ToUpperInvariant(),
            ["isMultiSelectAirPlay"] = true,
            ["groupContainsGroupLeader"] = false,
            // Keep model/name distinct from the device this app discovers: a real
            // device with a colliding virtual id otherwise stops rendering
            // identical stream announcements.
            ["model"] = "iPhone14,3",
            ["name"] = "MultiRoomPlayer",
            ["osBuildVersion"] = "20F66",
            ["osName"] = "iPhone OS",
            ["osVersion"] = "16.5",
            ["senderSupportsRelay"] = false,
            ["sourceVersion"] = "690.7.1",
            ["statsCollectionEnabled"] = false,
        };
        if (Ptp)
        {
            // IEEE1588 timingPeerInfo: this sender's shared PTP clock.
            var peerInfo = new Dictionary<string, object>
            {
                ["ID"] = PtpClock.ClockUuid,
                ["DeviceType"] = 0,
                ["ClockID"] = (long)PtpClock.ClockId,
                ["SupportsClockPortMatchingOverride"] = false,
                ["Addresses"] = new List<object> { _rtsp.LocalAddress.ToString() },
            };
            setup["timingProtocol"] = "PTP";
            setup["groupUUID"] = Guid.NewGuid().ToString().ToUpperInvariant();
            setup["timingPeerInfo"] = peerInfo;
            // The peer list gets its own copy of the dictionary instead of the same instance.
            setup["timingPeerList"] = new List<object> { new Dictionary<string, object>(peerInfo) };
        }
        else
        {
            setup["timingPort"] = timingPort;
            setup["timingProtocol"] = "NTP";
        }

        var sessionResponse = _rtsp.Request("SETUP", _uri, BPlist.Write(setup), "application/x-apple-binary-plist");
        var sessionReply = BPlist.Read(Expect(sessionResponse, "SETUP (Sitzung)").Body) as Dictionary<string, object>;
        _log($"SETUP (Sitzung) Antwort: {Describe(sessionReply)}");

        // Plist integers arrive as long; a missing, non-integer or zero eventPort means no event
        // channel.
        if (sessionReply?.GetValueOrDefault("eventPort") is long ep and > 0)
            _events = new EventChannel(_rtsp.RemoteAddress, (int)ep, _sharedSecret, _log);

        if (Ptp)
        {
            // The device's own PTP address (first IPv4 in its timingPeerInfo).
            var peerAddresses = (sessionReply?.GetValueOrDefault("timingPeerInfo") as Dictionary<string, object>)
                ?.GetValueOrDefault("Addresses") as List<object>;
            // Takes the first address that parses as IPv4 after dropping any '%' zone suffix, e.g.
            // "fe80::1%en0" parses but is skipped as IPv6. Without one, the RTSP peer address is
            // used.
            _ptpPeer = peerAddresses?.OfType<string>()
                .Select(a => IPAddress.TryParse(a.Split('%')[0], out var ip) ? ip : null)
                .FirstOrDefault(ip => ip?.AddressFamily == AddressFamily.InterNetwork)
                ?? _rtsp.RemoteAddress;
            PtpClock.AddPeer(_ptpPeer);
            _log($"PTP: Master für {_ptpPeer} (Uhr {PtpClock.ClockId:X16})");
            // In PTP mode RECORD is sent here, before SETPEERS and the audio SETUP; the NTP path
            // sends it after the audio SETUP.
            Record();
            Expect(_rtsp.Request("SETPEERS", _uri, BPlist.Write(new List<object>
            {
                _ptpPeer!.ToString(),
                _rtsp.LocalAddress.ToString(),
            }), "/peer-list-changed"), "SETPEERS");
        }

        const int compressionTypeUncompressed = 0x00040000;
        const int ct = 2;                   // RTP payload ALAC encrypted with ChaCha20-Poly1305
        var audioRequest = new Dictionary<string, object>
        {
            ["streams"] = new List<object>
            {
                new Dictionary<string, object>
                {
                    ["audioFormat"] = compressionTypeUncompressed,
                    ["audioMode"] = "default",
                    ["controlPort"] = controlPort,
                    ["ct"] = ct,
                    ["isMedia"] = true,
                    ["latencyMax"] = 88200,
                    ["latencyMin"] = 11025,
                    ["shk"] = _audioKey,
                    ["spf"] = FramesPerPacket,
                    ["sr"] = SampleRate,
                    ["type"] = 96,
                    ["supportsDynamicStreamID"] = false,
                    ["streamConnectionID"] = (long)_ssrc,
                },
            },
        };
        var audioResponse = _rtsp.Request("SETUP", _uri, BPlist.Write(audioRequest), "application/x-apple-binary-plist");
        var audioReply = BPlist.Read(Expect(audioResponse, "SETUP (Audio)").Body) as Dictionary<string, object>;
        _log($"SETUP (Audio) Antwort: {Describe(audioReply)}");

        // The audio SETUP must return at least one stream description, otherwise Start fails.
        var stream = (audioReply?.GetValueOrDefault("streams") as List<object>)?.FirstOrDefault()
            as Dictionary<string, object>
            ?? throw new IOException("SETUP (Audio): keine Stream-Angaben");
        // Ports are unboxed from long and then narrowed to int. A missing dataPort or controlPort
        // key throws.
        _audioEp = new IPEndPoint(_rtsp.RemoteAddress, (int)(long)stream["dataPort"]);
        _controlEp = new IPEndPoint(_rtsp.RemoteAddress, (int)(long)stream["controlPort"]);
        _log($"SETUP: Audio {_audioEp.Port}, Control {_controlEp.Port}");

        if (!Ptp)
            Record();

        SetVolume(volumePercent);

        // Feedback keeps the session alive; logging its status keeps errors
        // out of hiding.
        new Thread(() =>
        {
            int beats = 0;
            // WaitOne returns true once _cts is cancelled, which ends the loop; otherwise it ticks
            // every 2 s.
            while (!_cts.Token.WaitHandle.WaitOne(2000))
            {
                try
                {
                    var fb = _rtsp.Request("POST", "/feedback");
                    // The counter only grows on failures, and logging stops after the third.
                    if (fb.Status != 200 && _feedbackErrors++ < 3)
                        _log($"feedback: {fb.Status} {fb.StatusText}");
                }
                catch (Exception e)
                {
                    if (_feedbackErrors++ < 3) _log($"feedback: {e.Message}");
                }
                // Every fifth beat, which is about every 10 s.
                if (++beats % 5 == 0)
                    _log($"Pakete {_sent}, Zeitabfragen {_timingCount}, Nachforderungen {_resendRequests}, Control-Pakete vom Gerät {_controlIn}"
                        + (_ptpPeer != null ? ", PTP vom Gerät: " + PtpClock.Stats(_ptpPeer) : ""));
            }
        }) { IsBackground = true, Name = "AirPlay-Feedback" }.Start();
    }

    /// <summary>
    /// RTP-Info tells the device the sequence number and RTP time at which the stream starts.
    /// </summary>
    private void Record()
    {
        _firstSeq = _seq;
        Expect(_rtsp.Request("RECORD", _uri, null, null, new Dictionary<string, string>
        {
            ["Range"] = "npt=0-",
            ["RTP-Info"] = $"seq={_seq};rtptime={_rtpTime}",
        }), "RECORD");
    }

    // PTP only for devices announcing PTP support (feature bit 41); the
    // environment variable PtpVariable decides which of them use it.
    private static bool UsePtp(DeviceInfo? info)
    {
        // Devices without DeviceInfo, or without feature bit 41, always use NTP.
        if (info == null || (info.Features & (1UL << 41)) == 0)
            return false;
        // The value is trimmed and lowercased, so " ON " means on. Any unrecognised value falls to
        // the default case, which decides only by the manufacturer string, exactly as when the
        // variable is unset.
        return (Environment.GetEnvironmentVariable(PtpVariable) ?? "sonos").Trim().ToLowerInvariant() switch
        {
            "off" or "ntp" or "false" or "no" or "0" => false,
            "all" or "on" or "true" or "1" => true,
            _ => info.Manufacturer?.Contains("sonos", StringComparison.OrdinalIgnoreCase) ?? false,
        };
    }

    private void StartLegacy(double volumePercent)
    {
        new Thread(TimingLoop) { IsBackground = true, Name = "AirPlay-Timing" }.Start();
        new Thread(ControlLoop) { IsBackground = true, Name = "AirPlay-Control" }.Start();
        int controlPort = ((IPEndPoint)_control.Client.LocalEndPoint!).Port;
        int timingPort = ((IPEndPoint)_timing.Client.LocalEndPoint!).Port;

        // OPTIONS first; its response is not needed.
        try { _rtsp.Request("OPTIONS", "*"); } catch { /* response irrelevant */ }

        string sessionId = ((uint)RandomNumberGenerator.GetInt32(int.MaxValue)).ToString();
        // Builds the SDP offer; the fmtp line carries FramesPerPacket and SampleRate. With
        // encrypted set, it appends the RSA-OAEP-SHA1-wrapped AES key and the IV, both base64
        // without '=' padding.
        string OfferSdp(bool encrypted)
        {
            string sdp = "v=0\r\n" +
                $"o=iTunes {sessionId} 0 IN IP4 {_rtsp.LocalAddress}\r\n" +
                "s=iTunes\r\n" +
                $"c=IN IP4 {_rtsp.RemoteAddress}\r\n" +
                "t=0 0\r\nm=audio 0 RTP/AVP 96\r\na=rtpmap:96 AppleLossless\r\n" +
                $"a=fmtp:96 {FramesPerPacket} 0 16 40 10 14 2 255 0 0 {SampleRate}\r\n";
            if (encrypted)
            {
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(AirPortPublicKey), out _);
                var wrapped = rsa.Encrypt(_aesKey, RSAEncryptionPadding.OaepSHA1);
                sdp += $"a=rsaaeskey:{Convert.ToBase64String(wrapped).TrimEnd('=')}\r\n" +
                    $"a=aesiv:{Convert.ToBase64String(_aesIv).TrimEnd('=')}\r\n";
            }
            return sdp;
        }

        // Try encrypted, fall back to cleartext when the device answers 415.
        string plainSdp = OfferSdp(false);
        // _aes exists from the encrypted ANNOUNCE on. If the device answers 415 it is disposed and
        // set to null, so SendAudio leaves packets in cleartext.
        _aes = Aes.Create();
        _aes.Key = _aesKey;
        var announce = _rtsp.Request("ANNOUNCE", _uri, Encoding.ASCII.GetBytes(OfferSdp(true)),
            "application/sdp");
        if (announce.Status == 415 && _aes != null)
        {
            _aes.Dispose();
            _aes = null;
            announce = _rtsp.Request("ANNOUNCE", _uri, Encoding.ASCII.GetBytes(plainSdp), "application/sdp");
            _log("AirPlay 1: unverschlüsselt");
        }
        // Any non-200 answer, including one to the cleartext retry, aborts Start.
        Expect(announce, "ANNOUNCE");

        var setup = Expect(_rtsp.Request("SETUP", _uri, null, null, new Dictionary<string, string>
        {
            ["Transport"] = $"RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port={controlPort};timing_port={timingPort}",
        }), "SETUP");
        // Keeps the session id without parameters, e.g. "ABC;timeout=60" becomes "ABC".
        _rtsp.Session = setup.Header("Session")?.Split(';')[0].Trim();
        string transport = setup.Header("Transport") ?? throw new IOException("SETUP: keine Transport-Angaben");
        // Reads one integer from the Transport reply. For
        // "RTP/AVP/UDP;unicast;server_port=6000;control_port=6001", Key("server_port") gives 6000;
        // a missing key gives 0.
        int Key(string key) => transport.Split(';').Select(p => p.Trim().Split('='))
            .Where(kv => kv.Length == 2 && kv[0] == key).Select(kv => int.Parse(kv[1])).FirstOrDefault();
        _audioEp = new IPEndPoint(_rtsp.RemoteAddress, Key("server_port"));
        _controlEp = new IPEndPoint(_rtsp.RemoteAddress, Key("control_port"));
        _log($"AirPlay 1 SETUP: Audio {_audioEp.Port}, Control {_controlEp.Port}, Sitzung {_rtsp.Session}");

        // Same RECORD as Record(), sent inline for the legacy path.
        _firstSeq = _seq;
        Expect(_rtsp.Request("RECORD", _uri, null, null, new Dictionary<string, string>
        {
            ["Range"] = "npt=0-",
            ["RTP-Info"] = $"seq={_seq};rtptime={_rtpTime}",
        }), "RECORD");

        SetVolume(volumePercent);
        // The legacy path sends no feedback requests; this thread only logs stats every 10 s.
        new Thread(() =>
        {
            while (!_cts.Token.WaitHandle.WaitOne(10000))
                _log($"Pakete {_sent}, Zeitabfragen {_timingCount}, Nachforderungen {_resendRequests}, Control-Pakete vom Gerät {_controlIn}");
        }) { IsBackground = true, Name = "AirPlay-Stats" }.Start();
    }

    /// <summary>
    /// Log formatting for plist replies: byte arrays show only their length, and strings are cut at
    /// 60 characters.
    /// </summary>
    internal static string Describe(object? o, int depth = 0) => o switch
    {
        null => "null",
        Dictionary<string, object> d => "{" + string.Join(", ", d.Select(kv => $"{kv.Key}={Describe(kv.Value, depth + 1)}")) + "}",
        List<object> l => "[" + string.Join(", ", l.Select(x => Describe(x, depth + 1))) + "]",
        byte[] b => $"<{b.Length} Bytes>",
        string s => s.Length > 60 ? s[..60] + "…" : s,
        _ => o.ToString() ?? "",
    };

    /// <summary>
    /// Turns any non-200 response into an IOException naming the step.
    /// </summary>
    private static RtspResponse Expect(RtspResponse r, string what)
    {
        if (r.Status != 200)
            throw new IOException($"{what} abgelehnt: {r.Status} {r.StatusText}");
        return r;
    }

    /// HAP pair-setup with a transient setup code, 3939. Leaves both sides
    /// with a ChaCha20-Poly1305 context.
    private void PairTransient()
    {
        // Sent on every pair-setup request.
        var hap = new Dictionary<string, string> { ["X-Apple-HKP"] = "4" };

        var body = Tlv8.Encode((Tlv8.Method, new byte[] { 0 }), (Tlv8.State, new byte[] { 1 }), (Tlv8.Flags, new byte[] { 0x10 }));
        var m1 = Tlv8.Decode(Expect(_rtsp.Request("POST", "/pair-setup", body, "application/octet-stream", hap), "pair-setup M1").Body);
        // A device error TLV in the M2 reply aborts pairing.
        if (m1.TryGetValue(Tlv8.Error, out var e1)) throw new IOException($"pair-setup M2 Fehler {e1[0]}");

        var srp = new SrpClient("Pair-Setup", "3939");

        // HKDF-SHA512 over the SRP session key with salt "Control-Salt"; the info string selects
        // the direction, and the 32-byte output fits ChaCha20-Poly1305.
        byte[] Key(string info) => HKDF.DeriveKey(HashAlgorithmName.SHA512, srp.SessionKey, 32,
            Encoding.ASCII.GetBytes("Control-Salt"), Encoding.ASCII.GetBytes(info));

        // Takes the device salt and public key; PublicA, ClientProof and SessionKey are read only
        // after this call.
        srp.Process(m1[Tlv8.Salt], m1[Tlv8.PublicKey]);
        var body2 = Tlv8.Encode((Tlv8.State, new byte[] { 3 }), (Tlv8.PublicKey, srp.PublicA), (Tlv8.Proof, srp.ClientProof));
        var m3 = Tlv8.Decode(Expect(_rtsp.Request("POST", "/pair-setup", body2, "application/octet-stream", hap), "pair-setup M3").Body);
        if (m3.TryGetValue(Tlv8.Error, out var e3)) throw new IOException($"Pairing abgelehnt (Fehler {e3[0]})");

        _sharedSecret = srp.SessionKey;
        // The write key encrypts requests and the read key decrypts responses.
        _rtsp.EnableEncryption(Key("Control-Write-Encryption-Key"), Key("Control-Read-Encryption-Key"));
    }

    public void SetVolume(double percent)
    {
        const double MinDb = -30, MaxDb = 0;
        // Linear in dB from -30 dB at 1% to 0 dB at 100%; 0% or less sends -144, i.e. mute. For
        // example 50% gives -15.000000, and 150% is clamped to 0.
        double db = percent <= 0 ? -144 : MinDb + (MaxDb - MinDb) * Math.Clamp(percent, 0, 100) / 100.0;
        _rtsp.Request("SET_PARAMETER", _uri,
            Encoding.ASCII.GetBytes("volume: " + db.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "\r\n"),
            "text/parameters");
    }

    // External ---------------------------------------------------------------
    // A stream is a continuous timeline: sync packets map an RTP position to
    // the clock time it belongs to, and the device renders it its declared
    // latency later.

    internal double Now => _clock.Elapsed.TotalSeconds;
    // Priming lead: a third of the device latency, at most 250 ms.
    internal double Lead => Math.Min(0.25, Latency / (double)SampleRate / 3);
    /// <summary>
    /// Clock time at which the next packet should go out: the anchor time plus the frames since the
    /// anchor, minus Lead. E.g. anchored at 10 s, 44100 frames later with a 0.25 s lead gives
    /// 10.75. The uint subtraction stays correct across RTP wrap-around.
    /// </summary>
    internal double NextDue => _anchorTime + (_rtpTime - _anchorRtp) / (double)SampleRate - Lead;
    /// <summary>
    /// Re-anchor when the stream was never anchored or has fallen more than 0.3 s behind its
    /// schedule.
    /// </summary>
    internal bool NeedsAnchor => _anchorTime < 0 || NextDue < Now - 0.3;

    /// Re-anchors onto another stream's timeline at this one's current RTP
    /// position, so a room's streams stay aligned.
    internal void AnchorTo(RaopSession other)
    {
        // otherNow is the clock time of the other stream's next frame. If that lies 0.1 s after
        // now, 4410 frames are skipped so both streams' next frames share one time; if the other
        // is behind, nothing is skipped.
        double otherNow = other._anchorTime + (other._rtpTime - other._anchorRtp) / (double)SampleRate;
        _anchorTime = Now;
        _anchorRtp = _rtpTime;
        long ahead = (long)Math.Round(Math.Max(0, otherNow - _anchorTime) * SampleRate);
        _rtpTime += (uint)ahead;
        _lastSync = -1;     // sync packets must restate the rtp<->time pair
    }
    /// Anchors the stream's timeline at the current time.
    internal void Anchor()
    {
        _anchorTime = Now;
        _anchorRtp = _rtpTime;
        _lastSync = -1;
    }

    internal void Send(byte[] pcm, int frames)
    {
        double now = Now;
        if (_lastSync < 0 || now - _lastSync >= 1.0)
        {
            // RTP position that is due right now; e.g. 0.5 s after the anchor it is _anchorRtp +
            // 22050.
            long frame = (long)Math.Round((now - _anchorTime) * SampleRate);
            SendSync(_anchorRtp + (uint)frame);
            _lastSync = now;
        }
        SendAudio(pcm, frames);
    }

    private void SendSync(uint rtpNow)
    {
        if (Ptp)
        {
            // PTP sync: RTP position, PTP time and the clock id of the master.
            var payload = new byte[28];
            payload[0] = _firstSync ? (byte)0x90 : (byte)0x80;   // marker on the stream's first sync
            payload[1] = 0xd7;                            // timing event
            payload[3] = 0x06;
            // First the position the device should be rendering now, given its latency; e.g.
            // rtpNow 100000 with latency 66150 gives 33850. Then the PTP time and the current
            // position.
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4), rtpNow - (uint)Latency);
            BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(8), PtpNow());
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(16), rtpNow);
            BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(20), PtpClock.ClockId);
            _control.Send(payload, payload.Length, _controlEp);
            _firstSync = false;
            return;
        }
        // NTP sync: same positions as the PTP variant, with an NTP timestamp and no clock id.
        var pkt = new byte[20];
        pkt[0] = _firstSync ? (byte)0x90 : (byte)0x80;   // marker on the stream's first sync
        pkt[1] = 0xd4;                // 0x54|0x80, type RTCP sync
        pkt[3] = 0x07;

        BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(4), rtpNow - (uint)Latency);
        BinaryPrimitives.WriteUInt64BigEndian(pkt.AsSpan(8), NtpNow());
        BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(16), rtpNow);
        _control.Send(pkt, pkt.Length, _controlEp);
        _firstSync = false;
    }

    private void SendAudio(byte[] pcm, int frames)
    {
        var alac = Alac.EncodeUncompressed(pcm, frames);
        byte[] packet;
        if (Legacy)
        {
            // RTP header + AES-CBC body; trailing partial block unencrypted.
            packet = new byte[12 + alac.Length];
            alac.CopyTo(packet, 12);
            // Only whole 16-byte blocks are encrypted; e.g. 1411 bytes of ALAC give 1408 encrypted
            // bytes and 3 trailing cleartext bytes.
            int encLen = (alac.Length / 16) * 16;
            if (_aes != null && encLen > 0)
                _aes.EncryptCbc(alac.AsSpan(0, encLen), _aesIv, packet.AsSpan(12, encLen), PaddingMode.None);
        }
        else
        {
            // 12 header + ALAC + 16 tag + 8 nonce.
            packet = new byte[12 + alac.Length + 16 + 8];
        }

        // RTP version 2 with payload type 96; adding the marker bit 0x80 turns 0x60 into 0xe0.
        packet[0] = 0x80;
        packet[1] = _firstPacket ? (byte)0xe0 : (byte)0x60;   // marker on the first packet
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _seq);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), _rtpTime);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);

        if (!Legacy)
        {
            // The 12-byte nonce is 4 zero bytes + a 64-bit LE counter; the
            // counter's 8 bytes trail the packet. Timestamp and SSRC are the AAD.
            var nonceIn = new byte[12];
            // Post-increment, so the first packet uses counter 0 and every packet gets a fresh
            // nonce.
            BinaryPrimitives.WriteUInt64LittleEndian(nonceIn.AsSpan(4), _audioNonce++);
            _audioCipher.Encrypt(nonceIn, alac,
                packet.AsSpan(12, alac.Length), packet.AsSpan(12 + alac.Length, 16), packet.AsSpan(4, 8));
            nonceIn.AsSpan(4).CopyTo(packet.AsSpan(12 + alac.Length + 16));
        }

        // Stored before sending, so a resend request arriving immediately still finds the packet;
        // the stored packet is already encrypted and is resent unchanged.
        _history[_seq % _history.Length] = packet;
        _audio.Send(packet, packet.Length, _audioEp);
        _firstPacket = false;
        _seq++;
        _sent++;
        // Advancing the RTP time moves NextDue forward by frames / SampleRate seconds.
        _rtpTime += (uint)frames;
    }

    // Answers timing requests as an NTP server on our timing port.
    private void TimingLoop()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var req = _timing.Receive(ref from);
                // Counts every datagram, including those rejected below.
                if (_timingCount++ == 0)
                    _log($"Erste Zeitabfrage von {from}");
                if (req.Length < 32 || (req[1] & 0x7f) != 0x52) continue;

                var resp = new byte[32];
                resp[0] = 0x80; resp[1] = 0xd3; resp[3] = 0x07;
                // Bytes 24..31 of the request go into the response's origin field, bytes 8..15.
                Buffer.BlockCopy(req, 24, resp, 8, 8);      // origin = device's transmit stamp
                ulong receive = NtpNow();
                BinaryPrimitives.WriteUInt64BigEndian(resp.AsSpan(16), receive);   // requestReceiveNTP
                ulong transmit = NtpNow();                  // responseSendNTP
                BinaryPrimitives.WriteUInt64BigEndian(resp.AsSpan(24), transmit);
                _timing.Send(resp, resp.Length, from);
            }
            catch
            {
                // Dispose closes the socket, which makes Receive throw; after cancellation that
                // ends the loop, while other errors are ignored and the loop continues.
                if (_cts.IsCancellationRequested) break;
            }
        }
    }

    // Handles retransmission requests from the device's control port.
    private void ControlLoop()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var req = _control.Receive(ref from);
                _controlIn++;
                if (req.Length < 8 || (req[1] & 0x7f) != 0x55) continue; // not a retransmission request
                _resendRequests++;
                // A request names a first sequence number and a count; ushort arithmetic wraps, so
                // first 65535 with count 3 gives 65535, 0 and 1.
                ushort first = BinaryPrimitives.ReadUInt16BigEndian(req.AsSpan(4));
                ushort count = BinaryPrimitives.ReadUInt16BigEndian(req.AsSpan(6));
                for (int i = 0; i < count; i++)
                {
                    ushort seq = (ushort)(first + i);
                    var pkt = _history[seq % _history.Length];
                    // The slot may hold a packet 1024 sequence numbers older, so its stored
                    // sequence number must match.
                    if (pkt == null
                        || BinaryPrimitives.ReadUInt16BigEndian(pkt.AsSpan(2)) != seq) continue; // evicted/wrong
                    var resend = new byte[4 + pkt.Length];
                    resend[0] = 0x80; resend[1] = 0xd6; resend[3] = 1;   // type 0x56 with marker bit
                    pkt.CopyTo(resend, 4);
                    _control.Send(resend, resend.Length, _controlEp);
                }
            }
            catch
            {
                if (_cts.IsCancellationRequested) break;
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first makes the loops treat the socket exceptions caused by the disposals
        // below as an exit.
        _cts.Cancel();
        // TEARDOWN must go out before the RTSP connection is disposed.
        try { _rtsp.Request("TEARDOWN", _uri); } catch { /* best effort */ }
        _rtsp.Dispose();
        _events?.Dispose();
        if (_ptpPeer != null)
            PtpClock.RemovePeer(_ptpPeer);
        // Releases this session's reference on the shared PTP clock, at most once.
        if (_ptpAcquired)
        {
            _ptpAcquired = false;
            PtpClock.Release();
        }
        _audioCipher.Dispose();
        _aes?.Dispose();
        _audio.Dispose();
        _control.Dispose();
        _timing.Dispose();
    }
}
