using System.Security.Cryptography;

namespace AppleTvHomeKit.Protocol;

/// <summary>
/// ChaCha20-Poly1305 AEAD wrapper producing and consuming the wire layout: ciphertext
/// concatenated with the 16-byte Poly1305 authentication tag. Nonce is the 12-byte HAP/Companion
/// construction (4 zero bytes ‖ 8-byte little-endian counter, see <c>HapNonce.ForSessionFrame</c>).
/// Uses .NET's <see cref="System.Security.Cryptography.ChaCha20Poly1305"/>.
/// </summary>
public sealed class ChaCha20Poly1305Codec : IDisposable
{
    /// <summary>Required key length for ChaCha20-Poly1305 (32 bytes / 256 bits).</summary>
    public const int KeyLength = 32;

    /// <summary>Poly1305 authentication tag length (16 bytes / 128 bits).</summary>
    public const int TagLength = 16;

    private readonly System.Security.Cryptography.ChaCha20Poly1305 _cipher;

    public ChaCha20Poly1305Codec(ReadOnlySpan<byte> key)
    {
        // Any length other than 32 bytes is rejected here, before the cipher is created.
        if (key.Length != KeyLength)
            throw new System.ArgumentException($"Key must be exactly {KeyLength} bytes", nameof(key));
        _cipher = new System.Security.Cryptography.ChaCha20Poly1305(key);
    }

    /// <summary>
    /// Encrypts and authenticates. Returned byte array is the ciphertext with the 16-byte tag
    /// appended at the end ("ciphertext || tag"), ready to drop into a frame payload.
    /// </summary>
    public byte[] Seal(
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (nonce.Length != HapNonce.Length)
            throw new System.ArgumentException($"Nonce must be exactly {HapNonce.Length} bytes", nameof(nonce));

        // Output is plaintext length plus 16. For example, 10 plaintext bytes give 26 bytes, with
        // the tag in bytes 10–25.
        var combined = new byte[plaintext.Length + TagLength];
        Span<byte> ciphertext = combined.AsSpan(0, plaintext.Length);
        Span<byte> tag = combined.AsSpan(plaintext.Length, TagLength);
        // The receiver must pass the same associated data, or Open fails the tag check.
        _cipher.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
        return combined;
    }

    /// <summary>
    /// Verifies the 16-byte tag at the end of <paramref name="ciphertextWithTag"/> and decrypts.
    /// Throws <see cref="CryptographicException"/> if the tag does not match — caller should treat
    /// this as a hard session-corruption signal.
    /// </summary>
    public byte[] Open(
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> ciphertextWithTag,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (nonce.Length != HapNonce.Length)
            throw new System.ArgumentException($"Nonce must be exactly {HapNonce.Length} bytes", nameof(nonce));
        // Input shorter than 16 bytes cannot hold a tag. Exactly 16 bytes opens to an empty
        // plaintext.
        if (ciphertextWithTag.Length < TagLength)
            throw new System.ArgumentException($"Ciphertext must be at least {TagLength} bytes", nameof(ciphertextWithTag));

        int ciphertextLen = ciphertextWithTag.Length - TagLength;
        var plaintext = new byte[ciphertextLen];
        ReadOnlySpan<byte> ciphertext = ciphertextWithTag.Slice(0, ciphertextLen);
        ReadOnlySpan<byte> tag = ciphertextWithTag.Slice(ciphertextLen, TagLength);
        // On a tag mismatch this throws, and no plaintext is returned.
        _cipher.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
        return plaintext;
    }

    /// <summary>
    /// Releases the key held by the platform cipher. The codec cannot be used afterwards.
    /// </summary>
    public void Dispose() => _cipher.Dispose();
}
