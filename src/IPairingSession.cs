using AppleTvHomeKit.Pairing;

namespace AppleTvHomeKit;

/// <summary>
/// A pair-setup in progress: the accessory shows its PIN, and <see cref="CompleteAsync"/> finishes
/// the exchange with it.
/// </summary>
public interface IPairingSession : IAsyncDisposable
{
    Task<AccessoryPairing> CompleteAsync(string pin, CancellationToken ct);
}
