namespace AppleTvHomeKit;

public enum AppleTvConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Faulted,
    Closed,
}
