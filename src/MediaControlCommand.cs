namespace AppleTvHomeKit;

/// <summary>Command codes carried in <c>_mcc</c>.</summary>
public enum MediaControlCommand
{
    Play = 1,
    Pause = 2,
    NextTrack = 3,
    PreviousTrack = 4,
    SkipBy = 7,
    FastForwardBegin = 8,
    FastForwardEnd = 9,
    RewindBegin = 10,
    RewindEnd = 11,
}

/// <summary>The <c>_mcF</c> flags of an <c>_iMC</c> event: what the current media accepts.</summary>
[Flags]
public enum MediaControlFeatures
{
    None = 0,
    Play = 0x1,
    Pause = 0x2,
    NextTrack = 0x4,
    PreviousTrack = 0x8,
    FastForward = 0x10,
    Rewind = 0x20,
    Volume = 0x100,
    SkipForward = 0x200,
    SkipBackward = 0x400,
}
