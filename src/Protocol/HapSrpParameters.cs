using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace AppleTvHomeKit.Protocol;

/// <summary>
/// SRP-6a constants used by HAP and Companion-Link pair-setup: the 3072-bit RFC 5054 group and the
/// fixed <c>"Pair-Setup"</c> identity.
/// </summary>
internal static class HapSrpParameters
{
    /// <summary>The standard 3072-bit RFC 5054 group bundled with BouncyCastle.</summary>
    public static readonly Srp6GroupParameters Group = Srp6StandardGroups.rfc5054_3072;

    /// <summary>
    /// N and G come straight from the bundled group, so both peers compute over the same modulus
    /// and generator.
    /// </summary>
    public static BigInteger N => Group.N;
    public static BigInteger G => Group.G;

    /// <summary>SRP modulus byte length (384 bytes for the 3072-bit group).</summary>
    public static int ModulusByteLength => (N.BitLength + 7) / 8;

    /// <summary>
    /// Both sides must use this exact identity string, or the SRP proofs will not match.
    /// </summary>
    public const string PairSetupIdentity = "Pair-Setup";
}
