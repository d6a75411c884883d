/*
 * Tests of the library's wire codecs: OPack, TLV8, binary plist, Companion frames, the AirPlay
 * data-stream framing that carries MRP protobufs, and HAP session encryption. The tests write the
 * exact expected bytes, check the encoder against them and decode them back. Several then feed
 * truncated or corrupted input and check that the decoder either reports nothing consumed or
 * throws. The helpers Hex, Cat and Seq are shared by all tests and only build byte arrays.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using AppleTvHomeKit.AirPlay;
using AppleTvHomeKit.AirPlay.Mrp;
using AppleTvHomeKit.AirPlay.Mrp.Protobuf;
using AppleTvHomeKit.Protocol;
using AppleTvHomeKit.Transport;
using Google.Protobuf;
using PbPlaybackState = AppleTvHomeKit.AirPlay.Mrp.Protobuf.PlaybackState;

namespace AppleTvHomeKit.Tests;

public class CodecTests
{
    /// <summary>
    /// Spaces are removed first, so expected wire bytes can be written grouped by field.
    /// </summary>
    private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));
    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    /// <summary>
    /// Yields 0, 1, ..., n-1; for n over 256 the byte cast wraps, so Seq(300) ends with 0..43.
    /// </summary>
    private static byte[] Seq(int n) => Enumerable.Range(0, n).Select(i => (byte)i).ToArray();

    [Fact]
    public void OPack_integers_use_the_smallest_width_and_decode_back()
    {
        // The cases sit on each integer width boundary. 0x2F is 0x08 + 39, the largest value held
        // in the tag itself. 0x30, 0x31, 0x32 and 0x33 carry 1, 2, 4 and 8 little-endian bytes
        // (for example, 128 is 80 00). So -1 takes the one-byte form FF.
        var cases = new (long Value, string Wire)[]
        {
            (39, "2F"), // last inline value
            (40, "30 28"), // first 0x30
            (-1, "30 FF"), // negatives never inline
            (128, "31 80 00"), // first 0x31
            (32768, "32 00 80 00 00"), // first 0x32
            (1L << 31, "33 00 00 00 80 00 00 00 00"), // first 0x33
        };
        // Both directions are checked, so each value must also decode back to an equal long.
        foreach (var (value, wire) in cases)
        {
            Assert.Equal(Hex(wire), OPack.Encode(value));
            Assert.Equal(value, OPack.Decode(Hex(wire)));
        }
    }

    [Fact]
    public void OPack_string_and_byte_lengths_switch_form_after_32_bytes()
    {
        var s32 = new string('a', 32);
        // Short strings put the length in the tag, 0x40 + 32 = 0x60; at 33 bytes the tag becomes
        // 0x61 followed by one length byte.
        Assert.Equal(Cat([0x60], Encoding.UTF8.GetBytes(s32)), OPack.Encode(s32));
        // 17 chars but 33 UTF-8 bytes: the threshold counts bytes.
        var s33 = new string('é', 16) + "a";
        var wire = OPack.Encode(s33);
        Assert.Equal(Cat([0x61, 33], Encoding.UTF8.GetBytes(s33)), wire);
        Assert.Equal(s33, OPack.Decode(wire));

        var b32 = Seq(32);
        // Byte arrays follow the same rule from 0x70: 0x70 + 32 = 0x90, and 33 bytes gives 0x91
        // plus a length byte.
        Assert.Equal(Cat([0x90], b32), OPack.Encode(b32));
        var b33 = Seq(33);
        var bwire = OPack.Encode(b33);
        Assert.Equal(Cat([0x91, 33], b33), bwire);
        // Decode returns object, so the cast is needed for a sequence comparison.
        Assert.Equal(b33, (byte[])OPack.Decode(bwire)!);
    }

    [Fact]
    public void OPack_containers_over_14_items_are_terminated_and_round_trip()
    {
        // An array of 14 keeps its count in the tag (0xD0 + 14 = 0xDE) with no terminator; 15
        // switches to 0xDF, and the items are followed by the 0x03 terminator.
        Assert.Equal(0xDE, OPack.Encode(new object?[14].ToList())[0]);
        var list15 = Enumerable.Range(0, 15).Select(i => (object?)(long)i).ToList();
        var lwire = OPack.Encode(list15);
        Assert.Equal(0xDF, lwire[0]);
        Assert.Equal(0x03, lwire[^1]);
        Assert.Equal(list15, (List<object?>)OPack.Decode(lwire)!);

        var dict15 = Enumerable.Range(0, 15).ToDictionary(i => "k" + i, i => (object?)("v" + i));
        var dwire = OPack.Encode(dict15);
        // Dictionaries use the same scheme from 0xE0, so 15 pairs give 0xEF and end in 0x03.
        Assert.Equal(0xEF, dwire[0]);
        Assert.Equal(0x03, dwire[^1]);
        // A value after the container proves the terminator was consumed.
        var outer = (List<object?>)OPack.Decode(OPack.Encode(new List<object?> { dict15, "after" }))!;
        Assert.Equal(dict15, (Dictionary<string, object?>)outer[0]!);
        Assert.Equal("after", outer[1]);
    }

    [Fact]
    public void OPack_back_references_index_keys_and_strings_in_decode_order_and_unknown_tags_throw()
    {
        // { "name": "abc", "copy": <ptr 1>, "x": <ptr 3> } — table: 0 "name", 1 "abc", 2 "copy",
        // 3 "x"; a pointer result is not added to the table.
        var payload = Cat([0xE3, 0x44], "name"u8.ToArray(), [0x43], "abc"u8.ToArray(),
            [0x44], "copy"u8.ToArray(), [0xA1, 0x41, (byte)'x', 0xA3]);
        // Trace: 0xE3 is a three-entry dictionary, 0x44 and 0x43 are strings of 4 and 3 bytes, and
        // 0xA1 points to table entry 1, "abc". 0x41 'x' becomes entry 3, since the pointer did not
        // take a slot, so 0xA3 yields "x".
        var dict = (Dictionary<string, object?>)OPack.Decode(payload)!;
        Assert.Equal("abc", dict["name"]);
        Assert.Equal("abc", dict["copy"]);
        Assert.Equal("x", dict["x"]);

        // A lone 0x03 is not a value tag, so decoding it must throw instead of returning null.
        Assert.Throws<InvalidDataException>(() => OPack.Decode(new byte[] { 0x03 }));
    }

    [Fact]
    public void OPack_uuid_is_16_bytes_in_network_order()
    {
        // The wire keeps the text's byte order, unlike Guid.ToByteArray, which stores the first
        // three fields little-endian.
        var id = Guid.Parse("00112233-4455-6677-8899-aabbccddeeff");
        var wire = Cat([0x05], Hex("00112233445566778899aabbccddeeff"));
        Assert.Equal(wire, OPack.Encode(id));
        Assert.Equal(id, OPack.Decode(wire));
    }

    [Fact]
    public void Tlv8_fragments_long_values_keeps_separated_values_apart_and_rejects_truncation()
    {
        var big = Seq(300);
        var wire = Tlv8.Encode([new TlvEntry(TlvType.PublicKey, big)]);
        // 300 bytes split into a 255-byte fragment and a 45-byte fragment, each with its own
        // 2-byte header: 2 + 255 + 2 + 45 = 304.
        Assert.Equal(304, wire.Length);
        Assert.Equal(new byte[] { 3, 255 }, wire[..2]);
        Assert.Equal(new byte[] { 3, 45 }, wire[257..259]);
        Assert.Equal(big[255..], wire[259..]);
        // Decoding joins consecutive same-type fragments back into one entry.
        var back = Assert.Single(Tlv8.Decode(wire));
        Assert.Equal(big, back.Value);

        // Without the separator, the two adjacent Identifier entries would be joined as fragments
        // of one value. The separator comes back as its own middle entry, so the count is 3.
        var sep = Tlv8.Decode(Tlv8.Encode([
            new TlvEntry(TlvType.Identifier, [1]),
            TlvEntry.Empty(TlvType.Separator),
            new TlvEntry(TlvType.Identifier, [2]),
        ]));
        Assert.Equal(3, sep.Count);
        Assert.Equal(new byte[] { 1 }, sep[0].Value);
        Assert.Equal(new byte[] { 2 }, sep[2].Value);

        // The first input has a type byte but no length byte. The second claims 5 value bytes but
        // only 2 follow.
        Assert.Throws<FormatException>(() => Tlv8.Decode(new byte[] { 6 }));          // header
        Assert.Throws<FormatException>(() => Tlv8.Decode(new byte[] { 6, 5, 1, 2 })); // value
    }

    [Fact]
    public void BinaryPlist_round_trips_nested_values_and_rejects_bad_trailers()
    {
        // A count of 15 or more does not fit in the marker's low nibble, so 20 bytes need the
        // extended length form.
        var data = Seq(20); // extended length
        var root = new Dictionary<string, object?>
        {
            ["name"] = "abc",
            ["n"] = 300,
            ["neg"] = -1,
            ["flag"] = true,
            ["data"] = data,
            ["nested"] = new Dictionary<string, object?> { ["k"] = "abc" },
            ["list"] = new List<object?> { "abc", 1, false, null },
        };
        var wire = BinaryPlist.Encode(root);
        var d = (Dictionary<string, object?>)BinaryPlist.Decode(wire)!;
        Assert.Equal(root.Keys, d.Keys);
        Assert.Equal("abc", d["name"]);
        // Integers come back as long whatever type went in.
        Assert.Equal(300L, d["n"]);
        Assert.Equal(-1L, d["neg"]);
        Assert.Equal(true, d["flag"]);
        Assert.Equal(data, (byte[])d["data"]!);
        Assert.Equal("abc", ((Dictionary<string, object?>)d["nested"]!)["k"]);
        Assert.Equal(new List<object?> { "abc", 1L, false, null }, (List<object?>)d["list"]!);

        var badSize = (byte[])wire.Clone();
        // The trailer is the last 32 bytes, and the offset-entry width sits 6 bytes into it. A
        // width of 0 cannot index anything.
        badSize[^26] = 0; // offset-entry width
        Assert.Throws<InvalidDataException>(() => BinaryPlist.Decode(badSize));
        var badTable = (byte[])wire.Clone();
        // The last 8 trailer bytes hold the offset-table offset; pointing it at the file's length
        // puts the table past the data.
        BinaryPrimitives.WriteUInt64BigEndian(badTable.AsSpan(badTable.Length - 8), (ulong)badTable.Length);
        Assert.Throws<InvalidDataException>(() => BinaryPlist.Decode(badTable));
    }

    [Fact]
    public void CompanionFrame_decodes_only_complete_frames_and_reports_consumed_bytes()
    {
        var payload = Seq(258);
        // The header is a type byte and then a 24-bit length, so 00 01 02 encodes 258.
        var frame = Cat([0x08, 0x00, 0x01, 0x02], payload); // 24-bit big-endian length
        Assert.Equal(frame, CompanionFrameCodec.Encode(CompanionFrameType.OpackEncrypted, payload));

        // The first input stops inside the header. The second holds 257 of the 258 payload bytes.
        // Neither call may consume anything.
        Assert.False(CompanionFrameCodec.TryDecode(frame[..3], out _, out var c1));
        Assert.False(CompanionFrameCodec.TryDecode(frame[..^1], out _, out var c2));
        Assert.Equal(0, c1 + c2);

        Assert.True(CompanionFrameCodec.TryDecode(Cat(frame, [0xAA, 0xBB]), out var f, out var c3));
        // Only the 4-byte header and 258 payload bytes are consumed; the two trailing bytes stay
        // for the next call.
        Assert.Equal(262, c3);
        Assert.Equal(CompanionFrameType.OpackEncrypted, f.Type);
        Assert.Equal(payload, f.Payload);
    }

    /// <summary>
    /// Builds a ProtocolMessage whose type field matches the SetStateMessage it carries as a
    /// protobuf extension.
    /// </summary>
    private static ProtocolMessage SetState()
    {
        var set = new SetStateMessage { PlaybackState = PbPlaybackState.Types.Enum.Playing };
        var msg = new ProtocolMessage { Type = ProtocolMessage.Types.Type.SetStateMessage };
        msg.SetExtension(SetStateMessageExtensions.SetStateMessage, set);
        return msg;
    }

    [Fact]
    public void DataStream_protobuf_frame_round_trips_and_reply_and_bad_size_are_handled()
    {
        var msg = SetState();
        var frame = DataStreamFraming.EncodeProtobufFrame(msg, 0x0102030405060708);
        // The leading big-endian 32-bit size counts the whole frame, header included.
        Assert.Equal((uint)frame.Length, BinaryPrimitives.ReadUInt32BigEndian(frame));

        Assert.False(DataStreamFraming.TryDecodeFrame(frame[..3], out _, out var c0));
        Assert.False(DataStreamFraming.TryDecodeFrame(frame[..^1], out _, out var c1));
        Assert.Equal(0, c0 + c1);

        // Three bytes after the frame are left unconsumed.
        Assert.True(DataStreamFraming.TryDecodeFrame(Cat(frame, [0, 0, 0]), out var f, out var c2));
        Assert.Equal(frame.Length, c2);
        Assert.Equal(DataStreamFraming.FrameKind.Sync, f!.Kind);
        Assert.Equal(DataStreamFraming.FrameCommand.Comm, f.Command);
        Assert.Equal(0x0102030405060708UL, f.Seqno);
        var protos = DataStreamFraming.ExtractProtobufsFromFramePayload(f.Payload);
        Assert.Equal(msg.ToByteArray(), Assert.Single(protos));

        // An 8-byte first message has the prefix 0x08, the tag a raw protobuf starts with.
        byte[] Data(byte[] data) => BinaryPlist.Encode(new Dictionary<string, object?>
            { ["params"] = new Dictionary<string, object?> { ["data"] = data } });
        // The data is 08, then eight message bytes, then 02, then two message bytes: each message
        // carries a varint length prefix. The leading 0x08 must therefore be read as a length
        // here, even though a raw protobuf also starts with it.
        Assert.Equal(new[] { Hex("0801120461626364"), Hex("0802") },
            DataStreamFraming.ExtractProtobufsFromFramePayload(Data(Hex("08 0801120461626364 02 0802"))));
        // Here 0x08 would promise 8 bytes but only one follows, so the data comes back whole as
        // one raw message.
        Assert.Equal(Hex("0801"), Assert.Single(DataStreamFraming.ExtractProtobufsFromFramePayload(Data(Hex("0801")))));

        // A reply with no payload is just the 32-byte header: kind Reply, command Zero and the
        // echoed seqno.
        var reply = DataStreamFraming.EncodeEmptyReplyFrame(7);
        Assert.True(DataStreamFraming.TryDecodeFrame(reply, out var r, out var rc));
        Assert.Equal(32, rc);
        Assert.Equal(DataStreamFraming.FrameKind.Reply, r!.Kind);
        Assert.Equal(DataStreamFraming.FrameCommand.Zero, r.Command);
        Assert.Equal(7UL, r.Seqno);
        Assert.Empty(r.Payload);

        // The size field says 31, which is smaller than the 32-byte header. That throws rather
        // than returning false, even though 40 bytes are present.
        var small = new byte[40];
        small[3] = 31;
        Assert.Throws<InvalidDataException>(() => DataStreamFraming.TryDecodeFrame(small, out _, out _));
    }

    [Fact]
    public void HapSession_frames_at_1024_bytes_decrypts_arbitrary_chunks_and_rejects_tampering()
    {
        var k1 = Enumerable.Repeat((byte)1, 32).ToArray();
        var k2 = Enumerable.Repeat((byte)2, 32).ToArray();
        // The keys are crossed so the receiver reads with the key the sender writes with.
        using var sender = new HapSessionCodec(readKey: k1, writeKey: k2);
        using var receiver = new HapSessionCodec(readKey: k2, writeKey: k1);

        var plain = RandomNumberGenerator.GetBytes(2500);
        var wire = sender.Encrypt(plain);
        // 2500 = 1024 + 1024 + 452, giving three frames that each add a 2-byte length and a
        // 16-byte tag: 3 × 18 of overhead.
        Assert.Equal(2500 + 3 * 18, wire.Length);
        // Frame 0 takes 2 + 1024 + 16 = 1042 bytes, so frame 1 starts at 1042 and frame 2 at 2084.
        // 0x01C4 is 452.
        Assert.Equal(new byte[] { 0x00, 0x04 }, wire[1042..1044]); // 2nd frame: 1024 LE
        Assert.Equal(new byte[] { 0xC4, 0x01 }, wire[2084..2086]); // 3rd frame: 452 LE

        // Independent check of the wire rule: frame #1 is sealed with nonce 0000_0000 ‖ LE 1 and
        // its length header as AAD.
        using (var aead = new ChaCha20Poly1305(k2))
        {
            var nonce = new byte[12];
            nonce[4] = 1;
            var one = new byte[1024];
            // The ciphertext is at 1044..2068 and the tag follows at 2068..2084.
            aead.Decrypt(nonce, wire.AsSpan(1044, 1024), wire.AsSpan(2068, 16), one, wire.AsSpan(1042, 2));
            Assert.Equal(plain[1024..2048], one);
        }

        var got = new List<byte>();
        // Seven-byte pieces split headers and tags across calls, so the receiver must buffer
        // partial frames between Decrypt calls.
        for (var i = 0; i < wire.Length; i += 7)
            got.AddRange(receiver.Decrypt(wire.AsSpan(i, Math.Min(7, wire.Length - i))));
        Assert.Equal(plain, got.ToArray());

        var next = sender.Encrypt(new byte[10]);
        // Byte 5 lies inside the ciphertext of the next frame, which is sealed under the next
        // counter. The tag check must then fail with InvalidDataException.
        next[5] ^= 0x01;
        Assert.Throws<InvalidDataException>(() => receiver.Decrypt(next));
    }
}
