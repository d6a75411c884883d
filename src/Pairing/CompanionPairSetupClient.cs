using System.Text;
using AppleTvHomeKit.Protocol;
using AppleTvHomeKit.Transport;
using Microsoft.Extensions.Logging;

namespace AppleTvHomeKit.Pairing;

/// <summary>
/// Runs Companion Pair-Setup M1–M6 over an existing <see cref="CompanionConnection"/>. All
/// messages are framed as OPack dicts (not HAP HTTP); the inner SRP/Ed25519 exchange is
/// otherwise identical to the HAP profile, so the HKDF salts and info strings match it.
/// </summary>
/// <remarks>
/// The accessory shows its PIN once it receives M1. The call flow for the CLI is:
/// <list type="number">
///   <item><description>Call <see cref="BeginAsync"/> to send M1 and await M2. The PIN is now
///     visible on the accessory's screen.</description></item>
///   <item><description>After reading the PIN from the user, call <see cref="CompleteAsync"/> to
///     send M3–M5 and receive + verify M6.</description></item>
/// </list>
/// <see cref="ExecuteAsync"/> is a convenience wrapper that runs both phases back to back with
/// a PIN known in advance; interactive callers should use the two-phase form.
/// </remarks>
internal sealed class CompanionPairSetupClient
{
    /// <summary>
    /// Sent as the integer "_pwTy" field alongside "_pd" in every outgoing pairing frame.
    /// </summary>
    private const byte PasswordType = 0x01;
    private const byte FillerTlvKey = 17;

    // Trailing TLV type 17 (0x11) carrying a single 0xe0 filler byte.
    private static readonly byte[] FillerTlvValue = new byte[] { 0xe0 };

    // HKDF info / salts identical to the HAP profile; Companion reuses the same derivation keys.
    private const string EncryptSalt = "Pair-Setup-Encrypt-Salt";
    private const string EncryptInfo = "Pair-Setup-Encrypt-Info";
    private const string ControllerSignSalt = "Pair-Setup-Controller-Sign-Salt";
    private const string ControllerSignInfo = "Pair-Setup-Controller-Sign-Info";
    private const string AccessorySignSalt = "Pair-Setup-Accessory-Sign-Salt";
    private const string AccessorySignInfo = "Pair-Setup-Accessory-Sign-Info";

    private readonly CompanionConnection _connection;
    private readonly ControllerIdentity _identity;
    private readonly ILogger<CompanionPairSetupClient> _logger;

    // Cached after M2 so CompleteAsync can finish the exchange without re-reading.
    private byte[]? _serverSalt;
    private byte[]? _serverPublicKey;

    public CompanionPairSetupClient(
        CompanionConnection connection,
        ControllerIdentity identity,
        ILogger<CompanionPairSetupClient> logger)
    {
        _connection = connection;
        _identity = identity;
        _logger = logger;
    }

    /// <summary>
    /// Convenience wrapper: calls <see cref="BeginAsync"/> and then immediately calls
    /// <see cref="CompleteAsync"/> with the given PIN. Not suitable for interactive callers —
    /// the accessory displays its PIN only after receiving M1, so callers should use the
    /// two-phase form with a user prompt in between.
    /// </summary>
    public async Task<AccessoryPairing> ExecuteAsync(string pin, CancellationToken ct)
    {
        await BeginAsync(ct).ConfigureAwait(false);
        return await CompleteAsync(pin, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send M1 and await M2. The accessory renders its PIN as a side effect of receiving M1.
    /// The server public key and salt are cached for <see cref="CompleteAsync"/>.
    /// </summary>
    public async Task BeginAsync(CancellationToken ct)
    {
        _logger.LogInformation("Companion Pair-Setup: sending M1 (PIN will appear on the accessory)");
        await SendPairingAsync(CompanionFrameType.PairSetupStart, BuildM1(), ct).ConfigureAwait(false);

        var m2Tlvs = await ReadPairingAsync(_connection, _logger, CompanionFrameType.PairSetupNext, ct).ConfigureAwait(false);
        // A reply carrying any State other than 2 aborts the flow before anything is cached.
        RequireState(m2Tlvs, 2);

        _serverSalt = m2Tlvs.RequireValue(TlvType.Salt);
        _serverPublicKey = m2Tlvs.RequireValue(TlvType.PublicKey);
    }

    /// <summary>
    /// Finish the SRP handshake with the user-supplied PIN. Requires that
    /// <see cref="BeginAsync"/> has already been called and its result cached.
    /// </summary>
    /// <returns>The paired accessory's long-term public key and identifier.</returns>
    public async Task<AccessoryPairing> CompleteAsync(string pin, CancellationToken ct)
    {
        // This guards against calling CompleteAsync first. If BeginAsync failed partway, it also
        // catches the case where only the salt was stored.
        if (_serverSalt == null || _serverPublicKey == null)
            throw new InvalidOperationException("BeginAsync must be called before CompleteAsync");

        var srp = new Srp6aClient(pin, _serverSalt, _serverPublicKey);

        await SendPairingAsync(CompanionFrameType.PairSetupNext, BuildM3(srp), ct).ConfigureAwait(false);

        var m4Tlvs = await ReadPairingAsync(_connection, _logger, CompanionFrameType.PairSetupNext, ct).ConfigureAwait(false);
        RequireState(m4Tlvs, 4);

        var serverProof = m4Tlvs.RequireValue(TlvType.Proof);
        // The accessory's SRP proof must check out before M5 is built. Otherwise the controller's
        // identity and signature would go to a peer that never proved knowledge of the same PIN.
        if (!srp.VerifyServerProof(serverProof))
            throw new PairingException("Server proof (M4) verification failed");

        var sessionKey = srp.SessionKey.ToArray();

        await SendPairingAsync(CompanionFrameType.PairSetupNext, BuildM5(sessionKey), ct).ConfigureAwait(false);

        var m6Tlvs = await ReadPairingAsync(_connection, _logger, CompanionFrameType.PairSetupNext, ct).ConfigureAwait(false);
        RequireState(m6Tlvs, 6);
        var encResponse = m6Tlvs.RequireValue(TlvType.EncryptedData);

        var pairing = DecryptAndVerifyM6(sessionKey, encResponse);
        _logger.LogInformation("Companion Pair-Setup completed — accessory id {Id}", pairing.PairingId);
        return pairing;
    }

    private static byte[] BuildM1()
    {
        // M1 carries only State=1 and Method=0. No SRP material exists until the accessory answers
        // with its salt and public key.
        var entries = new[]
        {
            TlvEntry.OfByte(TlvType.State, 0x01),
            TlvEntry.OfByte(TlvType.Method, 0x00),
        };
        return Tlv8.Encode(entries);
    }

    private static byte[] BuildM3(Srp6aClient srp) => Tlv8.Encode(new[]
    {
        TlvEntry.OfByte(TlvType.State, 0x03),
        new TlvEntry(TlvType.PublicKey, srp.ClientPublicKey.ToArray()),
        new TlvEntry(TlvType.Proof, srp.ClientProof.ToArray()),
    });

    private byte[] BuildM5(byte[] sessionKey)
    {
        var controllerSignKey = HapHkdf.DeriveKey(sessionKey, ControllerSignSalt, ControllerSignInfo, 32);
        var identifierBytes = Encoding.UTF8.GetBytes(_identity.PairingId);

        // The order must be derived key, then identifier bytes, then public key, matching what the
        // accessory verifies. With a 36-byte identifier this gives 32 + 36 + 32 = 100 bytes.
        var signingBlob = Concat(controllerSignKey, identifierBytes, _identity.PublicKey);
        var signature = Ed25519.Sign(_identity.PrivateKey, signingBlob);

        var subTlvs = Tlv8.Encode(new[]
        {
            new TlvEntry(TlvType.Identifier, identifierBytes),
            new TlvEntry(TlvType.PublicKey, _identity.PublicKey),
            new TlvEntry(TlvType.Signature, signature),
            // Trailing filler TLV type 17 (0x11) with a single 0xe0 byte.
            new TlvEntry((TlvType)FillerTlvKey, FillerTlvValue),
        });

        var encryptKey = HapHkdf.DeriveKey(sessionKey, EncryptSalt, EncryptInfo, 32);
        using var cipher = new ChaCha20Poly1305Codec(encryptKey);
        // M5 and M6 share one derived key, so each message uses its own nonce, 5 here and 6 for
        // the reply. Reusing a nonce under the same key would break ChaCha20-Poly1305.
        var nonce = HapNonce.ForPairSetupMessage(5);
        var encrypted = cipher.Seal(nonce, subTlvs);

        return Tlv8.Encode(new[]
        {
            TlvEntry.OfByte(TlvType.State, 0x05),
            new TlvEntry(TlvType.EncryptedData, encrypted),
        });
    }

    private AccessoryPairing DecryptAndVerifyM6(byte[] sessionKey, byte[] encryptedSubTlv)
    {
        // This must be derived exactly as in BuildM5, because the accessory encrypts M6 under the
        // same key. Only the nonce differs.
        var encryptKey = HapHkdf.DeriveKey(sessionKey, EncryptSalt, EncryptInfo, 32);
        using var cipher = new ChaCha20Poly1305Codec(encryptKey);
        var nonce = HapNonce.ForPairSetupMessage(6);

        byte[] plaintext;
        try
        {
            // Any failure here, including an authentication tag mismatch, is rewrapped as a
            // PairingException so callers see a single error type.
            plaintext = cipher.Open(nonce, encryptedSubTlv);
        }
        catch (Exception ex)
        {
            throw new PairingException("Failed to decrypt M6 sub-TLV", ex);
        }

        var tlvs = Tlv8.Decode(plaintext);
        var accessoryIdentifier = tlvs.RequireValue(TlvType.Identifier);
        var accessoryLtpk = tlvs.RequireValue(TlvType.PublicKey);
        var accessorySignature = tlvs.RequireValue(TlvType.Signature);

        // Ed25519 public keys are 32 bytes. Anything else is rejected before it reaches Verify or
        // gets stored as the pairing key.
        if (accessoryLtpk.Length != Ed25519.PublicKeyLength)
            throw new PairingException($"Accessory LTPK has unexpected length {accessoryLtpk.Length}");

        var accessorySignKey = HapHkdf.DeriveKey(sessionKey, AccessorySignSalt, AccessorySignInfo, 32);
        var signingBlob = Concat(accessorySignKey, accessoryIdentifier, accessoryLtpk);

        // The signature binds the accessory's identifier and long-term key to this session's
        // derived key. A valid key pair from some other session will not verify.
        if (!Ed25519.Verify(accessoryLtpk, signingBlob, accessorySignature))
            throw new PairingException("Accessory signature verification failed");

        return new AccessoryPairing(Encoding.UTF8.GetString(accessoryIdentifier), accessoryLtpk);
    }

    private async Task SendPairingAsync(CompanionFrameType frameType, byte[] tlv8, CancellationToken ct)
    {
        var dict = new Dictionary<string, object> { ["_pd"] = tlv8, ["_pwTy"] = (int)PasswordType };
        var wire = OPack.Encode(dict);
        await _connection.SendFrameAsync(frameType, wire, ct).ConfigureAwait(false);
    }

    internal static async Task<IReadOnlyList<TlvEntry>> ReadPairingAsync(
        CompanionConnection connection, ILogger logger, CompanionFrameType expected, CancellationToken ct)
    {
        // Any number of NoOp frames are consumed here. Only the first non-NoOp frame is checked
        // against the expected type.
        var frame = await connection.ReadFrameAsync(ct).ConfigureAwait(false);

        // NoOp frames may arrive between exchanges. Skip them silently — they are not
        // protocol responses to this flow.
        while (frame.Type == CompanionFrameType.NoOp)
        {
            logger.LogDebug("Pairing: ignoring NoOp frame");
            frame = await connection.ReadFrameAsync(ct).ConfigureAwait(false);
        }

        if (frame.Type != expected)
            throw new PairingException($"Expected frame type {expected}, got {frame.Type}");

        var decoded = OPack.Decode(frame.Payload);
        if (decoded is not IDictionary<string, object?> dict)
            throw new PairingException("Expected OPack dict in frame payload, got " + (decoded?.GetType().Name ?? "null"));

        if (!dict.TryGetValue("_pd", out var pdObj) || pdObj is not byte[] tlv8Bytes)
        {
            // The accessory may answer with error fields (`_em`, `_ec`, `_ed`) instead of `_pd`.
            // Surface whatever is there along with the key list.
            var keys = string.Join(", ", dict.Keys.Select(k => $"\"{k}\""));
            var em = dict.TryGetValue("_em", out var emObj) ? emObj?.ToString() : null;
            var ec = dict.TryGetValue("_ec", out var ecObj) ? ecObj?.ToString() : null;
            var ed = dict.TryGetValue("_ed", out var edObj) ? edObj?.ToString() : null;
            // The detail suffix is added only when at least one of the three error fields is
            // present and non-null.
            var detail = (em ?? ec ?? ed) is { } nonEmpty
                ? $"; accessory reported _em=\"{em}\" _ec=\"{ec}\" _ed=\"{ed}\""
                : string.Empty;
            throw new PairingException("OPack dict missing '_pd' byte field; keys present = [" + keys + "]" + detail);
        }

        var tlvs = Tlv8.Decode(tlv8Bytes);

        // An Error TLV takes precedence over the State check, so accessory rejections surface as
        // their error code rather than as a state mismatch.
        if (tlvs.TryGetByte(TlvType.Error) is { } errByte)
            throw new PairingException((HapPairingErrorCode)errByte);

        return tlvs;
    }

    internal static void RequireState(IReadOnlyList<TlvEntry> tlvs, byte expected)
    {
        var state = tlvs.TryGetByte(TlvType.State);
        // A missing State reads as null, which never equals the expected byte, so absence throws
        // too.
        if (state != expected)
            throw new PairingException($"Expected State={expected} from accessory, got {state?.ToString() ?? "<missing>"}");
    }

    /// <summary>
    /// This joins the parts in argument order. Empty arrays contribute nothing.
    /// </summary>
    internal static byte[] Concat(params byte[][] parts)
    {
        var total = 0;
        foreach (var p in parts) total += p.Length;
        var output = new byte[total];
        var offset = 0;
        foreach (var p in parts)
        {
            Buffer.BlockCopy(p, 0, output, offset, p.Length);
            offset += p.Length;
        }
        return output;
    }
}
