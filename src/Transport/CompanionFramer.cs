namespace AppleTvHomeKit.Transport;

/// <summary>
/// One framed message on the Companion link. Wire format: 1-byte type, 3-byte big-endian length, then
/// <c>length</c> bytes of payload. The payload format depends on <see cref="Type"/>; for RPC it is an
/// OPack-encoded dictionary.
/// </summary>
internal readonly record struct CompanionFrame(CompanionFrameType Type, byte[] Payload);

/// <summary>
/// Encodes and decodes the 4-byte header. It holds no state, so both directions can be used from
/// any thread.
/// </summary>
internal static class CompanionFrameCodec
{
    /// <summary>Frame header size in bytes (1 type + 3 length).</summary>
    public const int HeaderSize = 4;

    /// <summary>Maximum payload length encodable in the 24-bit length field.</summary>
    public const int MaxPayloadLength = (1 << 24) - 1; // 16777215

    public static byte[] Encode(CompanionFrameType type, ReadOnlySpan<byte> payload)
    {
        // Without this guard, bits above 24 would be silently dropped by the masks below, and the
        // header would state a shorter length than the payload.
        if (payload.Length > MaxPayloadLength)
            throw new ArgumentException($"Payload length {payload.Length} exceeds maximum {MaxPayloadLength} (24-bit header field)", nameof(payload));
        var buf = new byte[HeaderSize + payload.Length];
        buf[0] = (byte)type;
        buf[1] = (byte)((payload.Length >> 16) & 0xFF);
        buf[2] = (byte)((payload.Length >> 8) & 0xFF);
        buf[3] = (byte)(payload.Length & 0xFF);
        payload.CopyTo(buf.AsSpan(HeaderSize));
        return buf;
    }

    /// <summary>
    /// Attempts to decode exactly one frame from the front of <paramref name="buffer"/>. On success,
    /// <paramref name="frame"/> is set and <paramref name="consumed"/> reports the byte count. On
    /// insufficient data, returns false with both out-params set to defaults — caller should keep
    /// the buffer intact and read more bytes before retrying.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> buffer, out CompanionFrame frame, out int consumed)
    {
        frame = default;
        consumed = 0;
        if (buffer.Length < HeaderSize) return false;

        // The 24-bit big-endian length is at most 16777215, so it and total always fit in an int.
        // For example, header bytes 00 01 00 give 256.
        int length = (buffer[1] << 16) | (buffer[2] << 8) | buffer[3];
        int total = HeaderSize + length;
        // A partial frame consumes nothing, so the caller can append more bytes and call again
        // with the same start.
        if (buffer.Length < total) return false;

        var type = (CompanionFrameType)buffer[0];
        // ToArray copies the payload, so the frame stays valid after the caller reuses or shifts
        // its receive buffer.
        byte[] payload = buffer.Slice(HeaderSize, length).ToArray();
        frame = new CompanionFrame(type, payload);
        consumed = total;
        return true;
    }
}
