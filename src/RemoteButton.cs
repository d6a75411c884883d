namespace AppleTvHomeKit;

/// <summary>HID button codes carried in <c>_hidC</c>.</summary>
public enum RemoteButton
{
    Up = 1,
    Down = 2,
    Left = 3,
    Right = 4,
    Menu = 5,
    Select = 6,
    Home = 7,
    VolumeUp = 8,
    VolumeDown = 9,
    PlayPause = 14,
}
