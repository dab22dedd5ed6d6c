namespace OblaRo.Models;

/// <summary>
/// Playback annotation metadata helpers.
/// </summary>
public static class PlaybackAttributes
{
    /// <summary>
    /// Saved rates must lie in this closed range, so 0.1 and 5.0 themselves are accepted; 0.05 or
    /// 5.5 is rejected.
    /// </summary>
    public const float MinSavedRate = 0.1f;
    public const float MaxSavedRate = 5.0f;

    /// <summary>
    /// NaN fails both comparisons and is rejected.
    /// </summary>
    public static bool IsValidSavedRate(float rate)
        => rate >= MinSavedRate && rate <= MaxSavedRate;

    /// <summary>
    /// Returns the persisted audio state as a value tuple.
    /// Defaults represent "nothing saved" (volume 1.0, unmuted).
    /// </summary>
    public static (float Volume, bool Muted) GetSavedAudio(IPlaybackAttributes? attributes)
        => (attributes?.PlaybackVolume ?? 1.0f, attributes?.PlaybackMuted ?? false);
}
