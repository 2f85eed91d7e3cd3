/*
 * Decodes one ALAC frame into interleaved 16-bit little-endian stereo PCM. Decode walks the 3-bit
 * element tags with the MSB-first Bits reader, skips data and coupling elements, and hands each
 * mono or stereo element to DecodeElement. For compressed data, DecodeChannel runs DynDecomp to
 * turn adaptive Rice-coded bits into residuals in the shared _predictor buffer, then UnpcBlock
 * inverts the LPC predictor into _mixU or _mixV. DecodeElement then unmixes the channels, appends
 * any shifted low bits and writes four bytes per sample. The buffers and coefficient arrays are
 * instance state reused on every call, so concurrent calls on one instance would overwrite each
 * other's data.
 */
using System.IO;
using System.Numerics;

namespace MultiRoomPlayer.AirPlay;

/// <summary>
/// Dekoder für Apple-Lossless (ALAC).
/// </summary>
/// <remarks>
/// Unterstützt 16-Bit, Mono oder Stereo, Bit-Shift und Prädiktor.
/// </remarks>
internal sealed class AlacDecoder
{
    /// <summary>
    /// QB (512) is the fixed-point unit of the running mean mb in DynDecomp; mb &gt;&gt; QBShift
    /// gives the whole part used to pick k.
    /// </summary>
    private const int QBShift = 9;
    private const int QB = 1 << QBShift;
    private const int MMulShift = 2;
    private const int MDenShift = 6;
    private const int MOff = 1 << 4;
    private const int BitOff = 24;
    /// <summary>
    /// A unary prefix of 9 or more one bits is the escape that switches DynGet32 and DynGet to
    /// reading a raw value.
    /// </summary>
    private const int MaxPrefix16 = 9;
    private const int MaxPrefix32 = 9;
    private const int MaxDatatypeBits16 = 16;
    /// <summary>
    /// In DynDecomp, a decoded value or run above this limit forces the mean or zero mode to a
    /// fixed state.
    /// </summary>
    private const int NMaxMeanClamp = 0xffff;
    private const int NMeanClampVal = 0xffff;

    private readonly int _frameLength;
    private readonly int _bitDepth;
    /// <summary>
    /// These values come from fmtp. _pb is scaled by each channel's pbFactor, _mb is the starting
    /// mean for every channel, and _kb caps the Rice parameter k.
    /// </summary>
    private readonly int _pb, _mb, _kb, _maxRun;
    /// <summary>
    /// There are 32 entries because the coefficient count is a 5-bit field (0–31). UnpcBlock adapts
    /// these coefficients in place while it decodes.
    /// </summary>
    private readonly short[] _coefsU = new short[32];
    private readonly short[] _coefsV = new short[32];
    /// <summary>
    /// This holds the residuals from DynDecomp. It is sized frameLength + 1 because numSamples is
    /// capped at _frameLength.
    /// </summary>
    private readonly int[] _predictor;
    private readonly int[] _mixU;
    private readonly int[] _mixV;

    /// <summary>
    /// Erstellt einen Dekoder aus dem SDP-Format-Parameter (fmtp).
    /// </summary>
    public AlacDecoder(int[] fmtp)
    {
        // fmtp index map: [0] frame length, [2] bit depth, [3] pb, [4] mb, [5] kb, [7] max run.
        // Short arrays fall back to defaults, so an empty array gives 352 samples at 16 bits.
        _frameLength = fmtp.Length > 0 && fmtp[0] > 0 ? fmtp[0] : 352;
        _bitDepth = fmtp.Length > 2 ? fmtp[2] : 16;
        _pb = fmtp.Length > 3 ? fmtp[3] : 40;
        _mb = fmtp.Length > 4 ? fmtp[4] : 10;
        _kb = fmtp.Length > 5 ? fmtp[5] : 14;
        _maxRun = fmtp.Length > 7 ? fmtp[7] : 255;
        // Only 16 bits is accepted because the output stage packs exactly two bytes per channel
        // and sample.
        if (_bitDepth != 16)
            throw new NotSupportedException($"ALAC mit {_bitDepth} Bit wird nicht unterstützt");
        _predictor = new int[_frameLength + 1];
        _mixU = new int[_frameLength + 1];
        _mixV = new int[_frameLength + 1];
    }

    /// <summary>Anzahl Samples pro Frame.</summary>
    public int FrameLength => _frameLength;

    /// <summary>Dekodiert einen Frame zu 16-Bit-Stereo-LPCM (little-endian).</summary>
    public int Decode(byte[] data, int length, byte[] pcm)
    {
        // reserviere Rand für Überlauf beim Lesen
        var padded = new byte[length + 8];
        // Peek32 reads four whole bytes from the current byte, so the zeroed tail keeps reads near
        // the end of the payload inside the array.
        Buffer.BlockCopy(data, 0, padded, 0, length);
        var br = new Bits(padded);
        int channels = 0;

        // The loop stops at the END tag or once the bit position passes the payload. The value
        // returned is what DecodeElement reported for the last audio element, or 0 if none came
        // first.
        while (br.Pos < length * 8)
        {
            int tag = (int)br.Read(3);
            switch (tag)
            {
                case 0: // ID_SCE
                case 3: // ID_LFE – wie SCE behandeln
                    channels = DecodeElement(br, 1, pcm);
                    break;
                case 1: // ID_CPE
                    channels = DecodeElement(br, 2, pcm);
                    break;
                case 4: // ID_DSE
                {
                    // DSE layout: a 4-bit instance tag, an align flag, then an 8-bit byte count. A
                    // count of 255 adds another byte, so 255 followed by 10 skips 265 bytes.
                    br.Read(4);
                    bool byteAlign = br.Read(1) != 0;
                    int count = (int)br.Read(8);
                    if (count == 255) count += (int)br.Read(8);
                    if (byteAlign) br.Align();
                    br.Pos += count * 8;
                    break;
                }
                case 6: // ID_CCE – überspringen
                {
                    // A count of 15 is extended by the next byte minus one, so 15 followed by 3
                    // skips 17 bytes.
                    int count = (int)br.Read(4);
                    if (count == 15) count += (int)br.Read(8) - 1;
                    br.Pos += count * 8;
                    break;
                }
                case 7: // ID_END
                    return channels;
                default:
                    throw new InvalidDataException($"ALAC: unbekanntes Element {tag}");
            }
        }
        return channels;
    }

    /// <summary>
    /// This writes PCM from offset 0 and returns numSamples, so every element overwrites the
    /// previous element's output. pcm must hold numSamples * 4 bytes.
    /// </summary>
    private int DecodeElement(Bits br, int channels, byte[] pcm)
    {
        br.Read(4); // Element-Instanz (ignoriert)
        if (br.Read(12) != 0) // ungenutzt
            throw new InvalidDataException("ALAC: ungültiger Kopf");

        // Flag nibble: bit 3 means an explicit sample count follows, bits 1–2 give the bytes
        // shifted, and bit 0 marks uncompressed data. For example, 0b1010 means an explicit count,
        // one shifted byte (8 bits), compressed.
        uint ch = br.Read(4);
        bool hasSize = (ch & 8) != 0;
        int shift = (int)(ch >> 1) & 3;
        bool uncomp = (ch & 1) != 0;
        if (shift == 3)
            throw new InvalidDataException("ALAC: ungültige Verschiebung");
        int shiftBits = shift * 8;

        int numSamples = _frameLength;
        if (hasSize)
            numSamples = (int)((br.Read(16) << 16) | br.Read(16));
        if (numSamples <= 0 || numSamples > _frameLength)
            throw new InvalidDataException("ALAC: ungültige Länge");

        // This is the width of each residual: bit depth minus the shifted bits, plus one extra bit
        // for the stereo difference channel. Stereo with shift 1 gives 16 - 8 + 1 = 9.
        int chanBits = _bitDepth - shiftBits + (channels - 1);
        int denShiftU = 0, pbFactorU = 0, numU = 0, modeU = 0;
        int denShiftV = 0, pbFactorV = 0, numV = 0, modeV = 0;
        int interlacingLeftWeight = 0, interlacingShift = 0;
        int bytesShifted = -1;

        if (!uncomp)
        {
            interlacingShift = (int)br.Read(8);
            // The weight is a signed byte, so header values 128–255 become negative weights.
            interlacingLeftWeight = (sbyte)br.Read(8);

            uint h = br.Read(8);
            // Per-channel header: the high nibble is the prediction mode and the low nibble is the
            // denominator shift. The next byte holds pbFactor in its top 3 bits and the
            // coefficient count (0–31) in its low 5 bits.
            modeU = (int)(h >> 4);
            denShiftU = (int)(h & 15);
            h = br.Read(8);
            pbFactorU = (int)(h >> 5);
            numU = (int)(h & 31);
            for (int i = 0; i < numU; i++)
                _coefsU[i] = (short)br.Read(16);

            if (channels == 2)
            {
                h = br.Read(8);
                modeV = (int)(h >> 4);
                denShiftV = (int)(h & 15);
                h = br.Read(8);
                pbFactorV = (int)(h >> 5);
                numV = (int)(h & 31);
                for (int i = 0; i < numV; i++)
                    _coefsV[i] = (short)br.Read(16);
            }

            // The shifted low bytes sit before the residual bitstream. Their start is remembered
            // for the output loop and they are skipped now: stereo, shift 1, 352 samples gives 8 *
            // 2 * 352 = 5632 bits.
            if (shift != 0)
            {
                bytesShifted = br.Pos;
                br.Pos += shiftBits * channels * numSamples;
            }

            DecodeChannel(br, numSamples, chanBits, modeU, denShiftU, pbFactorU, numU, _coefsU, _mixU);
            if (channels == 2)
                DecodeChannel(br, numSamples, chanBits, modeV, denShiftV, pbFactorV, numV, _coefsV, _mixV);
        }
        else
        {
            for (int i = 0; i < numSamples; i++)
            {
                // Uncompressed samples are stored interleaved at full bit depth. The shift is
                // reset because these samples already have full width, and bytesShifted stays -1.
                _mixU[i] = SignExtend(br.Read(_bitDepth), _bitDepth);
                if (channels == 2)
                    _mixV[i] = SignExtend(br.Read(_bitDepth), _bitDepth);
            }
            shift = 0;
            shiftBits = 0;
        }

        for (int i = 0; i < numSamples; i++)
        {
            int left, right;
            if (channels == 2)
            {
                if (interlacingLeftWeight != 0)
                {
                    // Unmixing: with u = 100, v = 20, weight 1 and shift 1, left = 100 + 20 - 10 =
                    // 110 and right = 110 - 20 = 90.
                    left = _mixU[i] + _mixV[i] - ((interlacingLeftWeight * _mixV[i]) >> interlacingShift);
                    right = left - _mixV[i];
                }
                else
                {
                    left = _mixU[i];
                    right = _mixV[i];
                }
            }
            else
            {
                left = right = _mixU[i];
            }

            if (bytesShifted >= 0)
            {
                // A fresh reader is positioned for sample i. The low bits of left come first, then
                // the low bits of right.
                var sb = new Bits(br.Data) { Pos = bytesShifted + i * shiftBits * channels };
                left = (left << shiftBits) | (int)sb.Read(shiftBits);
                if (channels == 2)
                    right = (right << shiftBits) | (int)sb.Read(shiftBits);
                else
                    right = left;
            }

            // Each output frame is left low byte, left high byte, right low byte, right high byte.
            // Mono copies the single channel to both sides.
            int o = i * 4;
            pcm[o] = (byte)left;
            pcm[o + 1] = (byte)(left >> 8);
            pcm[o + 2] = (byte)right;
            pcm[o + 3] = (byte)(right >> 8);
        }
        return numSamples;
    }

    private void DecodeChannel(Bits br, int numSamples, int chanBits, int mode,
        int denShift, int pbFactor, int num, short[] coefs, int[] mix)
    {
        // pbFactor is in quarters, so _pb 40 with factor 4 keeps 40.
        int pb = (_pb * pbFactor) / 4;
        DynDecomp(br, _predictor, numSamples, chanBits, pb);

        // Mode 0 is a single LPC pass. Any other mode first runs the first-order pass (numActive
        // 31) in place on _predictor, then runs the LPC pass.
        if (mode == 0)
        {
            UnpcBlock(_predictor, mix, numSamples, coefs, num, chanBits, denShift);
        }
        else
        {
            UnpcBlock(_predictor, _predictor, numSamples, null, 31, chanBits, 0);
            UnpcBlock(_predictor, mix, numSamples, coefs, num, chanBits, denShift);
        }
    }

    private static int SignExtend(uint v, int bits)
    {
        int shift = 32 - bits;
        // The value is shifted up to bit 31 and then arithmetically back down, so 0xFFFF with 16
        // bits becomes -1.
        return (int)(v << shift) >> shift;
    }

    private static int Lead(uint x) => BitOperations.LeadingZeroCount(x);

    /// <summary>
    /// This computes floor(log2(x + 3)), so x = 5 gives 3. The result is at least 1 for any x &gt;=
    /// 0.
    /// </summary>
    private static int Lg3a(int x) => 31 - Lead((uint)(x + 3));

    // ---------- Dynamische Dekomprimierung ----------

    private void DynDecomp(Bits br, int[] pc, int numSamples, int maxSize, int pb)
    {
        // mb restarts from _mb for every channel. c masks the run parameter to _kb bits.
        int mb = _mb;
        int kb = _kb;
        int c = (1 << kb) - 1;
        int zmode = 0;
        int n = 0;
        byte[] d = br.Data;
        int pos = br.Pos; // Bit-Position im Puffer; MSB zuerst

        while (n < numSamples)
        {
            // k = min(floor(log2((mb >> 9) + 3)), kb) and m = 2^k - 1. For example, mb = 10 gives
            // k = 1 and m = 1.
            int m = mb >> QBShift;
            int k = Math.Min(Lg3a(m), kb);
            m = (1 << k) - 1;

            uint u = DynGet32(d, ref pos, m, k, maxSize);
            uint val = u + (uint)zmode;
            // Zigzag decoding: odd values become negative and even values positive, so 0, 1, 2, 3
            // map to 0, -1, 1, -2.
            int neg = -(int)(val & 1) | 1; // vorzeichenbehafteter Zigzag
            pc[n++] = (((int)val + 1) >>> 1) * neg;
            // Running mean update: mb += pb * (u + zmode) - ((pb * mb) >> 9), computed in unsigned
            // arithmetic.
            mb = (int)(pb * (u + (uint)zmode) + (uint)mb - (uint)((pb * mb) >> QBShift));

            // bei großem u die Skala begrenzen
            if (u > NMaxMeanClamp)
                mb = NMeanClampVal;
            zmode = 0;

            // When the mean drops below 128 and samples remain, a run of zeros follows. Its k
            // comes from mb: mb = 0 gives 32 - 24 + 0 = 8 and m = 255 (with kb 14). The value
            // after the run is decoded with one added via zmode.
            if ((mb << 2) < QB && n < numSamples)
            {
                zmode = 1;
                k = Lead((uint)mb) - BitOff + ((mb + MOff) >> MDenShift);
                m = ((1 << k) - 1) & c;
                uint run = DynGet(d, ref pos, (uint)m, k);
                // The run is checked before Array.Clear so it can never write past numSamples.
                if (n + run > numSamples)
                    throw new InvalidDataException("ALAC: Lauflänge zu groß");
                Array.Clear(pc, n, (int)run);
                n += (int)run;

                if (run >= NMaxMeanClamp)
                    zmode = 0;
                mb = 0;
            }
        }
        br.Pos = pos;
    }

    private static uint Peek32(byte[] d, int bitPos)
    {
        int i = bitPos >> 3;
        // This is a big-endian 32-bit window shifted left by the in-byte bit offset, so only its
        // top 25 bits are guaranteed to come from real data.
        ulong v32 = ((ulong)d[i] << 24) | ((ulong)d[i + 1] << 16) | ((ulong)d[i + 2] << 8) | d[i + 3];
        return (uint)((v32 << (bitPos & 7)) & 0xFFFFFFFFUL);
    }

    private static uint DynGet32(byte[] d, ref int bitPos, int m, int k, int maxBits)
    {
        uint peek = Peek32(d, bitPos);
        // Inverting the window turns the run of leading one bits, the unary prefix, into leading
        // zeros to count.
        uint lead = (uint)Lead(~peek);

        // Escape case: after the 9-bit prefix, the next maxBits bits are the raw value.
        if (lead >= MaxPrefix32)
        {
            lead = new Bits(d) { Pos = bitPos + MaxPrefix32 }.Read(maxBits);
            bitPos += MaxPrefix32 + maxBits;
        }
        else
        {
            // The prefix and its terminating zero are consumed. If k > 1, a k-bit suffix follows:
            // k = 3, m = 7, prefix 2 and suffix 101 give 2 * 7 + 5 - 1 = 18 using 6 bits. A suffix
            // below 2 keeps only k - 1 of those bits and yields lead * m.
            bitPos += (int)lead + 1;
            if (k != 1)
            {
                peek <<= (int)lead + 1;
                uint extra = peek >> (32 - k);
                bitPos += k - 1;

                lead *= (uint)m;
                if (extra >= 2)
                {
                    lead += extra - 1;
                    bitPos++;
                }
            }
        }
        return lead;
    }

    private static uint DynGet(byte[] d, ref int bitPos, uint m, int k)
    {
        uint peek = Peek32(d, bitPos);
        uint lead = (uint)Lead(~peek);

        uint v;
        // Escape case: after nine one bits, the next 16 bits are the raw run length.
        if (lead >= MaxPrefix16)
        {
            lead = MaxPrefix16;
            bitPos += (int)lead;
            peek <<= (int)lead;
            v = peek >> (32 - MaxDatatypeBits16);
            bitPos += MaxDatatypeBits16;
        }
        else
        {
            bitPos += (int)lead + 1;
            peek <<= (int)lead + 1;
            uint extra = (k == 0) ? 0 : (peek >> (32 - k));
            bitPos += k;

            // For example, k = 8, m = 255, an empty prefix and suffix 3 give 0 + 3 - 1 = 2 using 9
            // bits. A suffix below 2 gives lead * m and returns one bit to the stream.
            v = lead * m + extra - 1;
            if (extra < 2)
            {
                v -= extra - 1;
                bitPos--;
            }
        }
        return v;
    }

    // ----- Prädiktor -----

    private static int SignOf(int i) => i > 0 ? 1 : (i < 0 ? -1 : 0);

    /// <summary>
    /// Invertiert den adaptiven LPC-Prädiktor.
    /// </summary>
    private static void UnpcBlock(int[] pc1, int[] output, int num,
        short[]? coefs, int numActive, int chanBits, int denShift)
    {
        // Every result is wrapped to chanBits as a signed value by shifting left, then
        // arithmetically right. bshift is the rounding half, so denShift 9 gives 256.
        int ashift = 32 - chanBits;
        int bshift = denShift > 0 ? 1 << (denShift - 1) : 0;
        output[0] = pc1[0];

        // With no coefficients the residuals already are the samples, so they are copied unless
        // input and output are the same array.
        if (numActive == 0)
        {
            if (num > 1 && !ReferenceEquals(pc1, output))
                Array.Copy(pc1, 1, output, 1, num - 1);
            return;
        }

        // Each output is the previous output plus the residual, so residuals 5, 3, -2 give 5, 8,
        // 6.
        if (numActive == 31)
        {
            // Sonderfall: einfacher Prädiktor erster Ordnung
            int prev = output[0];
            for (int i = 1; i < num; i++)
            {
                prev = (pc1[i] + prev) << ashift >> ashift;
                output[i] = prev;
            }
            return;
        }

        // The first numActive samples do not have a full history yet, so they use first-order
        // prediction.
        for (int i = 1; i <= numActive && i < num; i++)
        {
            int t = pc1[i] + output[i - 1];
            output[i] = (t << ashift) >> ashift;
        }

        int offset = numActive + 1;
        for (int j = offset; j < num; j++)
        {
            int acc = 0;
            int reader = j - 1;
            // The prediction is relative to the sample just before the history window. coefs[0]
            // pairs with the newest neighbour (j - 1) and coefs[numActive - 1] with the oldest (j
            // - numActive).
            int firstSample = output[j - offset];
            for (int len = 0; len < numActive; len++)
                acc += coefs![len] * (output[reader - len] - firstSample);

            int u = pc1[j];
            int preTemp = u;
            int sign = SignOf(u);

            // The rounded weighted sum, divided by 2^denShift, is added to the base sample and the
            // residual.
            u += firstSample + ((acc + bshift) >> denShift);
            output[j] = (u << ashift) >> ashift;

            // Sign-sign adaptation runs from the oldest neighbour to the newest. Each coefficient
            // is moved by the sign of (base - neighbour), and the residual's magnitude is used up
            // with weights 1 to numActive until its sign flips or it reaches zero.
            if (sign > 0)
            {
                for (int len = numActive - 1; len >= 0; len--)
                {
                    int t = firstSample - output[reader - len];
                    int s = SignOf(t);
                    coefs![len] -= (short)s;
                    preTemp -= (numActive - len) * ((s * t) >> denShift);
                    if (preTemp <= 0)
                        break;
                }
            }
            else if (sign < 0)
            {
                for (int len = numActive - 1; len >= 0; len--)
                {
                    int t = firstSample - output[reader - len];
                    int s = SignOf(t);
                    coefs![len] += (short)s;
                    preTemp -= (numActive - len) * ((-s * t) >> denShift);
                    if (preTemp >= 0)
                        break;
                }
            }
        }
    }

    /// <summary>Bitleser, MSB zuerst.</summary>
    private sealed class Bits
    {
        public readonly byte[] Data;
        /// <summary>
        /// Pos is a bit index. Callers move it directly to skip data.
        /// </summary>
        public int Pos;
        public Bits(byte[] data) => Data = data;

        /// <summary>
        /// This reads up to 32 bits, most significant first. Bits beyond the end of Data read as
        /// zero.
        /// </summary>
        public uint Read(int n)
        {
            if (n == 0) return 0;
            uint v = 0;
            for (int i = 0; i < n; i++)
            {
                int bytePos = Pos >> 3;
                int bit = bytePos < Data.Length ? (Data[bytePos] >> (7 - (Pos & 7))) & 1 : 0;
                v = (v << 1) | (uint)bit;
                Pos++;
            }
            return v;
        }

        /// <summary>
        /// Rounds Pos up to the next byte boundary, so 13 becomes 16.
        /// </summary>
        public void Align() => Pos = (Pos + 7) & ~7;
    }
}
