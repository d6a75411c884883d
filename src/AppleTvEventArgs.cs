namespace AppleTvHomeKit;

public sealed class ConnectionStateChangedEventArgs : EventArgs
{
    public ConnectionStateChangedEventArgs(AppleTvConnectionState previous, AppleTvConnectionState current, Exception? reason)
    {
        Previous = previous;
        Current = current;
        Reason = reason;
    }

    public AppleTvConnectionState Previous { get; }
    public AppleTvConnectionState Current { get; }
    public Exception? Reason { get; }
}

public sealed class NotificationReceivedEventArgs : EventArgs
{
    public NotificationReceivedEventArgs(IDictionary<string, object?> payload) => Payload = payload;

    public IDictionary<string, object?> Payload { get; }
}

public sealed class NowPlayingChangedEventArgs : EventArgs
{
    public NowPlayingChangedEventArgs(NowPlayingInfo nowPlaying) => NowPlaying = nowPlaying;

    public NowPlayingInfo NowPlaying { get; }
}

public sealed class CommandFailedEventArgs : EventArgs
{
    public CommandFailedEventArgs(Exception exception) => Exception = exception;

    public Exception Exception { get; }
}

public sealed class MediaControlFeaturesChangedEventArgs : EventArgs
{
    public MediaControlFeaturesChangedEventArgs(MediaControlFeatures features) => Features = features;

    public MediaControlFeatures Features { get; }
}
