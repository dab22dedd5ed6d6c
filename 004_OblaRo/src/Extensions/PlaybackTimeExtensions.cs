namespace OblaRo.Extensions;

public static class PlaybackTimeExtensions
{
    /// <summary>
    /// The playback time as minutes and seconds, e.g. "02:03", with hours in front when
    /// <paramref name="duration"/> is an hour or longer, e.g. "00:02:03".
    /// </summary>
    public static string ToPlaybackTimeString(this TimeSpan playbackTime, TimeSpan duration)
        => playbackTime.ToDurationString(showZeroHours: duration.TotalHours >= 1);

    /// <summary>
    /// Dashes in the shape <see cref="ToPlaybackTimeString"/> gives for this duration, e.g.
    /// "--:--", shown while the playback time is unknown.
    /// </summary>
    public static string GetPlaybackTimePlaceholder(this TimeSpan duration)
        => duration.TotalHours >= 1 ? "--:--:--" : "--:--";
}
