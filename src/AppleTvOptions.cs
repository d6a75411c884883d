using AppleTvHomeKit.Pairing;

namespace AppleTvHomeKit;

/// <summary>
/// Everything <see cref="AppleTv"/> needs to reach one paired accessory.
/// </summary>
public sealed record AppleTvOptions
{
    /// <summary>Caller's own identifier for the device; logs fall back to the pairing id.</summary>
    public string? Id { get; init; }

    public string? Name { get; init; }

    /// <summary>Companion Link host and port.</summary>
    public required string Host { get; init; }

    public required int Port { get; init; }

    /// <summary>What pair-setup stored for this accessory.</summary>
    public required AccessoryPairing AccessoryPairing { get; init; }

    /// <summary>This controller's long-term identity, the one the accessory was paired with.</summary>
    public required ControllerIdentity Controller { get; init; }

    public ReconnectPolicy ReconnectPolicy { get; init; } = ReconnectPolicy.Default;

    /// <summary>
    /// Asked for the current endpoint before every connect and reconnect attempt; null keeps
    /// <see cref="Host"/> and <see cref="Port"/>.
    /// </summary>
    public Func<CancellationToken, Task<(string Host, int Port)?>>? EndpointResolver { get; init; }

    /// <summary>Open the AirPlay 2 / MRP channel for now-playing metadata.</summary>
    public bool EnableMetadata { get; init; } = true;

    /// <summary>The AirPlay port on the same host.</summary>
    public int AirPlayPort { get; init; } = 7000;
}
