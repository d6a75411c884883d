using System.Security.Cryptography;
using System.Text;

namespace AppleTvHomeKit.Protocol;

/// <summary>
/// HKDF-SHA512 helpers used by the HAP and Companion handshakes.
/// </summary>
public static class HapHkdf
{
    /// <summary>32-byte ChaCha20-Poly1305 session key length.</summary>
    public const int SessionKeyLength = 32;

    /// <summary>
    /// Derives a key via HKDF-SHA512. <paramref name="salt"/> and <paramref name="info"/> are UTF-8
    /// encoded.
    /// </summary>
    public static byte[] DeriveKey(ReadOnlySpan<byte> inputKeyMaterial, string salt, string info, int length = SessionKeyLength)
    {
        // Non-positive lengths are rejected. HKDF.DeriveKey also refuses more than 255 × 64 =
        // 16320 bytes for SHA-512.
        if (length <= 0) throw new System.ArgumentOutOfRangeException(nameof(length));

        var saltBytes = Encoding.UTF8.GetBytes(salt);
        var infoBytes = Encoding.UTF8.GetBytes(info);
        var output = new byte[length];
        // The same input key material, salt and info always yield the same key, so both peers must
        // use identical labels.
        HKDF.DeriveKey(HashAlgorithmName.SHA512, inputKeyMaterial, output, saltBytes, infoBytes);
        return output;
    }
}
