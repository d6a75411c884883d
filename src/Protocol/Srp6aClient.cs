using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace AppleTvHomeKit.Protocol;

/// <summary>
/// Client-side SRP for HomeKit pair-setup, with identity <c>"Pair-Setup"</c> and
/// password = the PIN as UTF-8. SHA-512 throughout (<see
/// cref="HapSrpParameters" />).
/// </summary>
/// <remarks>
/// Every big-integer value entering a hash here is emitted as exactly
/// <see cref="HapSrpParameters.ModulusByteLength" /> big-endian bytes via
/// <see cref="BigInteger.ToByteArrayUnsigned" />, left-padded with zeros.
/// </remarks>
public sealed class Srp6aClient
{
    private readonly byte[] _salt;
    private readonly byte[] _serverPublicKeyB;
    private readonly byte[] _clientPublicKeyA;
    private readonly byte[] _sessionKeyK;
    private readonly byte[] _clientProofM1;

    public Srp6aClient(string password, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> serverPublicKey)
        : this(password, salt, serverPublicKey, new SecureRandom())
    {
    }

    internal Srp6aClient(string password, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> serverPublicKey, SecureRandom random)
    {
        // A null or empty PIN is rejected before any SRP work is done.
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password must not be empty", nameof(password));

        _salt = salt.ToArray();
        _serverPublicKeyB = serverPublicKey.ToArray();

        // The digest is pinned to SHA-512 explicitly.
        var srp = new Srp6Client();
        // This digest drives BouncyCastle's internal x and u hashes. The proofs below also hash
        // with SHA-512, so the two must stay the same algorithm.
        srp.Init(HapSrpParameters.N, HapSrpParameters.G, new Sha512Digest(), random);

        var identity = Encoding.UTF8.GetBytes(HapSrpParameters.PairSetupIdentity);
        var pinBytes = Encoding.UTF8.GetBytes(password);

        // This must run before CalculateSecret, because it creates the private value that the
        // secret depends on.
        var publicKeyA = srp.GenerateClientCredentials(_salt, identity, pinBytes);
        _clientPublicKeyA = PadToModulus(publicKeyA);

        // Sign 1 reads B as an unsigned big-endian magnitude, so a leading byte of 0x80 or more
        // does not make it negative.
        var publicKeyB = new BigInteger(1, _serverPublicKeyB);
        var sharedSecretS = srp.CalculateSecret(publicKeyB);
        var paddedSecretS = PadToModulus(sharedSecretS);

        // K is the 64-byte SHA-512 of S padded to the modulus length. Hashing S unpadded gives a
        // different K whenever S has leading zero bytes.
        _sessionKeyK = Sha512(paddedSecretS);

        // All values are fixed at construction, so each pairing attempt needs a fresh instance and
        // a fresh private value.
        _clientProofM1 = ComputeClientProof(identity, _salt, _clientPublicKeyA,
            _serverPublicKeyB, _sessionKeyK);
    }

    public ReadOnlyMemory<byte> ClientPublicKey => _clientPublicKeyA;
    public ReadOnlyMemory<byte> SessionKey => _sessionKeyK;
    public ReadOnlyMemory<byte> ClientProof => _clientProofM1;

    /// <summary>
    /// Verify the server's proof M2. Constant-time comparison is used so a
    /// malicious responder cannot probe the correct proof digit-by-digit.
    /// </summary>
    public bool VerifyServerProof(ReadOnlySpan<byte> serverProof)
    {
        var expected = ComputeServerProof(_clientPublicKeyA, _clientProofM1, _sessionKeyK);
        // FixedTimeEquals returns false when the lengths differ, so a truncated M2 fails instead
        // of throwing.
        return CryptographicOperations.FixedTimeEquals(expected, serverProof);
    }

    /// <summary>
    /// Emit the fixed-length big-endian encoding. <see cref="BigInteger.ToByteArrayUnsigned" />
    /// is already big-endian and drops the sign byte; the value is left-padded with zeros.
    /// </summary>
    private static byte[] PadToModulus(BigInteger value)
    {
        var raw = value.ToByteArrayUnsigned();
        var padded = new byte[HapSrpParameters.ModulusByteLength];
        // This requires raw.Length to be at most ModulusByteLength. With a 4-byte modulus length,
        // 0x0102 becomes 00 00 01 02. A longer value makes the offset negative, and BlockCopy
        // throws.
        Buffer.BlockCopy(raw, 0, padded, padded.Length - raw.Length, raw.Length);
        return padded;
    }

    private static byte[] Sha512(ReadOnlySpan<byte> data)
    {
        var output = new byte[64];
        SHA512.HashData(data, output);
        return output;
    }

    /// <summary>
    /// SRP client proof M1:
    /// <code>M1 = SHA-512( H(N) ⊕ H(g) | H(I) | s | A | B | K )</code>
    /// where N is hashed in its padded form and g unpadded; the two 64-byte
    /// digests are XORed.
    /// </summary>
    private static byte[] ComputeClientProof(
        byte[] identity, byte[] salt, byte[] clientPublicKeyA,
        byte[] serverPublicKeyB, byte[] sessionKeyK)
    {
        var hashN = Sha512(PadToModulus(HapSrpParameters.N));
        // g is hashed without padding, unlike N; padding it would change M1.
        var hashG = Sha512(HapSrpParameters.G.ToByteArrayUnsigned());
        for (var i = 0; i < hashN.Length; i++)
            hashN[i] ^= hashG[i];

        var hashI = Sha512(identity);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        hash.AppendData(hashN);
        hash.AppendData(hashI);
        // Salt and B go in exactly as received, and A goes in padded.
        hash.AppendData(salt);
        hash.AppendData(clientPublicKeyA);
        hash.AppendData(serverPublicKeyB);
        hash.AppendData(sessionKeyK);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// SRP server proof M2 = SHA-512(A | M1 | K).
    /// </summary>
    private static byte[] ComputeServerProof(
        byte[] clientPublicKeyA, byte[] clientProofM1, byte[] sessionKeyK)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        hash.AppendData(clientPublicKeyA);
        hash.AppendData(clientProofM1);
        hash.AppendData(sessionKeyK);
        return hash.GetHashAndReset();
    }
}
