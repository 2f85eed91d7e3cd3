using System.Collections.Concurrent;

namespace MultiRoomPlayer.AirPlay;

/// <summary>
/// Parametrischer 10-Band-Equalizer (Bänder 31 Hz–16 kHz), rein in-process: pro Host eine
/// Biquad-Bank auf den interleaved 16-Bit-Samples.
/// </summary>
internal sealed class Equalizer
{
    public const int MaxDb = 12;
    public static readonly int[] Bands = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

    /// <summary>
    /// Coefficients and pre-gain are swapped as whole references, so Process reads one consistent
    /// snapshot per call without taking a lock.
    /// </summary>
    private volatile double[][] _coef = Array.Empty<double[]>();
    private volatile float _pre = 1f;
    /// Zustand pro (Band, Kanal).
    private readonly double[,] _z = new double[Bands.Length * 2, 2];

    private Equalizer(int[] gains) => Update(gains);

    private void Update(int[] gains)
    {
        var coef = new double[Bands.Length][];
        for (int b = 0; b < Bands.Length; b++)
        {
            // Each gain is clamped to ±MaxDb. The frequency is capped just below Nyquist at 44.1
            // kHz, so w stays under π.
            double db = Math.Clamp(gains[b], -MaxDb, MaxDb), f = Math.Min(Bands[b], 19845d);
            // A is 10^(dB/40). For example, +12 dB gives about 1.995, and 0 dB gives 1, which
            // makes that band pass through unchanged.
            double A = Math.Pow(10, db / 40), w = 2 * Math.PI * f / RaopSession.SampleRate, alpha = Math.Sin(w) / (2 * 1.41);
            double cosw = Math.Cos(w), a0 = 1 + alpha / A;
            coef[b] = new[] { (1 + alpha * A) / a0, -2 * cosw / a0, (1 - alpha * A) / a0, -2 * cosw / a0, (1 - alpha / A) / a0 };
        }
        // Headroom: was ein Band anhebt, wird vorher abgesenkt — sonst sättigt der Transient.
        _pre = (float)Math.Pow(10, -Math.Max(0, gains.Max()) / 20.0);
        _coef = coef;            // zuletzt veröffentlichen: Decoder sieht ein stimmiges Paar
    }

    /// Setzt die Kurve für einen Host; eine ungültige oder flache Kurve entfernt dessen Equalizer.
    public static void Set(string host, int[] gains)
    {
        // A null array, a wrong length or all zeros removes the host's entry, so For then returns
        // null for that host.
        if (gains == null || gains.Length != Bands.Length || gains.All(g => g == 0))
        { _byHost.TryRemove(host, out _); return; }
        // An existing instance is updated in place, so its filter state survives curve changes and
        // no click comes from resetting it.
        _byHost.AddOrUpdate(host, _ => new Equalizer(gains), (_, eq) => { eq.Update(gains); return eq; });
    }

    /// <summary>
    /// This returns null when the host has no curve.
    /// </summary>
    public static Equalizer For(string host) => _byHost.GetValueOrDefault(host);

    /// In place: 16-Bit-LE, interleaved, 44,1 kHz — das einzige Format, das RAOP liefert.
    public void Process(byte[] src, byte[] dst, int frames)
    {
        var coef = _coef;
        float pre = _pre;
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < 2; c++)
            {
                // Each frame is 4 bytes: left and right as 16-bit little-endian. src and dst must
                // each hold at least frames * 4 bytes.
                int off = i * 4 + c * 2;
                double x = (short)(src[off] | src[off + 1] << 8) * pre;
                for (int b = 0; b < coef.Length; b++)
                {
                    // The state row is per band and channel, so left and right never share filter
                    // memory.
                    var k = coef[b]; int zi = b * 2 + c;
                    double y = k[0] * x + _z[zi, 0];
                    _z[zi, 0] = k[1] * x - k[3] * y + _z[zi, 1];
                    _z[zi, 1] = k[2] * x - k[4] * y;
                    x = y;
                }
                // The result is saturated to the short range before rounding, so any residual
                // overshoot clips instead of wrapping around.
                int s = (int)Math.Round(Math.Clamp(x, short.MinValue, short.MaxValue));
                dst[off] = (byte)s; dst[off + 1] = (byte)(s >> 8);
            }
    }

    private static readonly ConcurrentDictionary<string, Equalizer> _byHost = new();
}
