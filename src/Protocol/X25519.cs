using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace AppleTvHomeKit.Protocol;

/// <summary>
/// X25519 key-agreement helpers used in Pair-Verify.
/// </summary>
/// <remarks>
/// All byte arrays are raw 32-byte little-endian Curve25519 encodings
/// (RFC 7748 §5).
/// </remarks>
public static class X25519
{
    public const int PublicKeyLength = 32;
    public const int PrivateKeyLength = 32;
    public const int SharedSecretLength = 32;

    /// <summary>Generate a fresh ephemeral keypair using BouncyCastle's CSPRNG wrapper.</summary>
    public static (byte[] PublicKey, byte[] PrivateKey) GenerateKeyPair()
    {
        // The private key parameters draw their own random scalar, and the public key is derived
        // from it.
        var generator = new X25519PrivateKeyParameters(new SecureRandom());
        var publicKey = generator.GeneratePublicKey().GetEncoded();
        var privateKey = generator.GetEncoded();
        return (publicKey, privateKey);
    }

    /// <summary>
    /// Derive the 32-byte X25519 public key matching a 32-byte private scalar.
    /// </summary>
    public static byte[] DerivePublicKey(ReadOnlySpan<byte> privateKey)
    {
        // The length is checked first so a wrong size fails with an ArgumentException naming the
        // parameter.
        ValidateLength(privateKey, PrivateKeyLength, nameof(privateKey));
        var scalar = new X25519PrivateKeyParameters(privateKey.ToArray(), 0);
        return scalar.GeneratePublicKey().GetEncoded();
    }

    /// <summary>Compute the X25519 shared secret.</summary>
    public static byte[] ComputeSharedSecret(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> peerPublicKey)
    {
        ValidateLength(privateKey, PrivateKeyLength, nameof(privateKey));
        ValidateLength(peerPublicKey, PublicKeyLength, nameof(peerPublicKey));
        // The inputs are copied to arrays, so the caller's spans are not kept.
        var scalar = new X25519PrivateKeyParameters(privateKey.ToArray(), 0);
        var point = new X25519PublicKeyParameters(peerPublicKey.ToArray(), 0);
        var agreement = new X25519Agreement();
        agreement.Init(scalar);
        // AgreementSize is 32 for X25519, which matches SharedSecretLength.
        var shared = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(point, shared, 0);
        return shared;
    }

    private static void ValidateLength(ReadOnlySpan<byte> value, int expected, string paramName)
    {
        if (value.Length != expected)
            throw new ArgumentException($"Expected {expected} bytes, got {value.Length}", paramName);
    }
}
