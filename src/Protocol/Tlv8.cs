namespace AppleTvHomeKit.Protocol;

/// <summary>
/// A single TLV8 entry. Values longer than 255 bytes are fragmented across
/// successive entries with the same <see cref="Type" />;
/// <see cref="Tlv8.Decode" /> reassembles them, <see cref="Tlv8.Encode" />
/// fragments.
/// </summary>
public readonly record struct TlvEntry(TlvType Type, byte[] Value)
{
    public static TlvEntry OfByte(TlvType type, byte value) => new(type, new[] { value });
    public static TlvEntry Empty(TlvType type) => new(type, Array.Empty<byte>());
}

/// <summary>
/// TLV8 wire codec — the HAP message format used by the pairing steps.
/// Type byte first, then a one-byte value length, then the value; a
/// zero-length entry is an explicit "present and empty", distinct from absence.
/// </summary>
public static class Tlv8
{
    private const int MaxFragment = 255;

    public static byte[] Encode(IReadOnlyList<TlvEntry> entries)
    {
        // The first pass sizes the output exactly. A 300-byte value needs 2 fragments (255 + 45)
        // with 2 headers, so it takes 304 bytes.
        var totalSize = 0;
        foreach (var entry in entries)
        {
            if (entry.Value.Length == 0)
                totalSize += 2; // type + zero-length, marks explicit "empty"
            else
            {
                var fragments = (entry.Value.Length + MaxFragment - 1) / MaxFragment;
                totalSize += fragments * 2 + entry.Value.Length;
            }
        }

        var result = new byte[totalSize];
        var pos = 0;
        foreach (var entry in entries)
        {
            if (entry.Value.Length == 0)
            {
                result[pos++] = (byte)entry.Type;
                result[pos++] = 0;
                continue;
            }

            // Every fragment repeats the type byte, and only the last fragment can be shorter than
            // 255.
            var offset = 0;
            while (offset < entry.Value.Length)
            {
                var chunk = Math.Min(MaxFragment, entry.Value.Length - offset);
                result[pos++] = (byte)entry.Type;
                result[pos++] = (byte)chunk;
                Array.Copy(entry.Value, offset, result, pos, chunk);
                pos += chunk;
                offset += chunk;
            }
        }
        return result;
    }

    public static List<TlvEntry> Decode(ReadOnlySpan<byte> buffer)
    {
        var entries = new List<TlvEntry>();
        var pos = 0;
        while (pos < buffer.Length)
        {
            if (pos + 2 > buffer.Length)
                throw new FormatException($"Truncated TLV header at offset {pos}");
            var type = (TlvType)buffer[pos];
            var len = buffer[pos + 1];
            pos += 2;
            // The length is one byte, so a single entry holds at most 255 bytes; longer data
            // exists only as fragments.
            if (pos + len > buffer.Length)
                throw new FormatException($"Truncated TLV value at offset {pos}; declared length {len}, remaining {buffer.Length - pos}");
            var value = buffer.Slice(pos, len).ToArray();
            pos += len;

            // Reassemble fragments: values >255 bytes arrive as consecutive TLVs
            // of the same type. Separator entries are never merged.
            if (entries.Count > 0 && entries[^1].Type == type && type != TlvType.Separator)
            {
                // Any adjacent pair of the same type is joined, whatever the earlier length was.
                // Two separate values of one type must therefore be split by a Separator entry. An
                // empty entry followed by one of the same type also merges.
                var prev = entries[^1];
                var combined = new byte[prev.Value.Length + value.Length];
                Buffer.BlockCopy(prev.Value, 0, combined, 0, prev.Value.Length);
                Buffer.BlockCopy(value, 0, combined, prev.Value.Length, value.Length);
                entries[^1] = new TlvEntry(type, combined);
            }
            else
            {
                entries.Add(new TlvEntry(type, value));
            }
        }
        return entries;
    }
}

public static class TlvExtensions
{
    /// <summary>Return the first value for the given TLV type, or null if absent.</summary>
    public static byte[]? TryGetValue(this IReadOnlyList<TlvEntry> entries, TlvType type)
    {
        // Only the first match is returned. After Decode, adjacent fragments are already a single
        // entry.
        foreach (var e in entries) if (e.Type == type) return e.Value;
        return null;
    }

    /// <summary>Return the first value for <paramref name="type" />, throwing if absent.</summary>
    public static byte[] RequireValue(this IReadOnlyList<TlvEntry> entries, TlvType type)
    {
        // A present but empty entry returns an empty array and does not throw.
        return TryGetValue(entries, type) ?? throw new InvalidDataException($"Required TLV {type} missing from message");
    }

    public static byte? TryGetByte(this IReadOnlyList<TlvEntry> entries, TlvType type)
    {
        var v = TryGetValue(entries, type);
        // This returns null both when the entry is absent and when its value is not exactly one
        // byte, including an empty entry.
        return v is { Length: 1 } ? v[0] : null;
    }
}
