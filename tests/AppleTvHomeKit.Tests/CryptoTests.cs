/*
 * Checks the library's cryptography against an independent implementation and fixed vectors. The
 * SRP-6a client is run against BouncyCastle's SRP server, with the server-side K, M1 and M2
 * computed by hand. Ed25519 and X25519 are checked against known vectors and own round trips. The
 * byte layout of HAP nonces is pinned.
 */
using System.Security.Cryptography;
using System.Text;
using AppleTvHomeKit.Protocol;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace AppleTvHomeKit.Tests;

public class CryptoTests
{
    /// <summary>
    /// ToByteArrayUnsigned drops leading zero bytes, but the HAP hashes need values at the full
    /// modulus width. This left-pads with zeros to that width.
    /// </summary>
    private static byte[] Pad(BigInteger v)
    {
        var raw = v.ToByteArrayUnsigned();
        var padded = new byte[HapSrpParameters.ModulusByteLength];
        raw.CopyTo(padded, padded.Length - raw.Length);
        return padded;
    }

    /// <summary>
    /// The generator is seeded from the given int with auto-seeding off, so the same seed gives the
    /// same random values, and the SRP exchange repeats exactly from run to run.
    /// </summary>
    private static SecureRandom Rng(int seed)
    {
        var r = SecureRandom.GetInstance("SHA256PRNG", autoSeed: false);
        r.SetSeed(BitConverter.GetBytes(seed));
        return r;
    }

    /// <summary>Device side of HAP SRP: returns the client and the server's K, M1 and M2.</summary>
    private static (Srp6aClient Client, byte[] K, byte[] M1, byte[] M2) Exchange(string devicePin, string clientPin)
    {
        var identity = Encoding.UTF8.GetBytes("Pair-Setup");
        var salt = new byte[16];
        var gen = new Srp6VerifierGenerator();
        gen.Init(HapSrpParameters.N, HapSrpParameters.G, new Sha512Digest());
        var verifier = gen.GenerateVerifier(salt, identity, Encoding.UTF8.GetBytes(devicePin));
        var server = new Srp6Server();
        server.Init(HapSrpParameters.N, HapSrpParameters.G, verifier, new Sha512Digest(), Rng(71));
        // B is padded to the modulus width before it reaches the client.
        var b = Pad(server.GenerateServerCredentials());

        // Seeds 71/-71 give an S with a leading zero byte, so K depends on padding S.
        var client = new Srp6aClient(clientPin, salt, b, Rng(-71));
        var a = client.ClientPublicKey.ToArray();
        // The server derives S from the client's A; K is SHA-512 of S padded to the modulus width.
        var k = SHA512.HashData(Pad(server.CalculateSecret(new BigInteger(1, a))));

        // M1 = H(H(N) xor H(g) | H(I) | s | A | B | K), N padded, g not.
        var hn = SHA512.HashData(Pad(HapSrpParameters.N));
        var hg = SHA512.HashData(HapSrpParameters.G.ToByteArrayUnsigned());
        // XOR in place, so hn holds H(N) xor H(g).
        for (var i = 0; i < hn.Length; i++) hn[i] ^= hg[i];
        var m1 = SHA512.HashData([.. hn, .. SHA512.HashData(identity), .. salt, .. a, .. b, .. k]);
        // M2 = H(A | M1 | K), which the client checks with VerifyServerProof.
        var m2 = SHA512.HashData([.. a, .. m1, .. k]);
        return (client, k, m1, m2);
    }

    [Fact]
    public void Srp_same_pin_agrees_with_device_and_wrong_pin_does_not()
    {
        var (client, k, m1, m2) = Exchange("123-45-678", "123-45-678");
        Assert.Equal(HapSrpParameters.ModulusByteLength, client.ClientPublicKey.Length);
        Assert.Equal(k, client.SessionKey.ToArray());
        Assert.Equal(m1, client.ClientProof.ToArray());
        Assert.True(client.VerifyServerProof(m2));
        // A proof cut to 32 bytes must be refused, not compared by prefix.
        Assert.False(client.VerifyServerProof(m2[..32]));

        // The device verifier uses the correct PIN but the client uses another, so the client's K,
        // M1 and check of M2 must all disagree with the server.
        var (bad, badK, badM1, badM2) = Exchange("123-45-678", "999-99-999");
        Assert.NotEqual(badK, bad.SessionKey.ToArray());
        Assert.NotEqual(badM1, bad.ClientProof.ToArray());
        Assert.False(bad.VerifyServerProof(badM2));
    }

    [Fact]
    public void Ed25519_matches_rfc8032_and_rejects_tampered_message()
    {
        // RFC 8032 §7.1, test 1 (empty message).
        var seed = Convert.FromHexString("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60");
        var pub = Convert.FromHexString("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
        var sig = Convert.FromHexString("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
        Assert.Equal(pub, Ed25519.DerivePublicKey(seed));
        Assert.Equal(sig, Ed25519.Sign(seed, []));

        // After the fixed vector, a fresh key pair must verify its own signature and reject it
        // once one message bit flips.
        var (pk, sk) = Ed25519.GenerateKeyPair();
        var msg = "pair-verify"u8.ToArray();
        var s = Ed25519.Sign(sk, msg);
        Assert.True(Ed25519.Verify(pk, msg, s));
        msg[0] ^= 1;
        Assert.False(Ed25519.Verify(pk, msg, s));
    }

    [Fact]
    public void X25519_matches_rfc7748_and_both_sides_agree()
    {
        // RFC 7748 §6.1.
        var alice = Convert.FromHexString("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
        var bobPub = Convert.FromHexString("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f");
        Assert.Equal(Convert.FromHexString("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742"),
            X25519.ComputeSharedSecret(alice, bobPub));

        var (aPub, aPriv) = X25519.GenerateKeyPair();
        var (bPub, bPriv) = X25519.GenerateKeyPair();
        // Two random key pairs must derive the same secret from either side.
        Assert.Equal(X25519.ComputeSharedSecret(aPriv, bPub), X25519.ComputeSharedSecret(bPriv, aPub));
    }

    [Fact]
    public void HapNonce_labels_are_right_aligned_after_four_zero_bytes()
    {
        // The fake device builds its nonces with the same helper, so only this pins the layout.
        Assert.Equal([0, 0, 0, 0, .. "PV-Msg02"u8.ToArray()], HapNonce.ForPairVerifyMessage(2));
        Assert.Equal([0, 0, 0, 0, .. "PS-Msg05"u8.ToArray()], HapNonce.ForPairSetupMessage(5));
    }
}
