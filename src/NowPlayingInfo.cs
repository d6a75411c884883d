namespace AppleTvHomeKit;

/// <summary>Snapshot of the foreground app's now-playing state. All fields nullable; an app may expose a subset.</summary>
public sealed record NowPlayingInfo
{
    public string? Title { get; init; }
    public string? Artist { get; init; }
    public string? Album { get; init; }
    public string? AppBundleId { get; init; }
    public string? ArtworkUrl { get; init; }
    public TimeSpan? Position { get; init; }
    public TimeSpan? Duration { get; init; }
    public PlaybackState PlaybackState { get; init; } = PlaybackState.Unknown;
    public IReadOnlyDictionary<string, object?> RawPayload { get; init; } = EmptyRawPayload;

    /// <summary>
    /// One shared empty dictionary backs every instance built without a payload, so nothing may
    /// cast it back and mutate it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> EmptyRawPayload =
        new Dictionary<string, object?>();

    /// <summary>
    /// Best-effort parse of the key/value pairs delivered in a TextInputStateData-style notification.
    /// Common iOS keys: "title", "artist", "album", "bundleID", "position" / "currentTime", "duration" / "totalTime".
    /// The exact set depends on which app pushed the update; unknown keys are kept in RawPayload.
    /// </summary>
    internal static NowPlayingInfo? TryFromNotification(IDictionary<string, object?> payload)
    {
        // Aliases are tried in order and the first one holding a string wins; a non-string value
        // under an earlier key falls through to the next alias.
        var title = TryGetString(payload, "title", "Title", "MPNowPlayingInfoPropertyTitle");
        var artist = TryGetString(payload, "artist", "Artist", "MPNowPlayingInfoPropertyArtist");
        var album = TryGetString(payload, "album", "Album", "MPNowPlayingInfoPropertyAlbumTitle");
        // All nowPlaying-shaped notifications carry at least one of these. If none are present, this isn't a now-playing push.
        if (title is null && artist is null && album is null) return null;

        // RawPayload is a new dictionary, so later changes to the caller's payload don't show up
        // here; the values themselves are not copied.
        return new NowPlayingInfo
        {
            Title = title,
            Artist = artist,
            Album = album,
            AppBundleId = TryGetString(payload, "bundleID", "_bundleID", "appBundleID"),
            Position = TryGetDuration(payload, "position", "currentTime"),
            Duration = TryGetDuration(payload, "duration", "totalTime"),
            PlaybackState = InferState(payload),
            RawPayload = new Dictionary<string, object?>(payload),
        };
    }

    private static string? TryGetString(IDictionary<string, object?> dict, params string[] keys)
    {
        foreach (var k in keys)
            if (dict.TryGetValue(k, out var v) && v is string s) return s;
        return null;
    }

    private static TimeSpan? TryGetDuration(IDictionary<string, object?> dict, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (!dict.TryGetValue(k, out var v) || v is null) continue;
            try { return TimeSpan.FromSeconds(Convert.ToDouble(v)); }
            catch { /* ignore malformed */ }
        }
        return null;
    }

    private static PlaybackState InferState(IDictionary<string, object?> dict)
    {
        // A missing or non-string playbackState gives Unknown.
        if (dict.TryGetValue("playbackState", out var v) && v is string s)
        {
            // Matching ignores case, so "Playing" and "PLAY" both map to Playing.
            return s.ToLowerInvariant() switch
            {
                "playing" or "play" => PlaybackState.Playing,
                "paused" or "pause" => PlaybackState.Paused,
                "stopped" or "stop" => PlaybackState.Stopped,
                "buffering" => PlaybackState.Buffering,
                _ => PlaybackState.Unknown,
            };
        }
        return PlaybackState.Unknown;
    }
}
