using OblaRo.Drawing.Animation;
using OblaRo.Graphics.Composition;

namespace OblaRo.ViewModels;

/// <summary>
/// The time bar under a canvas: the playback position within the active range, the part of the time shown (the view
/// range) with its zoom, and the tuning range the position may be held to. The position follows the playback host's
/// clocks (or, on the drawing path, the content timeline) except while the user scrubs; a position the user sets is
/// sought on the host or timeline.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(ITimelineViewModel))]
public class TimelineViewModel : ViewModelBase, ITimelineViewModel
{
    private const float ZoomStep = 2;

    private ITimeline _timeline = null!;
    private TimeSpan _position;
    private TimeRange _activeRange;
    private TimeRange _viewRange;
    private TimeRange _totalRange;
    private TimeRange? _tuningRange;
    private bool _isPositionConstrainedToTuningRange;
    private bool _isScrubbing;
    private bool _isSyncing;

    public TimelineViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext) { }

    public event EventHandler<ValueChangeEventArgs<TimeSpan>>? PositionChanged;
    public event EventHandler<ValueChangeEventArgs<TimeRange>>? ViewRangeChanged;

    public void BeginScrub() => _isScrubbing = true;

    public void EndScrub()
    {
        _isScrubbing = false;
        Seek(Position);
    }

    public void ZoomOut() => ScaleViewRange(ZoomStep, Position);

    public void ZoomIn() => ScaleViewRange(1 / ZoomStep, Position);

    public void ZoomFull() => ViewRange = ActiveRange.IsEmpty ? TotalRange : ActiveRange;

    public void RecenterViewRange(TimeSpan centerPosition, float scaleFactor = 1)
    {
        var half = ViewRange.Duration * scaleFactor / 2;
        ViewRange = new TimeRange(centerPosition - half, centerPosition + half);
    }

    public void ScaleViewRange(float factor, TimeSpan? centerPosition = default) =>
        RecenterViewRange(centerPosition ?? ViewRange.Middle, factor);

    public void SetWaveform(string waveformSourcePath, TimeRange initialViewRange)
    {
        SetWaveform(waveformSourcePath);
        ViewRange = initialViewRange;
    }

    public void SetWaveform(string waveformSourcePath)
    {
        WaveformSourcePath = waveformSourcePath;
        OnPropertyChanged(nameof(WaveformSourcePath));
    }

    /// <summary>
    /// Takes the total range and position from the driving media clock; a view range not yet set is seeded from them.
    /// </summary>
    public void SyncFromClocks(ClockSnapshot clocks)
    {
        if (clocks.PrimaryMedia is not { } clock)
            return;

        SetTotalRange(new TimeRange(TimeSpan.Zero, clock.Duration ?? clock.PlaybackRange?.End ?? TimeSpan.Zero));
        if (ViewRange.IsEmpty && ViewRangeSeed is { } seed)
            ViewRange = seed(new TimelineViewSeed(clock.PlaybackRange ?? TotalRange, TotalRange, clock.Position));
        SyncPosition(clock.Position);
    }

    public Func<TimelineViewSeed, TimeRange> ViewRangeSeed { get; set; } = null!;

    public IRenderLoopHost? PlaybackHost { get; set; }

    /// <summary>The content timeline of the drawing path; the position follows it.</summary>
    public ITimeline Timeline
    {
        get => _timeline;
        set
        {
            if (!Notifier.SetProperty(ref _timeline, value, out var previous))
                return;
            if (previous is not null)
                previous.PositionChanged -= Timeline_PositionChanged;
            if (value is not null)
            {
                value.PositionChanged += Timeline_PositionChanged;
                SetTotalRange(value.TotalRange);
                SyncPosition(value.Position);
            }
        }
    }

    /// <summary>Setting the position seeks to it, held within the tuning range when the position is constrained to it.</summary>
    public TimeSpan Position
    {
        get => _position;
        set
        {
            if (IsPositionConstrainedToTuningRange && TuningRange is { } tuning)
                value = value < tuning.Begin ? tuning.Begin : value > tuning.End ? tuning.End : value;
            if (SetPosition(value) && !_isSyncing)
                Seek(value);
        }
    }

    public TimeRange ActiveRange
    {
        get => _activeRange;
        set
        {
            if (Notifier.SetProperty(ref _activeRange, value))
                RaiseProgressChanged();
        }
    }

    public TimeRange ViewRange
    {
        get => _viewRange;
        set
        {
            if (Notifier.SetProperty(ref _viewRange, value, out var previous))
                ViewRangeChanged?.Invoke(this, new ValueChangeEventArgs<TimeRange>(value, previous));
        }
    }

    public TimeRange? TuningRange
    {
        get => _tuningRange;
        set => Notifier.SetProperty(ref _tuningRange, value);
    }

    public bool IsPositionConstrainedToTuningRange
    {
        get => _isPositionConstrainedToTuningRange;
        set => Notifier.SetProperty(ref _isPositionConstrainedToTuningRange, value);
    }

    public TimeRange TotalRange => _totalRange;

    public TimeSpan TimeElapsed => Position - ActiveRange.Begin;

    public TimeSpan TimeRemaining => ActiveRange.End - Position;

    /// <summary>How far the position is through the active range, from 0 to 1.</summary>
    public float PercentComplete => ActiveRange.Duration > TimeSpan.Zero
        ? (float)Math.Clamp(TimeElapsed / ActiveRange.Duration, 0, 1)
        : 0;

    public string WaveformSourcePath { get; private set; } = null!;

    /// <summary>When set, a position that leaves the view range brings the view range back centred on it.</summary>
    public bool RepositionToCenter { get; set; }

    private void Timeline_PositionChanged(object? sender, ValueChangeEventArgs<TimeSpan> e) => SyncPosition(e.Value);

    /// <summary>A position from playback; ignored while the user scrubs.</summary>
    private void SyncPosition(TimeSpan position)
    {
        if (_isScrubbing)
            return;
        _isSyncing = true;
        try
        {
            SetPosition(position);
        }
        finally
        {
            _isSyncing = false;
        }
    }

    private bool SetPosition(TimeSpan position)
    {
        if (!Notifier.SetProperty(ref _position, position, out var previous, propertyName: nameof(Position)))
            return false;

        if (RepositionToCenter && !ViewRange.IsEmpty && !ViewRange.Contains(position))
            RecenterViewRange(position);
        RaiseProgressChanged();
        PositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(position, previous));
        return true;
    }

    private void SetTotalRange(TimeRange totalRange) => Notifier.SetProperty(ref _totalRange, totalRange, propertyName: nameof(TotalRange));

    private void Seek(TimeSpan position)
    {
        if (Globals.HasFeature_Obsidian)
            PlaybackHost?.Post(new SeekMessage(position));
        else
            Timeline?.Seek(position).HandleFaulted(LogAspect.Playback);
    }

    private void RaiseProgressChanged()
    {
        OnPropertyChanged(nameof(TimeElapsed));
        OnPropertyChanged(nameof(TimeRemaining));
        OnPropertyChanged(nameof(PercentComplete));
    }
}
