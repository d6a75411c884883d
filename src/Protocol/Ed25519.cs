using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace AppleTvHomeKit.Protocol;

/// <summary>
/// Thin wrapper over BouncyCastle's Ed25519 (not in .NET's BCL). Accepts
/// <see cref="ReadOnlySpan{T}"/> inputs and validates key and signature lengths.
/// </summary>
public static class Ed25519
{
    /// <summary>Required public key length (32 bytes).</summary>
    public const int PublicKeyLength = 32;

    /// <summary>Required private key length (32 bytes — the seed form).</summary>
    public const int PrivateKeyLength = 32;

    /// <summary>Required signature length (64 bytes).</summary>
    public const int SignatureLength = 64;

    /// <summary>Generates a fresh Ed25519 keypair. Returned private key is 32 bytes.</summary>
    public static (byte[] PublicKey, byte[] PrivateKey) GenerateKeyPair()
    {
        // Each call draws fresh randomness, so two calls never share a key.
        var privateKey = new Ed25519PrivateKeyParameters(new SecureRandom());
        var publicKey = privateKey.GeneratePublicKey();
        // Both encodings are 32 bytes. The private key is the seed form, so DerivePublicKey on it
        // yields this same public key.
        return (publicKey.GetEncoded(), privateKey.GetEncoded());
    }

    /// <summary>Derives the public key from a 32-byte private seed.</summary>
    public static byte[] DerivePublicKey(ReadOnlySpan<byte> privateKey)
    {
        ValidateLength(privateKey, PrivateKeyLength, nameof(privateKey));
        // The span is copied because BouncyCastle takes an array plus offset.
        var key = new Ed25519PrivateKeyParameters(privateKey.ToArray(), 0);
        return key.GeneratePublicKey().GetEncoded();
    }

    /// <summary>Produces a 64-byte detached signature over <paramref name="message"/>.</summary>
    public static byte[] Sign(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> message)
    {
        ValidateLength(privateKey, PrivateKeyLength, nameof(privateKey));
        var key = new Ed25519PrivateKeyParameters(privateKey.ToArray(), 0);
        var signer = new Ed25519Signer();
        signer.Init(forSigning: true, key);
        var messageArr = message.ToArray();
        // The signer buffers the whole message and signs it in GenerateSignature. This is plain
        // Ed25519, with no prehash and no context.
        signer.BlockUpdate(messageArr, 0, messageArr.Length);
        return signer.GenerateSignature();
    }

    /// <summary>True if <paramref name="signature"/> is a valid Ed25519 signature for <paramref name="message"/> under <paramref name="publicKey"/>.</summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        ValidateLength(publicKey, PublicKeyLength, nameof(publicKey));
        // Wrong lengths throw rather than return false. Only a well-formed signature that fails to
        // verify returns false.
        ValidateLength(signature, SignatureLength, nameof(signature));
        var key = new Ed25519PublicKeyParameters(publicKey.ToArray(), 0);
        var verifier = new Ed25519Signer();
        verifier.Init(forSigning: false, key);
        var messageArr = message.ToArray();
        verifier.BlockUpdate(messageArr, 0, messageArr.Length);
        return verifier.VerifySignature(signature.ToArray());
    }

    private static void ValidateLength(ReadOnlySpan<byte> value, int expected, string paramName)
    {
        if (value.Length != expected)
            throw new System.ArgumentException($"Expected {expected} bytes, got {value.Length}", paramName);
    }
}
