/*
 * Converts decoded audio at any source sample rate into interleaved 16-bit little-endian stereo at
 * 44.1 kHz. A subclass calls Init with its rate and length, fills Block through DecodeBlock and
 * repositions through SeekFrame. Read pulls input frames via NextInput and linearly interpolates
 * between neighbouring frames. Seek resets the cursor and interpolation state so the next Read
 * starts fresh, and Downmix supplies per-channel L/R gain tables.
 */
using System;
using System.IO;
using System.Linq;

namespace MultiRoomPlayer.Server;

/// <summary>Gemeinsame Codec-Basis: wandelt jedes unterstützte Format in Block-Flüsse int16/44,1 kHz, die der Render-Loop wie das eigene LPCM liest.</summary>
internal abstract class PcmFile : IAudioFile, IDisposable
{
    private const int OutRate = 44100;

    private int _blockPos;
    private int _blockLen;
    private float _l0;
    private float _r0;
    private float _l1;
    private float _r1;
    /// <summary>
    /// Input frames still to be dropped after a seek landed before the requested frame.
    /// </summary>
    private long _skip;
    private bool _ended;
    private bool _held;
    private long _outFrames;
    private TimeSpan _start;

    /// <summary>
    /// Must fill Block with interleaved L/R float samples on the int16 scale and return the frame
    /// count; zero or less marks the end.
    /// </summary>
    protected abstract int DecodeBlock();

    /// <summary>
    /// Returns the frame actually reached, which may be earlier than requested; NextInput then
    /// skips the gap.
    /// </summary>
    protected abstract long SeekFrame(long frame);

    public abstract void Dispose();

    protected long TotalFrames { get; private set; }

    protected void Init(int sampleRate, long totalFrames)
    {
        if (sampleRate <= 0) throw new InvalidDataException("Ungültige Abtastrate");

        SampleRate = sampleRate;
        TotalFrames = Math.Max(0, totalFrames);
        // Input frames consumed per output frame; for example, 48000 Hz gives about 1.088.
        _step = (double)sampleRate / OutRate;
    }

    protected void EnsureBlock(int frames)
    {
        if (Block.Length < frames * 2)
            Block = new float[frames * 2];
    }

    public TimeSpan Length => TotalFrames <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((double)TotalFrames / SampleRate);

    public TimeSpan Position => _start + TimeSpan.FromSeconds((double)_outFrames / OutRate);

    public void Seek(TimeSpan position)
    {
        if (position < TimeSpan.Zero) position = TimeSpan.Zero;

        long wanted = (long)Math.Round(position.TotalSeconds * SampleRate);
        if (TotalFrames > 0 && wanted > TotalFrames) wanted = TotalFrames;

        // A landing past the target counts as the target, so nothing is skipped in that case.
        long landed = Math.Min(SeekFrame(wanted), wanted);
        _skip = Math.Max(0, wanted - landed);

        _blockPos = _blockLen = 0;
        _l1 = _r1 = 0;
        // With _frac at 2, Read loads two fresh input frames before it emits anything.
        _frac = 2;
        _ended = _held = false;
        _outFrames = 0;
        _start = TimeSpan.FromSeconds((double)wanted / SampleRate);
    }

    private bool NextInput(out float l, out float r)
    {
        while (_blockPos >= _blockLen)
        {
            if (_ended) { l = r = 0; return false; }

            _blockLen = DecodeBlock();
            _blockPos = 0;

            if (_blockLen <= 0)
            {
                _blockLen = 0;
                _ended = true;
                continue;
            }

            if (_skip > 0)
            {
                int drop = (int)Math.Min(_skip, _blockLen);
                _blockPos = drop;
                _skip -= drop;
            }
        }

        int p = _blockPos * 2;
        l = Block[p];
        r = Block[p + 1];
        _blockPos++;
        return true;
    }

    public int Read(byte[] buffer)
    {
        // Each output frame takes four bytes (two int16 channels), and leftover bytes short of a
        // whole frame are left untouched.
        int frames = buffer.Length / 4, done = 0;

        while (done < frames)
        {
            // Each whole unit of _frac shifts the window by one input frame: starting at 2, frame
            // 0 goes into _l1, then into _l0 while frame 1 loads, leaving _frac at 0.
            if (_frac >= 1)
            {
                _l0 = _l1;
                _r0 = _r1;

                if (!NextInput(out _l1, out _r1))
                {
                    // The last frame was already held once, so the partial count is returned, and
                    // the calls after that return 0.
                    if (_held) { _outFrames += done; return done * 4; }

                    // The first time the input runs out, the last frame is repeated so the output
                    // continues flat through the final interpolation segment.
                    _held = true;
                    _l1 = _l0;
                    _r1 = _r0;
                }

                _frac -= 1;
                continue;
            }

            float f = (float)_frac;
            Put(buffer, done * 4, _l0 + (_l1 - _l0) * f);
            Put(buffer, done * 4 + 2, _r0 + (_r1 - _r0) * f);

            _frac += _step;
            done++;
        }

        _outFrames += done;
        return done * 4;
    }

    private static void Put(byte[] buf, int pos, float v)
    {
        // Rounds, clamps to the int16 range and writes the low byte first; for example, 40000.4
        // becomes 32767.
        int s = (int)MathF.Round(v);
        if (s > short.MaxValue) s = short.MaxValue;
        else if (s < short.MinValue) s = short.MinValue;
        buf[pos] = (byte)s;
        buf[pos + 1] = (byte)(s >> 8);
    }

    protected int SampleRate { get; private set; } = OutRate;

    protected float[] Block = new float[8192];

    private double _frac = 2;
    private double _step = 1;
}

internal static class Downmix
{
    /// <summary>WAVE_FORMAT_EXTENSIBLE-Kanalreihenfolge → L/R-Faktoren (Mix-Downs auf Stereo).</summary>
    public static (float L, float R)[] Wav(int channels) => Build(channels switch
    {
        1 => "M",
        2 => "LR",
        3 => "LRC",
        4 => "LRlr",
        5 => "LRClr",
        6 => "LRCFlr",
        7 => "LRCFBlr",
        8 => "LRCFlrlr",
        _ => "LR" + new string('-', channels - 2)
    });

    /// <summary>Vorbis-Kanalreihenfolge (Center in der Mitte, Hinten/Seite direkt) → L/R.</summary>
    public static (float L, float R)[] Vorbis(int channels) => Build(channels switch
    {
        1 => "M",
        2 => "LR",
        3 => "LCR",
        4 => "LRlr",
        5 => "LCRlr",
        6 => "LCRlrF",
        7 => "LCRlrBF",
        8 => "LCRlrlrF",
        _ => "LR" + new string('-', channels - 2)
    });

    private static (float L, float R)[] Build(string layout)
    {
        var map = layout.Select(c => c switch
        {
            'M' => (1f, 1f),
            'L' => (1f, 0f),
            'R' => (0f, 1f),
            'C' => (0.70710677f, 0.70710677f),
            'B' => (0.49999997f, 0.49999997f),
            'l' => (0.70710677f, 0f),
            'r' => (0f, 0.70710677f),
            _ => (0f, 0f) // LFE (F) mischt nicht mit rein
        }).ToArray();

        // Scales all gains so that neither side sums above 1. For "LRC" each side sums to 1.707,
        // so L becomes about 0.586 and C about 0.414.
        float maxSum = Math.Max(map.Sum(x => x.Item1), map.Sum(x => x.Item2));
        if (layout != "M" && maxSum > 1f)
            for (int i = 0; i < map.Length; i++)
                map[i] = (map[i].Item1 / maxSum, map[i].Item2 / maxSum);

        return map;
    }
}
