namespace OblaRo.ViewModels.Designations;

/// <summary>How a monitoring tick was classified, deciding what the caller does.</summary>
internal enum TuneTickAction
{
    None,
    StopPreview,
    ClampPosition,
    StopAtClampEnd,
}

/// <summary>
/// Decides per position tick whether a preview has ended or the position left the clamp range.
/// </summary>
internal sealed class TunePreviewMonitor
{
    // Landing slack when checking a position against the boundary most recently clamped to.
    internal static readonly TimeSpan LandingTolerance = TimeSpan.FromMilliseconds(100);

    TimeRange _previewWindow;
    TimeSpan _previewReturnTo;
    TimeRange? _clamp;
    TimeSpan? _clampedTo;   // boundary most recently clamped to; echo guard
    
    /// <summary>When non-null, leaving this range clamps/stops at its boundary.</summary>
    public TimeRange? Clamp
    {
        get => _clamp;
        // A new range drops the echo guard, so its first exit always clamps.
        set { _clamp = value; _clampedTo = null; }
    }

    public bool IsPreviewActive { get; private set; }

    public void BeginPreview(TimeRange window, TimeSpan returnTo)
    {
        _previewWindow = window;
        _previewReturnTo = returnTo;

        IsPreviewActive = true;
    }

    public void CancelPreview()
    {
        IsPreviewActive = false;
    }

    /// <summary>See <see cref="Evaluate(TimeSpan, out TimeSpan, bool)"/>.</summary>
    public TuneTickAction Evaluate(TimeSpan position, out TimeSpan seekTo) => Evaluate(position, out seekTo, isRunning: false, allowLanding: false);

    /// <summary>
    /// Per-tick decision for clamp/preview. When <paramref name="isRunning"/> is false, a position
    /// within <see cref="LandingTolerance"/> of the boundary already clamped to is left alone.
    /// </summary>
    public TuneTickAction Evaluate(TimeSpan position, out TimeSpan seekTo, bool isRunning)
        => Evaluate(position, out seekTo, isRunning, allowLanding: true);

    TuneTickAction Evaluate(TimeSpan position, out TimeSpan seekTo, bool isRunning, bool allowLanding)
    {
        // Reaching the window end stops the preview once and seeks back to the position given to
        // BeginPreview.
        if (IsPreviewActive && position >= _previewWindow.End)
        {
            IsPreviewActive = false;

            seekTo = _previewReturnTo;

            return TuneTickAction.StopPreview;
        }

        // While a preview runs, the clamp is ignored; a null or empty clamp never acts.
        if (IsPreviewActive || _clamp is not { } clamp || clamp.IsEmpty)
        {
            seekTo = default;

            return TuneTickAction.None;
        }

        if (clamp.Contains(position))
        {
            // Back inside: clear the echo guard so re-exiting still triggers.
            _clampedTo = null;
            seekTo = default;

            return TuneTickAction.None;
        }

        bool pastEnd = position > clamp.End;
        // A position before Begin clamps to Begin, one past End clamps to End.
        TimeSpan boundary = pastEnd ? clamp.End : clamp.Begin;

        // Tolerate drift once we've clamped to THIS boundary; the guard is per-boundary, so
        // moving to the opposite boundary re-clamps.
        if (allowLanding && !isRunning && _clampedTo is { } clampedTo && clampedTo == boundary && (position - boundary).Duration() <= LandingTolerance)
        {
            // After clamping to an End of 10.000 s, a stopped player reporting 10.080 s is left
            // alone, while 10.150 s clamps again.
            seekTo = default;

            return TuneTickAction.None;
        }

        _clampedTo = boundary;
        seekTo = boundary;

        // Only running past the end stops playback; running before Begin is clamped back.
        return (isRunning && pastEnd) ? TuneTickAction.StopAtClampEnd : TuneTickAction.ClampPosition;
    }
}
