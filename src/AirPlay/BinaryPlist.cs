using System.Buffers.Binary;
using System.Text;

namespace AppleTvHomeKit.AirPlay;

/// <summary>
/// Minimal Apple Binary Property List (bplist00) reader and writer.
///
/// We hand-implement rather than pull in a plist library because the subset
/// AirPlay needs is small (dict / array / int / data / string / bool / null)
/// and a hand-rolled encoder gives us precise control over byte layout —
/// plist libraries occasionally emit different offset widths than real
/// AirPlay devices expect, which manifests as ""Setup rejected: kCFError
/// Null"" with no helpful diagnostic.
///
/// Format reference: https://opensource.apple.com/source/CF/CF-1151.1/CFBinaryPList.c
/// </summary>
internal static class BinaryPlist
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("bplist00");

    /// <summary>
    /// Encode a Dictionary/List-tree of supported CF types to bplist00.
    /// Supported input types: <see langword="null"/>, <see cref="string"/>,
    /// <see cref="byte"/>[], <see cref="IDictionary{string, object}"/>,
    /// <see cref="IList{object}"/>, and the primitive numeric/bool types.
    /// </summary>
    public static byte[] Encode(object? root)
    {
        var w = new BplistWriter();
        w.CollectAndEncode(root);
        return w.Finish();
    }

    /// <summary>
    /// Decode a bplist00 byte blob to a tree of supported CF types.
    /// Returns <see cref="byte"/>[] for data, <see cref="string"/> for
    /// strings, <see cref="Dictionary{string,object}"/> for dicts,
    /// <see cref="List{object}"/> for arrays, primitive numbers, bools,
    /// or null.
    /// </summary>
    public static object? Decode(ReadOnlySpan<byte> bytes)
    {
        // The smallest parseable payload is the 8-byte magic plus the 32-byte trailer. Checking
        // the length first keeps the trailer slice below in bounds.
        if (bytes.Length < 40 || !bytes.Slice(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException("Not a bplist00 payload");

        int trailerStart = bytes.Length - 32;
        var trailer = bytes.Slice(trailerStart, 32);
        // Trailer layout: 6 unused bytes, the offset-table entry width at byte 6, the
        // object-reference width at byte 7, then three big-endian 64-bit fields: object count,
        // root index and offset-table start.
        byte offsetSize = trailer[6];
        byte refSize = trailer[7];
        ulong numObjects = BinaryPrimitives.ReadUInt64BigEndian(trailer.Slice(8, 8));
        ulong rootIndex = BinaryPrimitives.ReadUInt64BigEndian(trailer.Slice(16, 8));
        ulong offsetTableStart = BinaryPrimitives.ReadUInt64BigEndian(trailer.Slice(24, 8));

        // A width outside 1..8 would overflow the 64-bit accumulators in the readers. A zero
        // offsetSize would also divide by zero in the check below.
        if (offsetSize is < 1 or > 8 || refSize is < 1 or > 8)
            throw new InvalidDataException("bplist trailer has invalid offset or reference size");
        // The offset table must lie between the magic and the trailer and hold numObjects entries.
        // For example, a table at 100 with the trailer at 120 and 2-byte entries allows at most 10
        // objects. Bounding everything by trailerStart also keeps the int casts below from
        // truncating.
        if (offsetTableStart < 8 || offsetTableStart > (ulong)trailerStart
            || numObjects > ((ulong)trailerStart - offsetTableStart) / offsetSize
            || rootIndex >= numObjects)
            throw new InvalidDataException("bplist trailer is inconsistent with payload size");

        var offsets = new int[(int)numObjects];
        for (int i = 0; i < offsets.Length; i++)
        {
            int p = (int)offsetTableStart + i * offsetSize;
            ulong off = ReadUIntBigEndian(bytes.Slice(p, offsetSize));
            // Every object must start after the magic and before the offset table. ReadObjectAt
            // relies on this to read the marker byte without another bounds check.
            if (off < 8 || off >= offsetTableStart)
                throw new InvalidDataException("bplist object offset out of range");
            offsets[i] = (int)off;
        }

        // The reader works on the whole payload, so object offsets stay absolute.
        var reader = new BplistReader(bytes, offsets, refSize);
        return reader.ReadObject((int)rootIndex);
    }

    // -------------------------- Reader helpers -------------------------

    private static long ReadIntBigEndian(ReadOnlySpan<byte> span)
    {
        // Bytes are folded most significant first. An 8-byte value fills the long, so its top bit
        // becomes the sign. 1-, 2- and 4-byte values always come out non-negative.
        long accum = 0;
        foreach (var b in span) accum = (accum << 8) | b;
        // For 1/2/4-byte encodings, bplist sign-extends: values 0..N where
        // N < 2^(bits-1) are unsigned, so we don't need to do anything fancy.
        // For 8-byte (64-bit) encodings treat as signed already (BigEndian
        // long read above). The encoder always emits 8 bytes for negatives.
        return accum;
    }

    /// <summary>
    /// Unsigned counterpart used for offsets, references and lengths. Widths above 8 would shift
    /// high bytes out, which is why Decode caps both sizes at 8.
    /// </summary>
    private static ulong ReadUIntBigEndian(ReadOnlySpan<byte> span)
    {
        ulong accum = 0;
        foreach (var b in span) accum = (accum << 8) | b;
        return accum;
    }

    // -------------------------- Encoder ---------------------------------

    /// <summary>
    /// Internal state for one Encode() call. Two passes:
    ///   1) walk the tree depth-first, assigning every node a stable
    ///      object-table index, and recording child-index lists for
    ///      compounds (so phase 2 has everything it needs);
    ///   2) emit one body slot per node in index order, computing byte
    ///      offsets as we go.
    /// </summary>
    private sealed class BplistWriter
    {
        public void CollectAndEncode(object? root)
        {
            // Every index must be assigned before any body is written, because compound objects
            // reference children that are emitted later. The reference width comes from the
            // highest index: for example, 300 objects need 2-byte references.
            int rootIdx = CollectObject(root);
            int refSize = MinSize(_objects.Count - 1);
            foreach (var node in _objects)
            {
                // These offsets are relative to the body start; Finish adds the magic's 8 bytes.
                _offsets.Add(_body.Position);
                EncodeObject(node, refSize);
            }
            RootIndex = rootIdx;
            RefSize = refSize;
        }

        private int RootIndex { get; set; }

        private int RefSize { get; set; }

        /// <summary>
        /// Assemble the final byte stream:
        ///   magic (8) | body (N) | offsetTable (M * O) | trailer (32).
        /// </summary>
        public byte[] Finish()
        {
            using var full = new MemoryStream();
            full.Write(Magic, 0, Magic.Length);

            byte[] body = _body.ToArray();
            long bodyStart = full.Position;
            full.Write(body, 0, body.Length);

            long offsetTableStart = full.Position;
            // The last offset is the largest because objects are emitted in index order.
            long maxOffset = _offsets.Count == 0 ? 0L : _offsets[^1] + bodyStart;
            // For example, a last object at absolute offset 70000 needs 4-byte table entries.
            int offsetSize = MinSize((int)maxOffset);
            foreach (var off in _offsets)
            {
                WriteUIntBigEndian(full, (ulong)(off + bodyStart), offsetSize);
            }

            // The first six trailer bytes stay zero; the remaining fields mirror what Decode
            // reads.
            var trailer = new byte[32];
            trailer[6] = (byte)offsetSize;
            trailer[7] = (byte)RefSize;
            BinaryPrimitives.WriteUInt64BigEndian(trailer.AsSpan(8, 8), (ulong)_objects.Count);
            BinaryPrimitives.WriteUInt64BigEndian(trailer.AsSpan(16, 8), (ulong)RootIndex);
            BinaryPrimitives.WriteUInt64BigEndian(trailer.AsSpan(24, 8), (ulong)offsetTableStart);
            full.Write(trailer, 0, 32);

            return full.ToArray();
        }

        /// <summary>
        /// Pass 1: walk the input tree once, assigning each node a unique
        /// index in <see cref="_objects"/>. Strings with identical content
        /// collapse to one slot. A dict reserves its own slot first, then
        /// each entry's key and value are assigned slots in turn; the key
        /// and value index lists are stored for pass 2.
        /// </summary>
        private int CollectObject(object? obj)
        {
            if (obj is null)
            {
                // Each null gets its own slot; only strings are shared.
                return Append(null);
            }
            if (obj is string s)
            {
                // Reuse identical-content strings; saves space on schemas
                // with many "params" or repeated label keys.
                foreach (var (existing, idx) in _stringIndex)
                    if (existing == s) return idx;
                // The lookup above is a linear ordinal scan, so each new string costs one pass
                // over the strings seen so far.
                int newIdx = Append(s);
                _stringIndex.Add((s, newIdx));
                return newIdx;
            }
            if (obj is IDictionary<string, object?> d)
            {
                // Reserving the slot before recursing gives the dict a lower index than all of its
                // descendants. Its key and value index lists are stored under that index for pass
                // 2.
                int dictIdx = Append(d);  // reserve the dict's slot first
                var childIndices = new int[d.Count];
                var valueIndices = new int[d.Count];
                int i = 0;
                foreach (var kv in d)
                {
                    // Keys and values are collected alternately, so they interleave in the object
                    // table. The stored lists still give all keys first, then all values.
                    childIndices[i] = CollectObject(kv.Key);
                    valueIndices[i] = CollectObject(kv.Value);
                    i++;
                }
                _dictChildren[dictIdx] = (childIndices, valueIndices);
                return dictIdx;
            }
            if (obj is IList<object?> list)
            {
                int arrIdx = Append(list);
                var elementIndices = new int[list.Count];
                for (int i = 0; i < list.Count; i++)
                    elementIndices[i] = CollectObject(list[i]);
                _arrayChildren[arrIdx] = elementIndices;
                return arrIdx;
            }
            // Primitives (bool, int, long, byte[]) and any other CF type the
            // caller hands us — just give them a slot.
            return Append(obj);
        }

        private int Append(object? obj)
        {
            int idx = _objects.Count;
            _objects.Add(obj);
            return idx;
        }

        private void EncodeObject(object? obj, int refSize)
        {
            switch (obj)
            {
                case null:
                    _body.WriteByte(0x00);
                    break;
                case bool b:
                    _body.WriteByte((byte)(b ? 0x09 : 0x08));
                    break;
                case string s:
                    EncodeString(s);
                    break;
                case byte[] data:
                    EncodeData(data);
                    break;
                // A ulong above long.MaxValue makes Convert.ToInt64 throw OverflowException.
                case int or uint or long or ulong or short or ushort or byte or sbyte:
                    // Numeric leaf types → integer object.
                    EncodeInt(Convert.ToInt64(obj));
                    break;
                case IDictionary<string, object?> d:
                {
                    var (keys, values) = _dictChildren[_objects.IndexOf(obj)];
                    // The count is the number of pairs. It is followed by count key references,
                    // then count value references.
                    WriteMarker(0xD0, d.Count);
                    foreach (var k in keys) WriteUIntToBody((ulong)k, refSize);
                    foreach (var v in values) WriteUIntToBody((ulong)v, refSize);
                    break;
                }
                case IList<object?> l:
                {
                    var elements = _arrayChildren[_objects.IndexOf(obj)];
                    WriteMarker(0xA0, l.Count);
                    foreach (var i in elements) WriteUIntToBody((ulong)i, refSize);
                    break;
                }
                default:
                    throw new NotSupportedException("bplist encode: unsupported type " + obj.GetType().FullName);
            }
        }

        private void EncodeString(string s)
        {
            // Always emit ASCII if the string is pure ASCII, UTF-16BE otherwise.
            // Apple's reader can read UTF-8 too but our payloads are ASCII
            // in practice; UTF-16BE is a defensive fallback.
            bool ascii = true;
            foreach (var ch in s)
            {
                // A single char above 127 switches the whole string to UTF-16BE.
                if (ch > 127) { ascii = false; break; }
            }

            if (ascii)
            {
                // The ASCII marker length is a byte count, and here it equals s.Length because
                // every char is one byte.
                WriteMarker(0x50, s.Length);
                var raw = Encoding.ASCII.GetBytes(s);
                _body.Write(raw, 0, raw.Length);
            }
            else
            {
                // The UTF-16 marker length counts 16-bit units, not bytes; Decode doubles it.
                WriteMarker(0x60, s.Length);
                var raw = Encoding.BigEndianUnicode.GetBytes(s);
                _body.Write(raw, 0, raw.Length);
            }
        }

        private void EncodeData(byte[] data)
        {
            WriteMarker(0x40, data.Length);
            _body.Write(data, 0, data.Length);
        }

        private void EncodeInt(long value)
        {
            // Pick the smallest unsigned-big-endian width that fits the value.
            // Negative numbers always emit 8 bytes so they round-trip cleanly
            // through Read (Read treats 8-byte as signed; Apple does the same).
            int size;
            // Negative values use 8 bytes so the full two's complement is written and the reader's
            // 64-bit fold restores the sign. For example, -1 is written as eight 0xFF bytes.
            if (value < 0) size = 8;
            else if (value <= 0xFF) size = 1;
            else if (value <= 0xFFFF) size = 2;
            else if (value <= 0xFFFFFFFFL) size = 4;
            else size = 8;

            // The marker's low nibble is log2 of the width, giving 0x10..0x13. For example, 300
            // needs 2 bytes and is written as 0x11 0x01 0x2C.
            int logSize = size switch { 1 => 0, 2 => 1, 4 => 2, 8 => 3, _ => 3 };
            _body.WriteByte((byte)(0x10 | logSize));
            WriteUIntToBody((ulong)value, size);
        }

        private void WriteMarker(byte baseMarker, int length)
        {
            // Lengths up to 14 fit in the low nibble. 0x0F means an integer object with the real
            // length follows. For example, 20 data bytes start 0x4F 0x10 0x14.
            if (length < 15)
            {
                _body.WriteByte((byte)(baseMarker | length));
            }
            else
            {
                _body.WriteByte((byte)(baseMarker | 0x0F));
                EncodeInt(length);
            }
        }

        private void WriteUIntToBody(ulong value, int size)
        {
            // Big-endian, keeping only the low size bytes of value.
            for (int i = size - 1; i >= 0; i--)
                _body.WriteByte((byte)(value >> (i * 8)));
        }

        private static void WriteUIntBigEndian(Stream s, ulong value, int size)
        {
            for (int i = size - 1; i >= 0; i--)
                s.WriteByte((byte)(value >> (i * 8)));
        }

        private static int MinSize(int max)
        {
            // Picks the smallest of 1, 2 or 4 bytes that can hold max.
            if (max < (1 << 8)) return 1;
            if (max < (1 << 16)) return 2;
            return 4;
        }

        private readonly List<object?> _objects = new();
        private readonly List<long> _offsets = new();
        private readonly MemoryStream _body = new();
        private readonly List<(string Key, int Index)> _stringIndex = new();
        private readonly Dictionary<int, (int[] Keys, int[] Values)> _dictChildren = new();
        private readonly Dictionary<int, int[]> _arrayChildren = new();
    }

    // -------------------------- Reader internals ------------------------

    private ref struct BplistReader
    {
        private readonly ReadOnlySpan<byte> _bytes;
        private readonly int[] _offsets;
        private readonly int _refSize;
        /// <summary>
        /// Set while an object is being read. A reference back to an object still in progress is a
        /// cycle, and rejecting it stops unbounded recursion.
        /// </summary>
        private readonly bool[] _inProgress;

        public BplistReader(ReadOnlySpan<byte> bytes, int[] offsets, int refSize)
        {
            _bytes = bytes;
            _offsets = offsets;
            _refSize = refSize;
            _inProgress = new bool[offsets.Length];
        }

        public object? ReadObject(int index)
        {
            if (index < 0 || index >= _offsets.Length)
                throw new InvalidDataException("bplist object reference out of range");
            if (_inProgress[index])
                throw new InvalidDataException("bplist contains a cyclic object reference");
            _inProgress[index] = true;
            try
            {
                return ReadObjectAt(index);
            }
            finally
            {
                // Cleared on exit so one object may be shared by several parents, such as a
                // deduplicated string, without being taken for a cycle.
                _inProgress[index] = false;
            }
        }

        private ReadOnlySpan<byte> SliceChecked(int start, long length)
        {
            // The length is a long so products like count * refSize are checked without int
            // overflow. Comparing against _bytes.Length - start avoids overflowing start + length.
            if (start < 0 || length < 0 || start > _bytes.Length || length > _bytes.Length - start)
                throw new InvalidDataException("bplist object extends past end of payload");
            return _bytes.Slice(start, (int)length);
        }

        private int ReadRef(long pos)
        {
            // Position arithmetic is done in long, and a position beyond int range cannot lie
            // inside the payload.
            if (pos > int.MaxValue)
                throw new InvalidDataException("bplist object extends past end of payload");
            ulong idx = ReadUIntBigEndian(SliceChecked((int)pos, _refSize));
            if (idx >= (ulong)_offsets.Length)
                throw new InvalidDataException("bplist object reference out of range");
            return (int)idx;
        }

        private object? ReadObjectAt(int index)
        {
            int pos = _offsets[index];
            byte marker = _bytes[pos];
            byte kind = (byte)(marker & 0xF0);
            byte low = (byte)(marker & 0x0F);

            switch (kind)
            {
                case 0x00:
                    // Singletons: null/false/true/fill.
                    if (marker == 0x00) return null;
                    if (marker == 0x08) return false;
                    if (marker == 0x09) return true;
                    throw new InvalidDataException($"Unexpected marker 0x{marker:X2}");
                case 0x10:
                {
                    // The width is 1 << low, so nibbles 0..3 give 1, 2, 4 and 8 bytes.
                    int size = 1 << low;
                    return ReadIntBigEndian(SliceChecked(pos + 1, size));
                }
                case 0x40:
                {
                    var (len, lenStart) = ReadLength(pos, low);
                    return SliceChecked(lenStart, len).ToArray();
                }
                case 0x50:
                {
                    var (len, lenStart) = ReadLength(pos, low);
                    return Encoding.ASCII.GetString(SliceChecked(lenStart, len));
                }
                case 0x60:
                {
                    var (len, lenStart) = ReadLength(pos, low);
                    // The length counts UTF-16 units, so the byte count is twice that, computed in
                    // long.
                    long byteCount = (long)len * 2;
                    return Encoding.BigEndianUnicode.GetString(SliceChecked(lenStart, byteCount));
                }
                case 0xA0:
                {
                    var (count, arrStart) = ReadLength(pos, low);
                    // The whole reference block is validated before the list is allocated with
                    // capacity count. A forged count therefore fails before any large allocation.
                    SliceChecked(arrStart, (long)count * _refSize);
                    var items = new List<object?>(count);
                    for (int i = 0; i < count; i++)
                    {
                        int refIdx = ReadRef(arrStart + (long)i * _refSize);
                        items.Add(ReadObject(refIdx));
                    }
                    return items;
                }
                case 0xD0:
                {
                    var (count, dictStart) = ReadLength(pos, low);
                    // The keys block is followed by the values block, each count * refSize bytes
                    // long.
                    SliceChecked(dictStart, (long)count * 2 * _refSize);
                    int keysStart = dictStart;
                    long valsStart = dictStart + (long)count * _refSize;
                    var d = new Dictionary<string, object?>(count);
                    for (int i = 0; i < count; i++)
                    {
                        int keyRefIdx = ReadRef(keysStart + (long)i * _refSize);
                        int valRefIdx = ReadRef(valsStart + (long)i * _refSize);
                        // Non-string keys are rejected. A repeated key overwrites the earlier
                        // value.
                        var key = ReadObject(keyRefIdx) as string
                            ?? throw new InvalidDataException("bplist dict key was not a string");
                        d[key] = ReadObject(valRefIdx);
                    }
                    return d;
                }
                default:
                    throw new InvalidDataException($"Unsupported bplist marker 0x{marker:X2}");
            }
        }

        /// <summary>
        /// Read the extended-length prefix for compound types.
        /// Returns (length, position of contents start).
        /// </summary>
        private (int Length, int ContentStart) ReadLength(int pos, int lowNibble)
        {
            // A short length lives in the marker itself, and content starts on the next byte.
            if (lowNibble != 0x0F) return (lowNibble, pos + 1);
            // Next byte is an integer marker (0001 NNNN).
            byte nested = SliceChecked(pos + 1, 1)[0];
            if ((nested & 0xF0) != 0x10)
                throw new InvalidDataException("bplist extended-length marker missing");
            int nestedSize = 1 << (nested & 0x0F);
            ulong len = ReadUIntBigEndian(SliceChecked(pos + 2, nestedSize));
            // Rejects lengths larger than the payload, which also keeps the int cast from
            // wrapping.
            if (len > (ulong)_bytes.Length)
                throw new InvalidDataException("bplist object length exceeds payload size");
            // Content follows the marker, the nested integer marker and its nestedSize bytes. For
            // example, 0x4F 0x10 0x14 puts the content at pos + 3.
            return ((int)len, pos + 2 + nestedSize);
        }
    }
}
