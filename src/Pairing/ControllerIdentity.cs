namespace AppleTvHomeKit.Pairing;

/// <summary>
/// This controller's long-term pairing identity: its id (a GUID in text) and its Ed25519 key pair,
/// 32 bytes each.
/// </summary>
public sealed record ControllerIdentity(string PairingId, byte[] PublicKey, byte[] PrivateKey);
