using System.Buffers.Binary;
using Google.Protobuf;

namespace AppleTvHomeKit.AirPlay.Mrp;

/// <summary>
/// Encode/decode the 32-byte DataStream head placed in front of every MRP
/// protobuf message:
///
/// <code>
///   offset  size  field         values
///   ------  ----  ------------  ---------------------------------------
///   0       4     size          total frame length (header + payload), big-endian
///   4       12    messageType   "sync" or "rply" (ASCII, NUL-padded)
///   16      4     command       "comm" or 0x00000000 (none)
///   20      8     seqno         big-endian
///   28      4     unused
///  ----  ----
///   32            payload       plist with {"params": {"data": &lt;varint-prefixed protobuf&gt;}}
/// </code>
/// </summary>
internal static class DataStreamFraming
{
    public const int HeaderSize = 32;

    /// <summary>
    /// Both labels are stored as 12 bytes, NUL-padded, to match header offsets 4..15.
    /// </summary>
    private static readonly byte[] MessageTypeSync = BuildMessageType("sync");
    private static readonly byte[] MessageTypeReply = BuildMessageType("rply");
    private static readonly byte[] CommandComm = "comm"u8.ToArray();
    private static readonly byte[] CommandZero = new byte[4];

    public enum FrameKind { Sync, Reply }
    public enum FrameCommand { Comm, Zero }

    public sealed record Frame(FrameKind Kind, FrameCommand Command, ulong Seqno, byte[] Payload);

    /// <summary>Encode a protobuf message into a wire frame (32-byte header + plist body).</summary>
    public static byte[] EncodeProtobufFrame(IMessage message, ulong seqno)
    {
        var payload = EncodeVarintPrefixedProtobuf(message);
        var body = EncodePayloadPlist(payload);
        return BuildFrame(MessageTypeSync, CommandComm, seqno, body);
    }

    /// <summary>Encode an empty reply frame.</summary>
    public static byte[] EncodeEmptyReplyFrame(ulong seqno)
    {
        return BuildFrame(MessageTypeReply, CommandZero, seqno, Array.Empty<byte>());
    }

    /// <summary>Protobuf bytes prefixed with their varint length.</summary>
    private static byte[] EncodeVarintPrefixedProtobuf(IMessage message)
    {
        var raw = message.ToByteArray();
        // The extra 5 bytes of capacity cover any int length as a varint (at most 5 bytes).
        var output = new List<byte>(raw.Length + 5);
        WriteVarint(output, (ulong)raw.Length);
        output.AddRange(raw);
        return output.ToArray();
    }

    /// <summary>Wrap bytes in <c>{"params": {"data": bytes}}</c> and binary-plist encode.</summary>
    private static byte[] EncodePayloadPlist(byte[] innerData)
    {
        var payload = new Dictionary<string, object?>
        {
            ["params"] = new Dictionary<string, object?>
            {
                ["data"] = innerData,
            },
        };
        return BinaryPlist.Encode(payload);
    }

    private static byte[] BuildFrame(byte[] messageType, byte[] command, ulong seqno, byte[] payload)
    {
        // The size field counts the header too. An empty reply frame is 32 bytes with size
        // 0x00000020.
        var totalLen = HeaderSize + payload.Length;
        var frame = new byte[totalLen];
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(0, 4), (uint)totalLen);
        // bytes 4..15 hold the NUL-padded messageType.
        Buffer.BlockCopy(messageType, 0, frame, 4, 12);
        Buffer.BlockCopy(command, 0, frame, 16, 4);
        BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(20, 8), seqno);
        Buffer.BlockCopy(payload, 0, frame, HeaderSize, payload.Length);
        return frame;
    }

    // ── decode side ────────────────────────────────────────────────────────

    /// <summary>
    /// Try to decode one full DataStream frame from the start of <paramref name="buffer"/>.
    /// Returns true with the frame + bytes consumed, or false if the buffer doesn't yet contain
    /// a full header + body. Throws InvalidDataException for malformed framing.
    /// </summary>
    public static bool TryDecodeFrame(ReadOnlySpan<byte> buffer, out Frame? frame, out int consumed)
    {
        frame = null;
        consumed = 0;

        // Four bytes are needed before the size field can be read.
        if (buffer.Length < 4) return false;
        // Sizes above int.MaxValue turn negative here and are then rejected as too small.
        var totalLen = (int)BinaryPrimitives.ReadUInt32BigEndian(buffer[..4]);
        if (totalLen < HeaderSize)
            throw new InvalidDataException($"DataStream frame too small: {totalLen}");
        // An incomplete frame consumes nothing; the caller retries with more bytes.
        if (buffer.Length < totalLen) return false;

        var messageType = buffer.Slice(4, 12);
        var command = buffer.Slice(16, 4);
        var seqno = BinaryPrimitives.ReadUInt64BigEndian(buffer.Slice(20, 8));
        // The payload is copied so the Frame stays valid after the caller's buffer is reused.
        var payload = buffer.Slice(HeaderSize, totalLen - HeaderSize).ToArray();

        // An unrecognised messageType is treated as Sync.
        var kind = messageType.SequenceEqual(MessageTypeSync)
            ? FrameKind.Sync
            : messageType.SequenceEqual(MessageTypeReply)
                ? FrameKind.Reply
                : FrameKind.Sync;
        // Any command other than "comm", not only all zeros, maps to Zero.
        var cmd = command.SequenceEqual(CommandComm) ? FrameCommand.Comm : FrameCommand.Zero;

        frame = new Frame(kind, cmd, seqno, payload);
        consumed = totalLen;
        return true;
    }

    /// <summary>
    /// Unwrap the inner varint-prefixed protobuf(s) from a decoded frame's plist payload.
    /// One frame can carry multiple back-to-back protos.
    /// </summary>
    public static IReadOnlyList<byte[]> ExtractProtobufsFromFramePayload(ReadOnlySpan<byte> framePayload)
    {
        // Any missing or wrongly typed level below yields an empty list instead of throwing.
        if (framePayload.IsEmpty) return Array.Empty<byte[]>();

        var plist = BinaryPlist.Decode(framePayload) as IDictionary<string, object?>;
        if (plist is null) return Array.Empty<byte[]>();
        if (!plist.TryGetValue("params", out var paramsObj)) return Array.Empty<byte[]>();
        if (paramsObj is not IDictionary<string, object?> paramsDict) return Array.Empty<byte[]>();
        if (!paramsDict.TryGetValue("data", out var dataObj)) return Array.Empty<byte[]>();
        if (dataObj is not byte[] data || data.Length == 0) return Array.Empty<byte[]>();

        return SplitVarintPrefixed(data);
    }

    private static IReadOnlyList<byte[]> SplitVarintPrefixed(byte[] data, bool rawIfUnsplit = true)
    {
        // Some frames carry raw protobuf without a varint prefix; its first byte is 0x08 (the tag
        // of varint field 1). A length prefix of 8 is 0x08 as well, so such data is returned whole
        // as one raw protobuf only when it does not split into prefixed chunks.
        if (rawIfUnsplit && data.Length > 0 && data[0] == 0x08)
        {
            try { return SplitVarintPrefixed(data, false); }
            catch (InvalidDataException) { return new[] { data }; }
        }

        var chunks = new List<byte[]>();
        var pos = 0;
        while (pos < data.Length)
        {
            var length = (int)ReadVarint(data, ref pos);
            // Lengths of 2^31 or more turn negative after the cast and are rejected. A zero length
            // adds an empty chunk.
            if (length < 0 || pos + length > data.Length)
                throw new InvalidDataException("Malformed varint-prefixed protobuf stream");
            var chunk = new byte[length];
            Buffer.BlockCopy(data, pos, chunk, 0, length);
            chunks.Add(chunk);
            pos += length;
        }
        return chunks;
    }

    private static void WriteVarint(List<byte> output, ulong value)
    {
        // Seven bits per byte, low group first, high bit set on all but the last: 300 encodes as
        // 0xAC 0x02.
        while (value >= 0x80)
        {
            output.Add((byte)((value & 0x7F) | 0x80));
            value >>= 7;
        }
        output.Add((byte)value);
    }

    private static ulong ReadVarint(byte[] buffer, ref int pos)
    {
        ulong value = 0;
        var shift = 0;
        while (true)
        {
            if (pos >= buffer.Length) throw new InvalidDataException("Truncated varint");
            var b = buffer[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
            shift += 7;
            // This caps a varint at 10 bytes.
            if (shift >= 64) throw new InvalidDataException("Varint too large");
        }
    }

    private static byte[] BuildMessageType(string label)
    {
        var bytes = new byte[12];
        var ascii = System.Text.Encoding.ASCII.GetBytes(label);
        // Only 4 characters are accepted even though 12 bytes are reserved. Shorter labels leave
        // trailing NULs.
        if (ascii.Length > 4) throw new ArgumentException("label must be 4 chars or fewer");
        Buffer.BlockCopy(ascii, 0, bytes, 0, ascii.Length);
        return bytes;
    }
}
