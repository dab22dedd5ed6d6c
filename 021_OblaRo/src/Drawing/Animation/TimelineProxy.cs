/*
 * A timeline that forwards its members and calls to an exchangeable Source timeline and re-raises
 * the source's events with itself as sender. Listeners can therefore bind to the proxy once and
 * keep working when the source is swapped. Assigning Source moves the event subscriptions from the
 * old timeline to the new one. It then raises PositionChanged and CueRangeChanged and a
 * PropertyChanged notification for the forwarded properties.
 */
using System.ComponentModel;

namespace OblaRo.Drawing.Animation;

public class TimelineProxy : ObservableObject, ITimeline
{
    /// <summary>
    /// Starts with a new Timeline, so members can be read and called before any Source is assigned.
    /// </summary>
    private ITimeline _source = new Timeline();

    public event EventHandler? EndCueRange;

    public event EventHandler<ValueChangeEventArgs<TimeSpan>>? PositionChanged;

    public event EventHandler<ValueChangeEventArgs<TimeRange>>? CueRangeChanged;

    public event EventHandler<ChangeEventArgs<IPlaybackState>>? PlaybackStateChanged;

    public ITimeline Source
    {
        get => _source;
        // All replacement logic, including the subscription changes, runs in SetSource.
        set => SetSource(value);
    }

    #region Properties

    /// <summary>
    /// Virtual members let a subclass change what the proxy reports or forwards without replacing
    /// the source.
    /// </summary>
    public virtual TimeRange CueRange
    {
        get => Source.CueRange;
        set => Source.CueRange = value;
    }

    public bool IsPositionRestrictedToCueRange
    {
        get => Source.IsPositionRestrictedToCueRange;
        set => Source.IsPositionRestrictedToCueRange = value;
    }

    public virtual TimeRange TotalRange => Source.TotalRange;

    public virtual TimeSpan Position => Source.Position;

    public bool HasClock => Source.HasClock;

    public virtual bool IsEmpty => Source.IsEmpty;

    public bool IsPlaying => Source.IsPlaying;

    public bool IsPaused => Source.IsPaused;

    public bool IsSeekingForward => Source.IsSeekingForward;

    public bool IsSeekingBackward => Source.IsSeekingBackward;

    public float Speed => Source.Speed;

    public bool CanPlay => Source.CanPlay;

    public bool CanPause => Source.CanPause;

    public bool CanSeekForward => Source.CanSeekForward;

    public bool CanSeekBackward => Source.CanSeekBackward;

    public IPlaybackState PlaybackState => Source.PlaybackState;

    public IPlaybackState PreviousPlaybackState => Source.PreviousPlaybackState;

    public TimeSpan? SeekToOblaRoEnd => Source.SeekToOblaRoEnd;

    public TimeSpan? SeekToOnPause => Source.SeekToOnPause;

    public TimeRange? SetCueRangeOnPause => Source.SetCueRangeOnPause;

    #endregion

    #region ITimeline

    public Task<bool> Play() => Source.Play();

    public virtual Task<bool> Play(
        TimeSpan begin, TimeSpan end, 
        TimeSpan? seekToOnPause = null, TimeSpan? seekToOnEnded = null,
        TimeRange? setCueRangeOnPause = null) 
        => Source.Play(begin, end, seekToOnPause, seekToOnEnded, setCueRangeOnPause);

    public Task<bool> Pause() => Source.Pause();

    public virtual Task<bool> Seek(TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin)
        => Source.Seek(offset, origin);

    public Task<bool> ContinuouslySeek(float rate) => Source.ContinuouslySeek(rate);

    /// <summary>
    /// Returns Source, except when a clock is preferred and Source both has a clock and is itself a
    /// proxy. In that case it descends into that proxy and falls back to it when the inner search
    /// yields null. E.g. proxy A over proxy B over clocked timeline C: A.FindSource(true) returns
    /// C, A.FindSource() returns B.
    /// </summary>
    public ITimeline? FindSource(bool isClockPreferred = false)
    {
        ITimeline source = Source;
        if (source != null)
        {
            if (isClockPreferred && source.HasClock)
            {
                if (source is TimelineProxy proxy)
                    return proxy.FindSource(true) ?? source;
            }
        }
        return source;
    }

    public bool ResetCueRange() => Source.ResetCueRange();

    public Task<bool> SetPlaybackState(IPlaybackState newState) => Source.SetPlaybackState(newState);

    #endregion

    #region Methods

    public override string ToString() => this.ToDiagnostic(Source);

    /// <summary>
    /// Protected and virtual so a subclass can intercept position notifications, both forwarded
    /// ones and the one raised on a source change.
    /// </summary>
    protected virtual void RaisePositionChanged(ValueChangeEventArgs<TimeSpan> e)
    {
        if (PositionChanged != null)
            PositionChanged(this, e);
    }

    private void RaiseCueRangeChanged(ValueChangeEventArgs<TimeRange> e)
    {
        if (CueRangeChanged != null)
            CueRangeChanged(this, e);
    }

    private void RaiseStateChanged(ChangeEventArgs<IPlaybackState> e)
    {
        if (PlaybackStateChanged != null)
            PlaybackStateChanged(this, e);
    }

    /// <summary>
    /// Property names from the source are re-raised on the proxy, with the true flag passed only
    /// for Position.
    /// </summary>
    private void HandleSourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        bool isCollection = e.PropertyName == nameof(Position);
        OnPropertyChanged(isCollection, e.PropertyName);
    }

    /// <summary>
    /// Source events are re-raised with the proxy as sender, so handlers never see the inner
    /// timeline.
    /// </summary>
    private void Value_EndCueRange(object? sender, EventArgs e)
    {
        if (EndCueRange != null)
            EndCueRange(this, e);
    }

    private void HandleStateChanged(object? sender, ChangeEventArgs<IPlaybackState> e)
    {
        RaiseStateChanged(e);
    }

    private void HandlePositionChanged(object? sender, ValueChangeEventArgs<TimeSpan> e)
    {
        RaisePositionChanged(e);
    }

    private void Value_CueRangeChanged(object? sender, ValueChangeEventArgs<TimeRange> e)
    {
        RaiseCueRangeChanged(e);
    }

    /// <summary>
    /// Notifier.SetProperty returns false when the value is unchanged, so reassigning the same
    /// source does nothing. Otherwise it hands back the previous source in oldValue.
    /// </summary>
    private void SetSource(ITimeline value)
    {
        ITimeline? oldValue = default;
        if (!Notifier.SetProperty(ref _source, value, ref oldValue, true, nameof(Source)))
            return;

        // Unsubscribing before subscribing keeps the old timeline from raising events through this
        // proxy after the swap.
        if (oldValue != null)
        {
            oldValue.PropertyChanged -= HandleSourcePropertyChanged;
            oldValue.PositionChanged -= HandlePositionChanged;
            oldValue.PlaybackStateChanged -= HandleStateChanged;
            oldValue.EndCueRange -= Value_EndCueRange;
            oldValue.CueRangeChanged -= Value_CueRangeChanged;
        }

        if (value != null)
        {
            value.PropertyChanged += HandleSourcePropertyChanged;
            value.PositionChanged += HandlePositionChanged;
            value.PlaybackStateChanged += HandleStateChanged;
            value.EndCueRange += Value_EndCueRange;
            value.CueRangeChanged += Value_CueRangeChanged;
        }

        // The old values are passed as TimeSpan.Zero and TimeRange.Empty, not the previous
        // source's values.
        RaisePositionChanged(new ValueChangeEventArgs<TimeSpan>(Position, TimeSpan.Zero));
        RaiseCueRangeChanged(new ValueChangeEventArgs<TimeRange>(CueRange, TimeRange.Empty));

        // Every forwarded property is announced because all of them may differ on the new source;
        // Source itself is announced last.
        OnPropertyChanged(nameof(CueRange));
        OnPropertyChanged(nameof(TotalRange));
        OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(HasClock));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsPlaying));
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(IsSeekingForward));
        OnPropertyChanged(nameof(IsSeekingBackward));
        OnPropertyChanged(nameof(Speed));
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanSeekForward));
        OnPropertyChanged(nameof(CanSeekBackward));
        OnPropertyChanged(nameof(IsPositionRestrictedToCueRange));
        OnPropertyChanged(nameof(PlaybackState));
        OnPropertyChanged(nameof(Source));
    }

    #endregion
}
