namespace OblaRo.Presentation.Composition;

/// <summary>
/// Per-timeline show-time overrides for a scene.
/// </summary>
/// <param name="VideoHidden">True when the card's video page is hidden, false when it is shown, null when the run does not say.</param>
/// <param name="TextHidden">True when the card's text page is hidden, false when it is shown, null when the run does not say.</param>
/// <param name="LinkSplitScreen">True when the video and the text advance together, false when each runs its own timeline, null when the run does not say.</param>
/// <param name="TimelineVisibleRange">The time range of the show that the card represents, viewed on its own.</param>
public sealed record SceneOverrides(
    bool? VideoHidden = null,
    bool? TextHidden = null,
    bool? LinkSplitScreen = null,
    DateTimeRange? TimelineVisibleRange = null )
{
    /// <summary>
    /// The overrides that change nothing.
    /// </summary>
    public static SceneOverrides Empty { get; } = new();

    /// <summary>
    /// Whether the overrides change anything.
    /// </summary>
    public bool IsEmpty => VideoHidden == null && TextHidden == null && LinkSplitScreen == null && TimelineVisibleRange == null;

    /// <summary>
    /// Reads the overrides a run action received, which may be absent or of another type.
    /// </summary>
    public static SceneOverrides From( object? runState ) => runState as SceneOverrides ?? Empty;
}
