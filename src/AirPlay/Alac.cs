namespace MultiRoomPlayer.AirPlay;

/// <summary>
/// ALAC-Rahmen ohne Kompression: ein Stereo-Element (CPE) mit den rohen 16-Bit-Samples. Jeder
/// Empfänger dekodiert das, und es kostet keine Rechenzeit.
/// </summary>
internal static class Alac
{
    /// <summary>16-Bit-Stereo-PCM (little-endian) als ein ALAC-Rahmen.</summary>
    public static byte[] EncodeUncompressed(byte[] pcm, int frames)
    {
        // 3+4+12+4 Bits Kopf, bei abweichender Länge 32 Bits Sampleanzahl, je Frame 32 Bits,
        // 3 Bits END: auf ganze Bytes aufgerundet.
        bool partial = frames != RaopSession.FramesPerPacket;
        var bits = new BitWriter(new byte[(23 + (partial ? 32 : 0) + frames * 32 + 3 + 7) / 8]);
        bits.Put(1, 3);                     // ID_CPE: ein Kanalpaar
        bits.Put(0, 4);                     // Element-Instanz
        bits.Put(0, 12);                    // ungenutzt
        // Kopf-Bits: Länge folgt (nur bei kürzeren Rahmen), keine Verschiebung, unkomprimiert.
        bits.Put(partial ? 0b1001u : 0b0001u, 4);
        if (partial) bits.Put((uint)frames, 32);
        for (int i = 0; i < frames; i++)
        {
            int o = i * 4;
            bits.Put((ushort)(pcm[o] | pcm[o + 1] << 8), 16);
            bits.Put((ushort)(pcm[o + 2] | pcm[o + 3] << 8), 16);
        }
        // Ohne END liest der Dekoder hinter den Rahmen.
        bits.Put(7, 3);
        return bits.Data;
    }

    /// <summary>Bitschreiber, MSB zuerst.</summary>
    private sealed class BitWriter(byte[] data)
    {
        public byte[] Data { get; } = data;
        private int _pos;

        public void Put(uint value, int n)
        {
            for (int i = n - 1; i >= 0; i--, _pos++)
                if (((value >> i) & 1) != 0)
                    Data[_pos >> 3] |= (byte)(0x80 >> (_pos & 7));
        }
    }
}
