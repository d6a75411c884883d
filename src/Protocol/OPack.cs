/*
 * Converts between OPack bytes and .NET values. Encode drives a growable byte-buffer Writer that
 * switches on the runtime type of each value and recurses into lists and dictionaries. Both Decode
 * overloads copy the input and hand it to a Reader that switches on one tag byte at a time. Each
 * Reader keeps a cursor and a table of earlier decoded scalars that pointer tags refer back to by
 * position, so one Reader must decode a single payload from its start. The Writer never emits
 * pointer tags or the 0x03-terminated string form.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace AppleTvHomeKit.Protocol;

/// <summary>
/// Apple's OPack binary serialisation format.
/// </summary>
/// <remarks>
/// The format is essentially JSON‑shaped but binary, with a back‑reference
/// table for compactness.
/// All multi-byte integers are little-endian.
/// </remarks>
public static class OPack
{
    /// <summary>
    /// Encodes a .NET value (returned by <see cref="Decode(ReadOnlySpan{byte})" />) back to OPack bytes.
    /// Back-reference indexing is not performed when encoding.
    /// </summary>
    public static byte[] Encode(object? value)
    {
        // A fresh Writer starts with a 64-byte buffer. Write appends the whole value graph, then
        // ToArray trims the result to the bytes actually written.
        var writer = new Writer();
        writer.Write(value);
        return writer.ToArray();
    }

    /// <summary>Decode an OPack payload into a .NET object graph.</summary>
    public static object? Decode(ReadOnlySpan<byte> data)
    {
        // Only one value is read. Any bytes after it are left unread and unreported, unlike the
        // overload that returns consumed.
        var reader = new Reader(data.ToArray());
        var value = reader.Read();
        return value;
    }

    /// <summary>
    /// Decode one OPack value and also return how many bytes the
    /// decoder consumed.
    /// </summary>
    public static object? Decode(ReadOnlySpan<byte> data, out int consumed)
    {
        var reader = new Reader(data.ToArray());
        var value = reader.Read();
        // Position counts from the start of the copied span, so it equals the input bytes the
        // value took. For example, the payload 0x42 0x68 0x69 (the string "hi") gives 3.
        consumed = reader.Position;
        return value;
    }

    /// <summary>
    /// _position is both the count of valid bytes and the next write offset, and every append calls
    /// Ensure first so the copy always fits.
    /// </summary>
    private ref struct Writer
    {
        private byte[] _buffer;
        private int _position;

        public Writer()
        {
            _buffer = new byte[64];
            _position = 0;
        }

        public byte[] ToArray()
        {
            var result = new byte[_position];
            Buffer.BlockCopy(_buffer, 0, result, 0, _position);
            return result;
        }

        private void Ensure(int additional)
        {
            if (_position + additional <= _buffer.Length)
                return;

            // Doubling keeps repeated appends cheap, and the second term covers a single large
            // append. For example, with 64 bytes, _position 60 and 10 more needed, the new size is
            // max(128, 70) = 128.
            var newSize = Math.Max(_buffer.Length * 2, _position + additional);
            var newBuffer = new byte[newSize];
            Buffer.BlockCopy(_buffer, 0, newBuffer, 0, _position);
            _buffer = newBuffer;
        }

        private void WriteByte(byte b)
        {
            Ensure(1);
            _buffer[_position++] = b;
        }

        private void WriteBytes(ReadOnlySpan<byte> bytes)
        {
            Ensure(bytes.Length);
            bytes.CopyTo(_buffer.AsSpan(_position));
            _position += bytes.Length;
        }

        public void Write(object? value)
        {
            switch (value)
            {
                case null: WriteByte(0x04); break; // NULL tag
                case bool b:
                    // True is 0x01 and false is 0x02, the same tags Read maps back to bools.
                    WriteByte((byte)(b ? 0x01 : 0x02));
                    break;
                case Guid g:
                    // The 16 bytes go in network byte order, as ReadUuid reads them.
                    WriteByte(0x05);
                    WriteBytes(g.ToByteArray(bigEndian: true));
                    break;
                // Every integer type is widened to long and WriteInteger picks the encoding. A
                // ulong above long.MaxValue makes Convert.ToInt64 throw OverflowException.
                case byte or sbyte or short or ushort or int or uint or long or ulong:
                    WriteInteger(Convert.ToInt64(value));
                    break;
                // Floats keep their width: float is written as 0x35 plus 4 little-endian bytes and
                // double as 0x36 plus 8, so each decodes back to the same type.
                case float f:
                    WriteByte(0x35);
                    var floatBytes = new byte[4];
                    BinaryPrimitives.WriteSingleLittleEndian(floatBytes, f);
                    WriteBytes(floatBytes);
                    break;
                case double d:
                    WriteByte(0x36);
                    var doubleBytes = new byte[8];
                    BinaryPrimitives.WriteDoubleLittleEndian(doubleBytes, d);
                    WriteBytes(doubleBytes);
                    break;
                case string s:
                    WriteString(s);
                    break;
                case byte[] bytes:
                    WriteByteArray(bytes);
                    break;
                // The read-only dictionary case is tested first, so a Dictionary, which implements
                // both interfaces, goes through it. Both paths produce the same bytes.
                case IReadOnlyDictionary<string, object?> dict:
                    WriteDictionary(dict);
                    break;
                case IDictionary<string, object?> dynDict:
                    WriteDictionary(dynDict);
                    break;
                case IReadOnlyList<object?> list:
                    WriteList(list);
                    break;
                // Any other sequence is copied into a list so WriteList can count the items before
                // writing them.
                case IEnumerable<object?> enumerable:
                    WriteList(enumerable.ToList());
                    break;
                default:
                    throw new NotSupportedException($"OPack cannot encode {value.GetType().FullName}");
            }
        }

        /// <summary>
        /// Ranges are tested smallest first, so each value gets the shortest form that fits. For
        /// example, 5 becomes the single byte 0x0D, -1 becomes 0x30 0xFF, 200 falls outside sbyte
        /// and becomes 0x31 0xC8 0x00, and values outside int use 0x33 with eight bytes.
        /// </summary>
        private void WriteInteger(long value)
        {
            // 0–39 fits in the tag byte itself (0x08..0x2f).
            if (value is >= 0 and <= 39)
            {
                WriteByte((byte)(0x08 + value));
                return;
            }
            if (value is >= sbyte.MinValue and <= sbyte.MaxValue)
            {
                WriteByte(0x30);
                WriteByte((byte)(sbyte)value);
                return;
            }
            if (value is >= short.MinValue and <= short.MaxValue)
            {
                WriteByte(0x31);
                var buf = new byte[2];
                BinaryPrimitives.WriteInt16LittleEndian(buf, (short)value);
                WriteBytes(buf);
                return;
            }
            if (value is >= int.MinValue and <= int.MaxValue)
            {
                WriteByte(0x32);
                var buf = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(buf, (int)value);
                WriteBytes(buf);
                return;
            }
            {
                WriteByte(0x33);
                var buf = new byte[8];
                BinaryPrimitives.WriteInt64LittleEndian(buf, value);
                WriteBytes(buf);
            }
        }

        private void WriteString(string s)
        {
            // Lengths are UTF-8 byte counts, not character counts. A string of 20 two-byte
            // characters is 40 bytes and therefore takes the 0x61 form.
            var utf8 = Encoding.UTF8.GetBytes(s);
            var length = utf8.Length;

            // 0–32: inline string, tag = 0x40 + len.
            if (length <= 32)
            {
                WriteByte((byte)(0x40 + length));
                WriteBytes(utf8);
                return;
            }
            // 33–255: 0x61 length-prefix.
            if (length <= 0xFF)
            {
                WriteByte(0x61);
                WriteByte((byte)length);
                WriteBytes(utf8);
                return;
            }
            // 256–65535: 0x62 length-prefix.
            if (length <= 0xFFFF)
            {
                // For example, 300 bytes gives 0x62 0x2C 0x01 followed by the text.
                WriteByte(0x62);
                var lenBuf = new byte[2];
                BinaryPrimitives.WriteUInt16LittleEndian(lenBuf, (ushort)length);
                WriteBytes(lenBuf);
                WriteBytes(utf8);
                return;
            }
            // The three-byte length is written low byte first, matching the little-endian 2- and
            // 4-byte forms. For example, 0x10000 bytes gives 0x63 0x00 0x00 0x01.
            if (length <= 0xFFFFFF)
            {
                WriteByte(0x63);
                WriteByte((byte)(length & 0xFF));
                WriteByte((byte)((length >> 8) & 0xFF));
                WriteByte((byte)((length >> 16) & 0xFF));
                WriteBytes(utf8);
                return;
            }
            {
                // Beyond 24 bits, the length takes four little-endian bytes under tag 0x64.
                WriteByte(0x64);
                var lenBuf = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(lenBuf, length);
                WriteBytes(lenBuf);
                WriteBytes(utf8);
            }
        }

        /// <summary>
        /// Uses the same length bands as WriteString with tags 0x70+len, 0x91, 0x92 and 0x93. There
        /// is no four-byte form, so arrays longer than 0xFFFFFF bytes are rejected.
        /// </summary>
        private void WriteByteArray(byte[] bytes)
        {
            var length = bytes.Length;
            if (length <= 32)
            {
                WriteByte((byte)(0x70 + length));
                WriteBytes(bytes);
                return;
            }
            if (length <= 0xFF)
            {
                WriteByte(0x91);
                WriteByte((byte)length);
                WriteBytes(bytes);
                return;
            }
            if (length <= 0xFFFF)
            {
                WriteByte(0x92);
                var lenBuf = new byte[2];
                BinaryPrimitives.WriteUInt16LittleEndian(lenBuf, (ushort)length);
                WriteBytes(lenBuf);
                WriteBytes(bytes);
                return;
            }
            if (length <= 0xFFFFFF)
            {
                WriteByte(0x93);
                WriteByte((byte)(length & 0xFF));
                WriteByte((byte)((length >> 8) & 0xFF));
                WriteByte((byte)((length >> 16) & 0xFF));
                WriteBytes(bytes);
                return;
            }
            throw new NotSupportedException($"OPack byte array length {length} exceeds 24-bit limit");
        }

        /// <summary>
        /// Materialising the pairs gives the count up front. Up to 14 pairs, the count sits in the
        /// tag (3 pairs gives 0xE3). Larger dictionaries get 0xEF followed by the pairs and a
        /// closing 0x03, which Read treats as the end marker. Each pair is written as key then
        /// value.
        /// </summary>
        private void WriteDictionary(IEnumerable<KeyValuePair<string, object?>> dict)
        {
            var list = dict.ToList();
            if (list.Count <= 14)
            {
                WriteByte((byte)(0xE0 + list.Count));
                foreach (var (key, val) in list)
                {
                    Write(key);
                    Write(val);
                }
            }
            else
            {
                WriteByte(0xEF);
                foreach (var (key, val) in list)
                {
                    Write(key);
                    Write(val);
                }
                WriteByte(0x03);
            }
        }

        /// <summary>
        /// Lists follow the dictionary rule: 0xD0 + count for up to 14 items (an empty list is
        /// 0xD0), otherwise 0xDF, the items, then 0x03.
        /// </summary>
        private void WriteList(IReadOnlyList<object?> list)
        {
            if (list.Count <= 14)
            {
                WriteByte((byte)(0xD0 + list.Count));
                foreach (var item in list) Write(item);
            }
            else
            {
                WriteByte(0xDF);
                foreach (var item in list) Write(item);
                WriteByte(0x03);
            }
        }
    }

    /// <summary>
    /// Holds the input, a cursor and the back-reference table. Each Read consumes one value
    /// together with all its nested values and leaves Position just past them.
    /// </summary>
    private sealed class Reader
    {
        private readonly byte[] _data;
        /// <summary>
        /// Holds values in the order they finished decoding, and pointer tags index into it. Only
        /// inline integers, strings and byte arrays are added; bools, null, fixed-width numbers,
        /// UUIDs, containers and pointer results are not.
        /// </summary>
        private readonly List<object?> _indexed = new();

        public Reader(byte[] data)
        {
            _data = data;
        }

        public int Position { get; private set; }

        public object? Read()
        {
            if (Position >= _data.Length)
                throw new InvalidDataException("Unexpected end of OPack data");

            // The tag is consumed before dispatch, so each helper starts at the payload. The 0x03
            // end marker has no case here, so meeting it as a value throws as an unknown tag.
            var tag = _data[Position++];
            return tag switch
            {
                0x01 => true,
                0x02 => false,
                0x04 => null,
                0x05 => ReadUuid(),
                0x35 => ReadFloat32(),
                0x36 => ReadFloat64(),
                0x6F => ReadStringNullTerminated(),
                _ when tag is >= 0x08 and <= 0x2F => IndexAndReturn((long)(tag - 0x08)),
                _ when tag is >= 0x30 and <= 0x34 => ReadFixedInt(tag),
                _ when tag is >= 0x40 and <= 0x60 => IndexAndReturn(ReadInlineString(tag)),
                _ when tag is >= 0x61 and <= 0x64 => IndexAndReturn(ReadLengthPrefixedString(tag)),
                _ when tag is >= 0x70 and <= 0x90 => IndexAndReturn(ReadInlineBytes(tag)),
                _ when tag is >= 0x91 and <= 0x93 => IndexAndReturn(ReadLengthPrefixedBytes(tag)),
                _ when tag is >= 0xA0 and <= 0xC4 => ReadPointer(tag),
                _ when tag is >= 0xD0 and <= 0xDF => ReadList(tag),
                _ when tag is >= 0xE0 and <= 0xEF => ReadDictionary(tag),
                _ => throw new InvalidDataException(
                    $"Unknown OPack tag 0x{tag:X2} at offset {Position - 1}")
            };
        }

        /// <summary>
        /// Records a decoded value for later pointers and passes it through unchanged, so a read
        /// can be wrapped inline in the switch.
        /// </summary>
        private T IndexAndReturn<T>(T value)
        {
            _indexed.Add(value);
            return value;
        }

        /// <summary>
        /// Asking for 4 bytes with only 2 left throws InvalidDataException rather than an
        /// out-of-range error. Position moves only after the check passes.
        /// </summary>
        private byte[] ReadFixedBuffer(int length)
        {
            if (Position + length > _data.Length)
                throw new InvalidDataException(
                    $"OPack: requested {length} bytes at {Position} but only {_data.Length - Position} remain");
            var result = new byte[length];
            Buffer.BlockCopy(_data, Position, result, 0, length);
            Position += length;
            return result;
        }

        private Guid ReadUuid()
        {
            var bytes = ReadFixedBuffer(16);
            // The bigEndian flag matches the Writer's ToByteArray(bigEndian: true), so a Guid
            // round-trips unchanged.
            return new Guid(bytes, bigEndian: true);
        }

        private float ReadFloat32()
        {
            var bytes = ReadFixedBuffer(4);
            return BinaryPrimitives.ReadSingleLittleEndian(bytes);
        }

        private double ReadFloat64()
        {
            var bytes = ReadFixedBuffer(8);
            return BinaryPrimitives.ReadDoubleLittleEndian(bytes);
        }

        private object? ReadFixedInt(byte tag)
        {
            switch (tag)
            {
                case 0x30:
                    var b8 = ReadFixedBuffer(1);
                    // Each width is sign-extended to long; for example, 0xFF after tag 0x30 reads
                    // as -1. Tag 0x34 passes its 16 bytes to the BigInteger byte-array
                    // constructor, which reads them as little-endian two's complement.
                    return (long)(sbyte)b8[0];
                case 0x31:
                    var b16 = ReadFixedBuffer(2);
                    return (long)BinaryPrimitives.ReadInt16LittleEndian(b16);
                case 0x32:
                    var b32 = ReadFixedBuffer(4);
                    return (long)BinaryPrimitives.ReadInt32LittleEndian(b32);
                case 0x33:
                    var b64 = ReadFixedBuffer(8);
                    return BinaryPrimitives.ReadInt64LittleEndian(b64);
                case 0x34:
                    var bi = ReadFixedBuffer(16);
                    return new BigInteger(bi);
            }
            throw new InvalidDataException($"Unreachable fixed-int tag 0x{tag:X2}");
        }

        private string ReadInlineString(byte tag)
        {
            // Tags 0x40–0x60 carry lengths 0–32; for example, 0x45 reads five UTF-8 bytes.
            var length = tag - 0x40;
            var bytes = ReadFixedBuffer(length);
            return Encoding.UTF8.GetString(bytes);
        }

        private string ReadLengthPrefixedString(byte tag)
        {
            // Tags 0x61–0x64 give 1–4 length bytes, which are read little-endian before the body.
            var sizeBytes = tag - 0x60;
            var length = ReadUnsignedLittleEndian(sizeBytes);
            var body = ReadFixedBuffer(length);
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>
        /// The 0x6F form has no length. The text runs up to the next 0x03, and that marker is
        /// consumed but not included. If no 0x03 appears before the end of the data, the read
        /// throws.
        /// </summary>
        private string ReadStringNullTerminated()
        {
            var start = Position;
            while (Position < _data.Length && _data[Position] != 0x03)
                Position++;
            if (Position >= _data.Length)
                throw new InvalidDataException("OPack null-terminated string not terminated");
            var length = Position - start;
            var result = Encoding.UTF8.GetString(_data, start, length);
            Position++; // skip 0x03
            // Added here directly because Read does not wrap this tag in IndexAndReturn.
            _indexed.Add(result);
            return result;
        }

        private byte[] ReadInlineBytes(byte tag)
        {
            var length = tag - 0x70;
            return ReadFixedBuffer(length);
        }

        private byte[] ReadLengthPrefixedBytes(byte tag)
        {
            var sizeBytes = tag - 0x90;
            var length = ReadUnsignedLittleEndian(sizeBytes);
            return ReadFixedBuffer(length);
        }

        /// <summary>
        /// Assembles the bytes low byte first; for example, 0x2C 0x01 yields 300.
        /// </summary>
        private int ReadUnsignedLittleEndian(int byteCount)
        {
            var bytes = ReadFixedBuffer(byteCount);
            var value = 0;
            for (var i = 0; i < byteCount; i++)
                value |= bytes[i] << (i * 8);
            return value;
        }

        private object? ReadPointer(byte tag)
        {
            int idx;
            // Tags 0xA0–0xC0 hold the index directly (0xA2 is entry 2). Tags 0xC1–0xC4 are
            // followed by a 1–4 byte little-endian index.
            if (tag <= 0xC0)
                idx = tag - 0xA0;
            else
            {
                var count = tag - 0xC0;
                idx = ReadUnsignedLittleEndian(count);
            }
            if (idx < 0 || idx >= _indexed.Count)
                throw new InvalidDataException(
                    $"OPack pointer index {idx} out of range [0, {_indexed.Count})");
            // The stored object itself is returned, so a pointer to a byte array yields the same
            // array instance as the earlier value.
            return _indexed[idx];
        }

        private List<object?> ReadList(byte tag)
        {
            var list = new List<object?>();
            // 0xDF lists run until a 0x03 appears where the next item would start. The check only
            // peeks, and Read consumes each item whole, so bytes inside nested items are never
            // tested.
            if (tag == 0xDF)
            {
                while (Position < _data.Length && _data[Position] != 0x03)
                    list.Add(Read());
                if (Position >= _data.Length)
                    throw new InvalidDataException("OPack null-terminated list not terminated");
                Position++; // consume 0x03
            }
            else
            {
                // Counted lists read exactly count values; 0xD3 reads three, however many bytes
                // they span.
                var count = tag - 0xD0;
                for (var i = 0; i < count; i++)
                    list.Add(Read());
            }
            return list;
        }

        private Dictionary<string, object?> ReadDictionary(byte tag)
        {
            var dict = new Dictionary<string, object?>();
            if (tag == 0xEF)
            {
                while (Position < _data.Length && _data[Position] != 0x03)
                {
                    var key = ReadDictKey();
                    var value = Read();
                    // Assignment rather than Add means a repeated key keeps its last value instead
                    // of throwing.
                    dict[key] = value;
                }
                if (Position >= _data.Length)
                    throw new InvalidDataException("OPack null-terminated dictionary not terminated");
                Position++; // consume 0x03
            }
            else
            {
                var count = tag - 0xE0;
                for (var i = 0; i < count; i++)
                {
                    var key = ReadDictKey();
                    var value = Read();
                    dict[key] = value;
                }
            }
            return dict;
        }

        private string ReadDictKey()
        {
            // Keys go through the full Read, so a key may be a pointer or an inline integer.
            // Integer keys are stored as decimal text; for example, tag 0x0D becomes "5".
            var key = Read();
            return key switch
            {
                string s => s,
                long l => l.ToString(),
                int i => i.ToString(),
                _ => throw new InvalidDataException(
                    $"OPack dictionary key must be string or int, got {key?.GetType().Name ?? "null"}")
            };
        }
    }
}
