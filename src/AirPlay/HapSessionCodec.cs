using System.Buffers.Binary;
using AppleTvHomeKit.Protocol;

namespace AppleTvHomeKit.AirPlay;

/// <summary>
/// HAP "session encryption" codec — ChaCha20-Poly1305 framed transport used
/// on top of the TCP connections that AirPlay 2 opens after a successful
/// pair-verify (event 7000, audio 7100, etc.).
///
/// Each direction has its own key and its own continuous counter. Framing:
///
///     [2-byte LE plaintext length] [plaintext, len bytes] [16-byte tag]
///
/// The 2-byte length is also the AAD fed into ChaCha20-Poly1305, so a
/// mutated length field is detected as a tag failure — required by the HAP
/// spec.
///
/// Reference: HomeKit Accessory Protocol Specification R17 §6.6.2.
/// </summary>
internal sealed class HapSessionCodec : IDisposable
{
    /// <summary>Maximum plaintext per session frame per HAP spec. Larger
    /// application writes are split transparently.</summary>
    public const int MaxPlaintextPerFrame = 1024;

    /// <summary>Bytes appended by Poly1305 tag per frame.</summary>
    public const int TagLength = 16;

    private const int HeaderLength = 2;

    private readonly ChaCha20Poly1305Codec _readCipher;
    private readonly ChaCha20Poly1305Codec _writeCipher;
    private ulong _readCounter;
    private ulong _writeCounter;

    /// <param name="readKey">
    /// Key used by the device to encrypt traffic TO us (Apple labels it
    /// "outputKey" because it's the device's output direction). Despite
    /// the name, this is the key we DECRYPT incoming frames with.
    /// </param>
    /// <param name="writeKey">
    /// Key we use to encrypt traffic TO the device (labelled "inputKey"
    /// from the device's perspective). Used for outgoing frames.
    /// </param>
    public HapSessionCodec(ReadOnlySpan<byte> readKey, ReadOnlySpan<byte> writeKey)
    {
        _readCipher = new ChaCha20Poly1305Codec(readKey);
        _writeCipher = new ChaCha20Poly1305Codec(writeKey);
    }

    /// <summary>
    /// Encrypt a plaintext payload, splitting into multiple frames if it
    /// exceeds <see cref="MaxPlaintextPerFrame"/>.
    /// </summary>
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext)
    {
        // Empty input produces no frames and leaves the write counter unchanged.
        if (plaintext.IsEmpty) return Array.Empty<byte>();

        // Ceiling division. For example, 2500 bytes become 3 frames (1024, 1024, 452), totalling
        // 2500 + 3 * 18 = 2554 output bytes.
        int frameCount = (plaintext.Length + MaxPlaintextPerFrame - 1) / MaxPlaintextPerFrame;
        int totalSize = plaintext.Length + frameCount * (HeaderLength + TagLength);
        var output = new byte[totalSize];
        int outPos = 0;

        // The lock keeps counter increments and frame order together within one call, so
        // concurrent callers never share a counter value.
        lock (_lock)
        {
            int offset = 0;
            while (offset < plaintext.Length)
            {
                int chunkLen = Math.Min(MaxPlaintextPerFrame, plaintext.Length - offset);
                byte[] header = new byte[HeaderLength];
                // Little-endian length. The 1024 maximum always fits in two bytes.
                header[0] = unchecked((byte)(chunkLen & 0xFF));
                header[1] = unchecked((byte)((chunkLen >> 8) & 0xFF));

                // The counter advances once per frame and independently per direction. A repeated
                // counter under the same key would repeat a nonce.
                byte[] nonce = HapNonce.ForSessionFrame(_writeCounter++);
                ReadOnlySpan<byte> plainChunk = plaintext.Slice(offset, chunkLen);
                // The length header is passed as associated data, so altering it makes Open fail
                // on the device side.
                byte[] sealed_ = _writeCipher.Seal(nonce, plainChunk, header);

                // Frame on the wire is header + ciphertext (cipher already includes the tag).
                Buffer.BlockCopy(header, 0, output, outPos, HeaderLength);
                outPos += HeaderLength;
                Buffer.BlockCopy(sealed_, 0, output, outPos, sealed_.Length);
                outPos += sealed_.Length;

                offset += chunkLen;
            }
        }

        return output;
    }

    /// <summary>
    /// Decrypt one or more concatenated frames from <paramref name="incoming"/>.
    /// Returns the concatenated plaintext. Buffers partial frames internally
    /// so callers can feed the decoder TCP-stream chunks of arbitrary size.
    /// </summary>
    public byte[] Decrypt(ReadOnlySpan<byte> incoming)
    {
        lock (_lock)
        {
            // Append to the rolling buffer (avoid re-allocating per call).
            foreach (var b in incoming) _readBuffer.Add(b);

            var outputs = new List<byte[]>();
            int consumed = 0;

            // The 2-byte length must be buffered before the frame size is known.
            while (_readBuffer.Count - consumed >= HeaderLength)
            {
                int plainLen = _readBuffer[consumed] | (_readBuffer[consumed + 1] << 8);
                int frameLen = HeaderLength + plainLen + TagLength;
                // A partial frame stays buffered for the next call, and the read counter is not
                // advanced for it.
                if (_readBuffer.Count - consumed < frameLen) break; // need more bytes

                byte[] header = _readBuffer.GetRange(consumed, HeaderLength).ToArray();
                byte[] body = new byte[plainLen + TagLength];
                for (int i = 0; i < body.Length; i++) body[i] = _readBuffer[consumed + HeaderLength + i];

                // The read counter must track the device's write counter frame for frame, so
                // frames are opened strictly in arrival order.
                byte[] nonce = HapNonce.ForSessionFrame(_readCounter++);
                byte[] plain;
                try
                {
                    plain = _readCipher.Open(nonce, body, header);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException("HAP session frame decrypt failed", ex);
                }
                outputs.Add(plain);

                consumed += frameLen;
            }

            // Drop consumed bytes from the buffer.
            if (consumed > 0) _readBuffer.RemoveRange(0, consumed);

            // Empty when only a partial frame is buffered.
            if (outputs.Count == 0) return Array.Empty<byte>();
            if (outputs.Count == 1) return outputs[0];

            // Multiple frames → concatenate.
            int total = 0;
            foreach (var o in outputs) total += o.Length;
            var combined = new byte[total];
            int pos = 0;
            foreach (var o in outputs)
            {
                Buffer.BlockCopy(o, 0, combined, pos, o.Length);
                pos += o.Length;
            }
            return combined;
        }
    }

    public void Dispose()
    {
        _readCipher.Dispose();
        _writeCipher.Dispose();
    }

    private readonly object _lock = new();
    private readonly List<byte> _readBuffer = new(8 * 1024);
}
