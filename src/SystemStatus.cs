namespace AppleTvHomeKit;

/// <summary>The <c>FetchAttentionState</c> answer.</summary>
public enum SystemStatus
{
    Unknown = 0,
    Asleep = 1,
    Screensaver = 2,
    Awake = 3,
    Idle = 4,
}

public enum PlaybackState
{
    Unknown,
    Playing,
    Paused,
    Stopped,
    Buffering,
}

public sealed record InstalledApp(string BundleId, string DisplayName);
