/*
 * Checks how raw decoded dictionaries become app lists, a system status and now-playing info. The
 * two AppleTv parsers take a message whose content sits under "_c", while
 * NowPlayingInfo.TryFromNotification reads a flat dictionary. The cases pin down ordering, the
 * fallbacks for wrongly typed values, and when no result is returned.
 */
namespace AppleTvHomeKit.Tests;

public class ParserTests
{
    /// <summary>
    /// Wraps a value under the "_c" key, which is the shape both AppleTv parsers read.
    /// </summary>
    private static Dictionary<string, object?> Env(object? content) => new() { ["_c"] = content };

    [Fact]
    public void ParseInstalledApps_keeps_order_blanks_non_string_names_and_tolerates_missing_content()
    {
        // Entries keep the order given and are not sorted; the long under "com.a" yields an empty
        // name rather than an error.
        var apps = AppleTv.ParseInstalledApps(Env(new Dictionary<string, object?>
        {
            ["com.b"] = "B",
            ["com.a"] = 5L,
            ["com.c"] = "C",
        }));
        Assert.Equal(new[]
        {
            new InstalledApp("com.b", "B"),
            new InstalledApp("com.a", ""),
            new InstalledApp("com.c", "C"),
        }, apps);
        // A message with no "_c" key gives an empty list, not an exception.
        Assert.Empty(AppleTv.ParseInstalledApps(new Dictionary<string, object?>()));
    }

    [Fact]
    public void ParseSystemStatus_maps_state_and_falls_back_to_unknown()
    {
        static SystemStatus Parse(object? state) =>
            AppleTv.ParseSystemStatus(Env(new Dictionary<string, object?> { ["state"] = state }));

        Assert.Equal(SystemStatus.Awake, Parse(3L));
        // A missing state, a text value and a list all fall back to Unknown instead of throwing.
        Assert.Equal(SystemStatus.Unknown, AppleTv.ParseSystemStatus(Env(new Dictionary<string, object?>())));
        Assert.Equal(SystemStatus.Unknown, Parse("awake"));                // FormatException
        Assert.Equal(SystemStatus.Unknown, Parse(new List<object?>()));    // InvalidCastException
    }

    [Fact]
    public void NowPlaying_reads_aliases_and_duration_and_needs_title_artist_or_album()
    {
        // Keys are tried under several spellings in turn, and the first one holding a string wins,
        // so "Artist" supplies the artist once the long under "artist" is passed over.
        var info = NowPlayingInfo.TryFromNotification(new Dictionary<string, object?>
        {
            ["Title"] = "Song",
            ["artist"] = 5L, // non-string: falls through to the next alias
            ["Artist"] = "Band",
            ["duration"] = 215.5,
        });
        Assert.NotNull(info);
        Assert.Equal("Song", info.Title);
        Assert.Equal("Band", info.Artist);
        Assert.Equal(TimeSpan.FromSeconds(215.5), info.Duration);

        Assert.Equal("LP", NowPlayingInfo.TryFromNotification(
            new Dictionary<string, object?> { ["album"] = "LP" })?.Album);
        // Without a title, artist or album, the other keys alone give null.
        Assert.Null(NowPlayingInfo.TryFromNotification(
            new Dictionary<string, object?> { ["bundleID"] = "com.x", ["playbackState"] = "playing" }));
    }

    [Theory]
    [InlineData("PLAY", PlaybackState.Playing)]
    [InlineData("Paused", PlaybackState.Paused)]
    [InlineData("sToP", PlaybackState.Stopped)]
    [InlineData("Buffering", PlaybackState.Buffering)]
    [InlineData("seeking", PlaybackState.Unknown)]
    public void NowPlaying_maps_playback_state_case_insensitively(string raw, PlaybackState expected)
    {
        // The title is there only so that a result is returned; the state word is matched ignoring
        // case, and an unknown word gives Unknown.
        var info = NowPlayingInfo.TryFromNotification(
            new Dictionary<string, object?> { ["title"] = "t", ["playbackState"] = raw });
        Assert.Equal(expected, info!.PlaybackState);
    }
}
