namespace AppleTvHomeKit.Pairing;

/// <summary>
/// The state that survives pairing — the accessory's pairing identifier and its long-term
/// Ed25519 public key.
/// </summary>
public sealed record AccessoryPairing(string PairingId, byte[] LongTermPublicKey);
