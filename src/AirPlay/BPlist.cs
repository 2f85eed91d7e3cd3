/*
 * Writes and reads binary property lists in the bplist00 layout. Write flattens the value tree
 * into an object list through the recursive Add, where each container reserves its slot before its
 * children, so the root is index 0. It then emits the header, the objects, a table of 4-byte
 * offsets and a 32-byte trailer declaring 2-byte references. Read takes sizes and positions from
 * the trailer and resolves objects by index through the offset table, recursing into arrays and
 * dictionaries. A set of in-progress offsets rejects cycles. Read returns null for input that is
 * too short, lacks the prefix or declares no objects.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace MultiRoomPlayer.AirPlay;

/// <summary>
/// Minimaler Lesen/Schreiben binärer Property-Listen (bplist00).
/// </summary>
internal static class BPlist
{
    /// <summary>Serialisiert ein Objekt (Dictionary, Liste, string, int, bool, byte[]).</summary>
    public static byte[] Write(object root)
    {
        var objects = new List<byte[]>();
        int Add(object? o)
        {
            int idx = objects.Count;
            // A placeholder is added first so that nested Add calls made by Encode receive later
            // indexes. Encode's result then replaces the placeholder.
            objects.Add(Array.Empty<byte>());
            objects[idx] = Encode(o, Add);
            return idx;
        }
        Add(root);

        var data = new MemoryStream();
        data.Write("bplist00"u8);
        var offsets = new List<int>();
        foreach (var o in objects)
        {
            offsets.Add((int)data.Length);
            data.Write(o);
        }
        int tableOffset = (int)data.Length;
        foreach (int off in offsets)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, off);
            data.Write(b);
        }
        // Trailer layout: byte 6 is the offset size, byte 7 the reference size, bytes 8–15 the
        // object count, bytes 16–23 the root index (0 here) and bytes 24–31 the offset table
        // position.
        var trailer = new byte[32];
        trailer[6] = 4;          // offSize
        trailer[7] = 2;          // refSize
        BinaryPrimitives.WriteInt64BigEndian(trailer.AsSpan(8), objects.Count);
        BinaryPrimitives.WriteInt64BigEndian(trailer.AsSpan(16), 0);
        BinaryPrimitives.WriteInt64BigEndian(trailer.AsSpan(24), tableOffset);
        data.Write(trailer);
        return data.ToArray();
    }

    /// <summary>
    /// The low nibble holds lengths up to 14. Longer lengths use 0x0F followed by a 4-byte integer
    /// object, so a 20-byte string gets 5F 12 00 00 00 14.
    /// </summary>
    private static byte[] Marker(byte type, int len)
    {
        if (len < 15) return [(byte)(type | len)];
        var b = new byte[6];
        b[0] = (byte)(type | 0x0f);
        b[1] = 0x12; // 4-Byte-Integer folgt
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(2), len);
        return b;
    }

    /// <summary>
    /// References are two big-endian bytes, so only indexes below 65536 can be expressed.
    /// </summary>
    private static byte[] Ref(int r) => [(byte)(r >> 8), (byte)r];

    private static byte[] Encode(object? o, Func<object?, int> add)
    {
        switch (o)
        {
            case bool b:
                return [(byte)(b ? 0x09 : 0x08)];
            // Every integer is written as an 8-byte signed value (marker 0x13). Convert.ToInt64
            // throws OverflowException for a ulong above long.MaxValue.
            case int or long or uint or ulong:
            {
                var buf = new byte[9];
                buf[0] = 0x13;
                BinaryPrimitives.WriteInt64BigEndian(buf.AsSpan(1), Convert.ToInt64(o));
                return buf;
            }
            case double d:
            {
                var buf = new byte[9];
                buf[0] = 0x23;
                BinaryPrimitives.WriteDoubleBigEndian(buf.AsSpan(1), d);
                return buf;
            }
            case byte[] data:
                return [.. Marker(0x40, data.Length), .. data];
            case string s:
                // All-ASCII strings are written as bytes. Any other string is written as UTF-16
                // big-endian, with its length counted in chars.
                if (s.All(c => c < 128))
                    return [.. Marker(0x50, s.Length), .. Encoding.ASCII.GetBytes(s)];
                return [.. Marker(0x60, s.Length), .. Encoding.BigEndianUnicode.GetBytes(s)];
            // This case comes before IEnumerable because dictionaries, strings and byte arrays are
            // all enumerable. The marker counts key/value pairs, and all key references come
            // before all value references.
            case IDictionary<string, object?> gd:
            {
                var keys = gd.Keys.Select(k => add(k)).ToList();
                var vals = gd.Values.Select(v => add(v)).ToList();
                var list = new List<byte>();
                list.AddRange(Marker(0xd0, gd.Count));
                list.AddRange(keys.SelectMany(Ref));
                list.AddRange(vals.SelectMany(Ref));
                return list.ToArray();
            }
            case System.Collections.IEnumerable e:
            {
                var refs = e.Cast<object?>().Select(v => add(v)).ToList();
                var list = new List<byte>();
                list.AddRange(Marker(0xa0, refs.Count));
                list.AddRange(refs.SelectMany(Ref));
                return list.ToArray();
            }
            default:
                // Unlisted types throw, and so does a null value, which reaches this case with a
                // null message.
                throw new NotSupportedException(o?.GetType().Name);
        }
    }

    /// <summary>Liest ein bplist00-Dokument.</summary>
    public static object? Read(byte[] data)
    {
        // 40 bytes is the 8-byte header plus the 32-byte trailer. Only the first six characters
        // are checked, so the version is not.
        if (data.Length < 40 || Encoding.ASCII.GetString(data, 0, 6) != "bplist")
            return null;
        var trailer = data.AsSpan(data.Length - 32);
        int offSize = trailer[6];
        int refSize = trailer[7];
        long num = BinaryPrimitives.ReadInt64BigEndian(trailer[8..]);
        long root = BinaryPrimitives.ReadInt64BigEndian(trailer[16..]);
        long table = BinaryPrimitives.ReadInt64BigEndian(trailer[24..]);
        if (num <= 0)
            return null;

        // Reads size bytes as a big-endian unsigned number. An 8-byte value with the top bit set
        // comes out negative.
        long ReadNum(int pos, int size)
        {
            long v = 0;
            for (int i = 0; i < size; i++)
                v = (v << 8) | data[pos + i];
            return v;
        }

        // This holds offsets currently being resolved. They are removed in finally, so an object
        // shared by siblings is allowed but an object that contains itself throws.
        var active = new HashSet<long>();

        object? Get(long idx)
        {
            // Deep nesting throws InsufficientExecutionStackException instead of overflowing the
            // stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            if (idx < 0 || idx >= num)
                throw new InvalidDataException("bplist: ungültige Objektreferenz");
            // The checked cast throws OverflowException if the table position does not fit in an
            // int.
            long off = ReadNum(checked((int)(table + idx * offSize)), offSize);
            if (off < 0 || off >= data.Length - 32)
                throw new InvalidDataException("bplist: ungültiger Objekt-Offset");
            if (!active.Add(off))
                throw new InvalidDataException("bplist: zyklische Objektreferenz");
            try
            {
                return GetAt((int)off);
            }
            finally
            {
                active.Remove(off);
            }
        }

        object? GetAt(int pos)
        {
            byte b = data[pos];
            int type = b >> 4, info = b & 0x0f;
            int p = pos + 1, length = info;
            // Data, strings, arrays and dictionaries with nibble 15 take their length from a
            // following integer of 2^n bytes. For example, 5F 10 14 means length 20 with the
            // content at pos + 3.
            if ((type is >= 4 and <= 6 or 0xa or 0xd) && info == 15)
            {
                int lenLen = 1 << (data[pos + 1] & 0x0f);
                length = (int)ReadNum(pos + 2, lenLen);
                p = pos + 2 + lenLen;
            }

            switch (type)
            {
                // 0x09 is true and 0x08 is false. Any other value, including 0x00, gives null.
                case 0x0:
                    return info == 9 ? true : info == 8 ? false : null;
                // 2^info big-endian bytes are returned as a long.
                case 0x1:
                    return ReadNum(pos + 1, 1 << info);
                // Nibble 2 is a 4-byte float, returned as float. Anything else is read as an
                // 8-byte double.
                case 0x2:
                    return info == 2
                        ? BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(pos + 1))
                        : BinaryPrimitives.ReadDoubleBigEndian(data.AsSpan(pos + 1));
                case 0x4:
                    return data.AsSpan(p, length).ToArray();
                case 0x5:
                    return Encoding.ASCII.GetString(data, p, length);
                case 0x6:
                    // The length counts UTF-16 units, so twice as many bytes are read.
                    return Encoding.BigEndianUnicode.GetString(data, p, length * 2);
                // Arrays become a List<object?> whose elements are resolved recursively.
                case 0xa:
                    return Enumerable.Range(0, length)
                        .Select(i => Get(ReadNum(p + i * refSize, refSize)))
                        .ToList();
                case 0xd:
                {
                    var dict = new Dictionary<string, object?>();
                    for (int j = 0; j < length; j++)
                    {
                        // The first length references are keys and the next length references are
                        // values. Keys pass through ToString, with a null key becoming "", and a
                        // repeated key keeps the last value.
                        string k = Get(ReadNum(p + j * refSize, refSize))?.ToString() ?? "";
                        dict[k] = Get(ReadNum(p + (length + j) * refSize, refSize));
                    }
                    return dict;
                }
                // Other types, such as dates, UIDs and sets, are returned as null.
                default:
                    return null;
            }
        }
        return Get(root);
    }
}
