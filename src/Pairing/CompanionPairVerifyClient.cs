using System.Text;
using AppleTvHomeKit.Protocol;
using AppleTvHomeKit.Transport;
using Microsoft.Extensions.Logging;

namespace AppleTvHomeKit.Pairing;

/// <summary>
/// Runs Pair-Verify M1–M4 against an accessory paired earlier: both sides prove their long-term
/// Ed25519 identities over a fresh X25519 exchange, and the shared secret keys the session. On the
/// Companion link the TLVs travel in OPack <c>_pd</c> fields and the session ends up in
/// <see cref="CompanionConnection.EnableEncryptedFraming"/>. <see cref="VerifyAsync"/> holds the
/// transport-free part, so AirPlay can run the same messages over HTTP.
/// </summary>
internal sealed class CompanionPairVerifyClient
{
    /// <summary>Sent as the integer "_auTy" field alongside "_pd" in M1.</summary>
    private const int AuthType = 4;

    private const string EncryptSalt = "Pair-Verify-Encrypt-Salt";
    private const string EncryptInfo = "Pair-Verify-Encrypt-Info";
    private const string WriteKeyInfo = "ClientEncrypt-main";
    private const string ReadKeyInfo = "ServerEncrypt-main";

    private readonly CompanionConnection _connection;
    private readonly ControllerIdentity _identity;
    private readonly AccessoryPairing _accessory;
    private readonly ILogger<CompanionPairVerifyClient> _logger;

    public CompanionPairVerifyClient(
        CompanionConnection connection,
        ControllerIdentity identity,
        AccessoryPairing accessory,
        ILogger<CompanionPairVerifyClient> logger)
    {
        _connection = connection;
        _identity = identity;
        _accessory = accessory;
        _logger = logger;
    }

    /// <summary>Verify, then switch the connection to encrypted framing.</summary>
    public async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Companion Pair-Verify: sending M1");
        var shared = await VerifyAsync(_identity, _accessory, async (step, tlv8, innerCt) =>
        {
            // M1 opens the exchange and names the auth type; M3 carries only the TLV.
            var dict = new Dictionary<string, object> { ["_pd"] = tlv8 };
            if (step == 1) dict["_auTy"] = AuthType;
            var frameType = step == 1 ? CompanionFrameType.PairVerifyStart : CompanionFrameType.PairVerifyNext;
            await _connection.SendFrameAsync(frameType, OPack.Encode(dict), innerCt).ConfigureAwait(false);
            return await CompanionPairSetupClient.ReadPairingAsync(
                _connection, _logger, CompanionFrameType.PairVerifyNext, innerCt).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);

        _connection.EnableEncryptedFraming(
            HapHkdf.DeriveKey(shared, "", ReadKeyInfo),
            HapHkdf.DeriveKey(shared, "", WriteKeyInfo));
        _logger.LogInformation("Companion Pair-Verify completed with accessory {Id}", _accessory.PairingId);
    }

    /// <summary>
    /// M1–M4 over any transport. <paramref name="exchange"/> sends the TLV8 of step 1 or 3 and
    /// returns the accessory's answer. Returns the X25519 shared secret that the session keys are
    /// derived from.
    /// </summary>
    internal static async Task<byte[]> VerifyAsync(
        ControllerIdentity identity,
        AccessoryPairing accessory,
        Func<int, byte[], CancellationToken, Task<IReadOnlyList<TlvEntry>>> exchange,
        CancellationToken ct)
    {
        var (publicKey, privateKey) = X25519.GenerateKeyPair();
        var m1 = Tlv8.Encode(new[]
        {
            TlvEntry.OfByte(TlvType.State, 0x01),
            new TlvEntry(TlvType.PublicKey, publicKey),
        });
        var m2 = RequireState(await exchange(1, m1, ct).ConfigureAwait(false), 2);

        var devicePublic = m2.RequireValue(TlvType.PublicKey);
        if (devicePublic.Length != X25519.PublicKeyLength)
            throw new PairingException($"Accessory public key has unexpected length {devicePublic.Length}");
        var shared = X25519.ComputeSharedSecret(privateKey, devicePublic);
        var encryptKey = HapHkdf.DeriveKey(shared, EncryptSalt, EncryptInfo);
        using var cipher = new ChaCha20Poly1305Codec(encryptKey);

        byte[] plaintext;
        try
        {
            plaintext = cipher.Open(HapNonce.ForPairVerifyMessage(2), m2.RequireValue(TlvType.EncryptedData));
        }
        catch (Exception ex)
        {
            throw new PairingException("Failed to decrypt M2 sub-TLV", ex);
        }

        var inner = Tlv8.Decode(plaintext);
        var deviceId = inner.RequireValue(TlvType.Identifier);
        var signature = inner.RequireValue(TlvType.Signature);
        // The accessory must be the one pair-setup stored, proven by its long-term key.
        if (Encoding.UTF8.GetString(deviceId) != accessory.PairingId)
            throw new PairingException("Accessory identifier does not match the stored pairing");
        if (signature.Length != Ed25519.SignatureLength
            || !Ed25519.Verify(accessory.LongTermPublicKey,
                CompanionPairSetupClient.Concat(devicePublic, deviceId, publicKey), signature))
            throw new PairingException("Accessory signature verification failed");

        var controllerId = Encoding.UTF8.GetBytes(identity.PairingId);
        var controllerSignature = Ed25519.Sign(identity.PrivateKey,
            CompanionPairSetupClient.Concat(publicKey, controllerId, devicePublic));
        var subTlvs = Tlv8.Encode(new[]
        {
            new TlvEntry(TlvType.Identifier, controllerId),
            new TlvEntry(TlvType.Signature, controllerSignature),
        });
        var m3 = Tlv8.Encode(new[]
        {
            TlvEntry.OfByte(TlvType.State, 0x03),
            new TlvEntry(TlvType.EncryptedData, cipher.Seal(HapNonce.ForPairVerifyMessage(3), subTlvs)),
        });
        RequireState(await exchange(3, m3, ct).ConfigureAwait(false), 4);
        return shared;
    }

    private static IReadOnlyList<TlvEntry> RequireState(IReadOnlyList<TlvEntry> tlvs, byte expected)
    {
        // An Error TLV wins over the State, as in pair-setup; AirPlay answers carry it too.
        if (tlvs.TryGetByte(TlvType.Error) is { } errByte)
            throw new PairingException((HapPairingErrorCode)errByte);
        CompanionPairSetupClient.RequireState(tlvs, expected);
        return tlvs;
    }
}
