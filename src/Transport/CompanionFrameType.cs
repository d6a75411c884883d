namespace AppleTvHomeKit.Transport;

internal enum CompanionFrameType : byte
{
    NoOp = 1,
    PairSetupStart = 3,
    PairSetupNext = 4,
    PairVerifyStart = 5,
    PairVerifyNext = 6,
    OpackEncrypted = 8,
}

internal enum CompanionConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Faulted,
    Closed,
}
