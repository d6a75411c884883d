namespace AppleTvHomeKit;

/// <summary>
/// Controls how <see cref="AppleTv"/> recovers after a faulted Companion Link stream.
/// Default is enabled with 1s → 60s exponential backoff and ±20% jitter.
/// </summary>
public sealed record ReconnectPolicy
{
    /// <summary>Master switch. False disables auto-reconnect.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Wait before the first reconnect attempt after a fault.</summary>
    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Ceiling on the exponentially-growing backoff between attempts.</summary>
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Growth factor per failed attempt. 2.0 = doubling.</summary>
    public double BackoffMultiplier { get; init; } = 2.0;

    /// <summary>Random ±fraction applied to each sleep so multiple instances don't lockstep. 0 disables jitter.</summary>
    public double JitterFactor { get; init; } = 0.2;

    /// <summary>Stop after this many consecutive failed attempts. Default is effectively unlimited.</summary>
    public int MaxConsecutiveFailures { get; init; } = int.MaxValue;

    /// <summary>
    /// Each access returns a new instance, so 'with' copies never share state, and two defaults
    /// compare equal by value.
    /// </summary>
    public static ReconnectPolicy Default => new();

    /// <summary>
    /// Only Enabled differs; the backoff and jitter values keep their defaults, so setting Enabled
    /// back to true restores normal behaviour.
    /// </summary>
    public static ReconnectPolicy Disabled => new() { Enabled = false };
}
