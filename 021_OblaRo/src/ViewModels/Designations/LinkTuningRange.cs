namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Decides the tuning preview range of a link and commits it to the timeline and the preview
/// monitor.
/// </summary>
internal static class LinkTuningRange
{
    /// <summary>
    /// The clip's cut, narrowed by <paramref name="padding"/> on each side and collapsed to its
    /// start when the padding leaves nothing. Null when the link is not a tuning link or the cut is
    /// not known.
    /// </summary>
    public static TimeRange? Compute(bool isTuningLink, TimeSpan? clipStart, TimeSpan? clipStop, TimeSpan padding)
    {
        if (!isTuningLink || clipStart is not { } start || clipStop is not { } stop)
            return null;

        var from = start + padding;
        var to = stop - padding;
        // Padding larger than half the cut crosses the ends: start 10 s, stop 12 s, padding 1.5 s
        // gives 11.5 s to 10.5 s, collapsed to 11.5 s to 11.5 s.
        return to < from ? new(from, from) : new(from, to);
    }

    /// <summary>
    /// Commits the range to the preview's clamp and the timeline's tuning range, and constrains the
    /// position to it whenever there is one.
    /// </summary>
    public static void Apply(ITimelineViewModel timeline, TunePreviewMonitor monitor, TimeRange? range)
    {
        // Read before the range is overwritten below, so it reflects the previous state.
        var wasBounded = timeline.TuningRange.HasValue;

        // The monitor is clamped before the timeline changes, so both always receive the same
        // range.
        monitor.Clamp = range;

        timeline.TuningRange = range;
        timeline.IsPositionConstrainedToTuningRange = range.HasValue;

        if (range is not { } r)
        {
            // Clearing restores the whole timeline to scrub — but only when a tuning range was
            // previously set.
            if (wasBounded)
                timeline.ActiveRange = timeline.TotalRange;
            return;
        }

        // Scrubbing is limited to the tuning range while one is set.
        timeline.ActiveRange = r;

        var position = timeline.Position;
        if (!r.IsEmpty && !r.Contains(position))
            timeline.Position = position;
    }
}
