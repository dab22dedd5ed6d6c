/*
 * Holds the clip and link being tuned, mirrors their start and stop times and tuned flags, and
 * switches between Start, Stop and Link tuning modes. Mode changes are serialised: each request
 * gets a promise, and a request made while another is in flight either adopts it or chains after
 * it. A request then raises an awaited ModeChanging, which can cancel unless forced, before
 * committing and raising ModeChanged. Clip and link setters rebind their record events and refresh
 * the mirrored times. When an IsTuning flag is set to false in its own mode, the current time is
 * written back to the clip limit or link, and TunePositionReset is raised.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(ITuningViewModel) })]
public class TuningViewModel : ViewModelBase, ITuningViewModel
{
    // Guards _modeChange, _modeChangeTarget and _modeChangeForced together, and the read of _mode
    // in ResetLink.
    private readonly object _modeChangeLock = new object();
    private IClipRecord? _clip;
    private ILinkRecord? _link;
    private TuningMode _mode;
    private bool _canTuneClip;
    private bool _canTuneLink;
    private TimeSpan? _clipStartTime;
    private TimeSpan? _clipStopTime;
    private bool _isClipStartUntuned;
    private bool _isClipStopUntuned;
    private TimeSpan? _linkStartTime;
    private bool _isLinkStartUntuned;
    // The newest requested change; each accepted request replaces it, so later requests chain
    // after the most recent one.
    private TaskCompletionSource<bool>? _modeChange;
    private TuningMode _modeChangeTarget;
    private bool _modeChangeForced;

    public TuningViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext) { }

    public event AsyncEventHandler<ValueChangeEventArgs<TuningMode>>? ModeChanging;
    public event AsyncEventHandler<ValueChangeEventArgs<TuningMode>>? ModeChanged;
    public event EventHandler? TunePositionReset;

    public void Reset()
    {
        // The link is reset first, which may force Start itself; the later ForceMode then adopts
        // that in-flight promise.
        this.ResetLink();

        this.Clip = null;
        this.CanTuneClip = false;
        this.IsClipStartUntuned = true;
        this.IsClipStopUntuned = true;
        // Setting Clip to null has already set these to zero through RefreshInternal; they are set
        // to null afterwards.
        this.ClipStartTime = null;
        this.ClipStopTime = null;

        this.ForceMode(TuningMode.Start);
    }

    public void ResetLink()
    {
        this.Link = null;
        this.CanTuneLink = false;
        this.IsLinkStartUntuned = true;
        this.LinkStartTime = null;

        // Only a mode that is, or is about to become, Link is forced back to Start; other modes
        // are left alone.
        var shouldReset = false;
        lock (_modeChangeLock)
            shouldReset = _mode == TuningMode.Link
                || _modeChange?.Task is { IsCompleted: false } && _modeChangeTarget == TuningMode.Link;

        if (shouldReset)
            this.ForceMode(TuningMode.Start);
    }

    protected void BindClip(IClipRecord clip)
    {
        // Null is ignored so callers can pass an old or new value without checking it.
        if (clip == null)
            return;

        clip.AssociatedChanged += this.Clip_AssociatedChanged;
        clip.Deleted += this.Clip_Deleted;
    }

    protected void UnbindClip(IClipRecord clip)
    {
        if (clip == null)
            return;

        clip.AssociatedChanged -= this.Clip_AssociatedChanged;
        clip.Deleted -= this.Clip_Deleted;
    }

    protected void BindLink(ILinkRecord link)
    {
        if (link == null)
            return;

        link.Changed += this.Link_Changed;
        link.Deleted += this.Link_Deleted;
        link.AssociatedDeleted += this.Link_AssociatedDeleted;
    }

    protected void UnbindLink(ILinkRecord link)
    {
        if (link == null)
            return;

        link.Changed -= this.Link_Changed;
        link.Deleted -= this.Link_Deleted;
        link.AssociatedDeleted -= this.Link_AssociatedDeleted;
    }

    #region Event Handlers

    // Deleting the clip clears everything. Deleting the link, or its associated record, clears
    // only the link.
    private void Clip_Deleted(object? sender, EventArgs? e)
    {
        this.Reset();
    }

    private void Clip_AssociatedChanged(object? sender, EventArgs e)
    {
        this.OnClipChanged();
    }

    private void Link_Deleted(object? sender, EventArgs? e)
    {
        this.ResetLink();
    }

    private void Link_Changed(object? sender, EventArgs? e)
    {
        this.OnLinkChanged();
    }

    private void Link_AssociatedDeleted(object? sender, EventArgs e)
    {
        this.ResetLink();
    }

    #endregion

    #region Property Changed Methods

    /// <summary>
    /// Refreshes all properties based on the current clip.
    /// </summary>
    public void Refresh()
    {
        this.RefreshInternal();
    }

    // The changed flags are computed before the times are overwritten. A null clip counts as both
    // changed, and its times become zero. Example: range 00:10–00:20 with ClipStartTime 00:10 and
    // ClipStopTime null gives (false, true).
    private (bool StartChanged, bool StopChanged) RefreshInternal()
    {
        var clip = this.Clip;
        var limit = this.Clip?.Limit;
        var clipStartChanged = clip == null || !clip.TimeRange.Begin.IsEquivalent(this.ClipStartTime);
        var clipStopChanged = clip == null || !clip.TimeRange.End.IsEquivalent(this.ClipStopTime);
        this.IsClipStartUntuned = limit == null || !limit.IsStartTuned;
        this.IsClipStopUntuned = limit == null || !limit.IsStopTuned;
        this.ClipStartTime = clip?.TimeRange.Begin ?? TimeSpan.Zero;
        this.ClipStopTime = clip?.TimeRange.End ?? TimeSpan.Zero;

        return (clipStartChanged, clipStopChanged);
    }

    private void OnClipChanged()
    {
        var clip = this.Clip;
        var (startChanged, stopChanged) = this.RefreshInternal();

        // If we changed selected clips, unselect the link if it doesn't belong to the selected clip.
        if (clip is not null && !(clip.IsEquivalent(this.Link?.Parent)))
            this.Link = null;

        // If the clip has changed, reset the tune position to the beginning.
        if ((startChanged && this.IsTuningClipStart)
            || (stopChanged && this.IsTuningClipStop))
            this.RaiseTunePositionReset();
    }

    private void OnLinkChanged()
    {
        var link = this.Link;
        // A null link counts as unchanged, so clearing the link never raises a reset.
        var startChanged = link != null && !link.StartTime.IsEquivalent(this.LinkStartTime);
        this.IsLinkStartUntuned = link?.Attributes?.IsTuned != true;
        this.LinkStartTime = link?.StartTime;

        // If the link has changed, reset the tune position to the beginning.
        if (this.IsTuningLinkStart && startChanged)
            this.RaiseTunePositionReset();
    }

    #endregion

    #region Mode Change Methods

    // The task is false when a ModeChanging handler cancels, and true once the mode is committed
    // or already current.
    public Task<bool> TrySetMode(TuningMode mode)
    {
        return this.RequestModeChange(mode, forced: false);
    }

    private void ForceMode(TuningMode mode)
    {
        // Fire-and-forget; forced changes cannot be cancelled, and faults are only logged.
        this.RequestModeChange(mode, forced: true)
            .HandleFaulted(LogAspect.UI);
    }

    private Task<bool> RequestModeChange(TuningMode mode, bool forced)
    {
        TaskCompletionSource<bool> change;
        Task<bool>? after;

        lock (_modeChangeLock)
        {
            var current = _modeChange;
            // Example: a forced change to Start is pending. A new forced Start is adopted. A
            // forced Start over a non-forced pending Start is chained instead, so it cannot be
            // cancelled with it. Any other target chains after it.
            if (current?.Task is { IsCompleted: false })
            {
                // Equivalent to the change already in flight — adopt its promise.
                if (_modeChangeTarget == mode && (_modeChangeForced || !forced))
                    return current.Task;

                // Otherwise chain after the existing one.
                after = current.Task;
            }
            else
            {
                // Nothing in flight — bail if we're already at the target.
                if (mode == _mode)
                    return Task.FromResult(true);

                after = null;
            }

            change = new TaskCompletionSource<bool>();
            _modeChange = change;
            _modeChangeTarget = mode;
            _modeChangeForced = forced;
        }

        // Started outside the lock and not awaited, so events raised by the change run without
        // holding the lock. The caller gets the result through change.Task.
        this.RunModeChange(mode, forced, after, change);
        return change.Task;
    }

    private async Task RunModeChange(TuningMode mode, bool forced, Task<bool>? after, TaskCompletionSource<bool> change)
    {
        try
        {
            if (after != null)
            {
                // A failed or cancelled predecessor does not stop this change from running.
                try { await after; }
                catch { /* Predecessor failures don't propagate. */ }
            }

            var result = await this.SetModeCore(mode, forced);
            change.TrySetResult(result);
        }
        catch (Exception ex)
        {
            // A failure in SetModeCore or a handler reaches callers only through the returned
            // task.
            change.TrySetException(ex);
        }
    }

    private async Task<bool> SetModeCore(TuningMode mode, bool forced)
    {
        // Re-read when the change runs, since a chained predecessor may already have reached this
        // mode; then it returns true without raising events.
        var oldMode = _mode;
        if (mode == oldMode)
            return true;

        var changing = new ValueChangeEventArgs<TuningMode>(mode, oldMode, cancelable: !forced);
        // Handlers are awaited, so a handler can do async work before deciding to cancel.
        await this.Notifier.RaiseEvent(this.ModeChanging, changing);
        if (changing.IsCancelled)
        {
            // Reflect the actually-committed mode in case a predecessor (now cancelled) had pre-set the flags.
            this.RaiseModeFlagsChanged();
            return false;
        }

        // The mode is committed before ModeChanged is raised, so its handlers see the new Mode.
        this.Notifier.SetProperty(ref _mode, mode, nameof(this.Mode));

        var changed = new ValueChangeEventArgs<TuningMode>(mode, oldMode, cancelable: false);
        await this.Notifier.RaiseEvent(this.ModeChanged, changed);

        this.RaiseModeFlagsChanged();
        return true;
    }

    // These three flags are derived from Mode and the CanTune values, so they have no setters of
    // their own to raise them.
    private void RaiseModeFlagsChanged()
    {
        this.OnPropertyChanged(nameof(this.IsTuningClipStart));
        this.OnPropertyChanged(nameof(this.IsTuningClipStop));
        this.OnPropertyChanged(nameof(this.IsTuningLinkStart));
    }

    private void RaiseTunePositionReset()
    {
        this.TunePositionReset?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Properties

    public TuningMode Mode
    {
        get => _mode;
        // The change is asynchronous. Reading Mode right after setting it may still return the old
        // mode until ModeChanging handlers finish.
        set => this.TrySetMode(value)
            .HandleFaulted(LogAspect.UI);
    }

    // Null unless the clip's parent is a segment whose own parent is an audiovisual record.
    public IAudiovisualRecord? Audiovisual => (this.Segment as IL2Media)?.Parent as IAudiovisualRecord;

    public ISegmentRecord? Segment => (this.Clip as IL3Media)?.Parent as ISegmentRecord;

    public IClipRecord? Clip
    {
        get => _clip;
        set
        {
            // An unchanged value returns early. Otherwise the old clip is unbound before the
            // refresh, and the new clip is bound only after it.
            if (!this.Notifier.SetProperty(ref _clip, value, out var oldValue))
                return;

            if (oldValue != null)
            {
                this.UnbindClip(oldValue);
            }

            this.OnClipChanged();

            if (value != null)
            {
                this.BindClip(value);
            }

            this.OnPropertyChanged(nameof(Audiovisual));
            this.OnPropertyChanged(nameof(Segment));
            this.OnPropertyChanged(nameof(HasClip));
            this.OnPropertyChanged(nameof(Clip));
        }
    }

    public ILinkRecord? Link
    {
        get => _link;
        set
        {
            // Same order as Clip: unbind the old link, refresh the mirrored start time, then bind
            // the new one.
            if (!this.Notifier.SetProperty(ref _link, value, out var oldValue))
                return;

            if (oldValue != null)
            {
                this.UnbindLink(oldValue);
            }

            this.OnLinkChanged();

            if (value != null)
            {
                this.BindLink(value);
            }

            this.OnPropertyChanged(nameof(HasLink));
            this.OnPropertyChanged(nameof(Link));
        }
    }

    public TimeSpan? ClipStartTime
    {
        get => _clipStartTime;
        set
        {
            if (!this.Notifier.SetProperty(ref _clipStartTime, value))
                return;

            // Notify the read-only properties changed.
            this.OnPropertyChanged(nameof(ClipDurationText));
            // Both duration properties are derived from start and stop, so either setter re-raises
            // them.
            this.OnPropertyChanged(nameof(ClipDuration));
            this.OnPropertyChanged(nameof(ClipStartTime));
        }
    }

    public TimeSpan? ClipStopTime
    {
        get => _clipStopTime;
        set
        {
            if (!this.Notifier.SetProperty(ref _clipStopTime, value))
                return;

            // Notify the read-only properties changed.
            this.OnPropertyChanged(nameof(ClipDurationText));
            this.OnPropertyChanged(nameof(ClipDuration));
            this.OnPropertyChanged(nameof(ClipStopTime));
        }
    }

    public TimeSpan? ClipDuration
    {
        get
        {
            var start = this.ClipStartTime;
            var stop = this.ClipStopTime;
            // Null if either end is unknown. Example: start 00:10 and stop 00:25 give 00:15.
            return start != null && stop != null ? stop - start : null;
        }
    }

    public string ClipDurationText
    {
        get
        {
            var duration = this.ClipDuration;
            // An unknown duration shows as an empty string.
            return duration?.ToDurationString() ?? String.Empty;
        }
    }

    public bool IsClipStartUntuned
    {
        get => _isClipStartUntuned;
        set => this.Notifier.SetProperty(ref _isClipStartUntuned, value);
    }

    public bool IsClipStopUntuned
    {
        get => _isClipStopUntuned;
        set => this.Notifier.SetProperty(ref _isClipStopUntuned, value);
    }

    public TimeSpan? LinkStartTime
    {
        get => _linkStartTime;
        set => this.Notifier.SetProperty(ref _linkStartTime, value);
    }

    public bool IsLinkStartUntuned
    {
        get => _isLinkStartUntuned;
        set => this.Notifier.SetProperty(ref _isLinkStartUntuned, value);
    }

    public bool HasClip => this.Clip != null;

    public bool HasLink => this.Link != null;

    public bool CanTuneLink
    {
        get => _canTuneLink;
        set
        {
            // The IsTuning getters also depend on these flags, so a change re-raises all three.
            if (!this.Notifier.SetProperty(ref _canTuneLink, value))
                return;

            this.OnPropertyChanged(nameof(IsTuningClipStart));
            this.OnPropertyChanged(nameof(IsTuningClipStop));
            this.OnPropertyChanged(nameof(IsTuningLinkStart));
            this.OnPropertyChanged(nameof(CanTuneLink));
        }
    }

    public bool CanTuneClip
    {
        get => _canTuneClip;
        set
        {
            if (!this.Notifier.SetProperty(ref _canTuneClip, value))
                return;

            this.OnPropertyChanged(nameof(IsTuningClipStart));
            this.OnPropertyChanged(nameof(IsTuningClipStop));
            this.OnPropertyChanged(nameof(IsTuningLinkStart));
            this.OnPropertyChanged(nameof(CanTuneClip));
        }
    }

    public bool IsTuningClipStart
    {
        // False whenever clip tuning is disabled, even if the mode is Start.
        get => this.CanTuneClip && this.Mode == TuningMode.Start;
        set
        {
            // False while in Start marks leaving the field. The current start time is written to
            // the clip limit and the mode is left unchanged. False in any other mode does nothing.
            if (!value && this.Mode == TuningMode.Start)
            {
                // Set the tuned clip begin time to the current value.
                var clipStartTime = this.ClipStartTime;
                if (this.CanTuneClip && clipStartTime != null)
                {
                    var limit = this.Clip!.Limit;
                    // A clip without a limit gets nothing written and no reset.
                    if (limit != null)
                    {
                        limit.SetBeginTime(clipStartTime.Value);
                        this.RaiseTunePositionReset();
                    }
                }

                return; // Don't change modes when losing focus.
            }

            // True requests Start through the async mode change, which ModeChanging handlers may
            // cancel.
            if (value)
                this.Mode = TuningMode.Start;
        }
    }

    public bool IsTuningClipStop
    {
        get => this.CanTuneClip && this.Mode == TuningMode.Stop;
        set
        {
            // The same commit-on-leave rule as IsTuningClipStart, writing the stop time as the
            // limit's end time.
            if (!value && this.Mode == TuningMode.Stop)
            {
                // Set the tuned clip end time to the current value.
                var clipStopTime = this.ClipStopTime;
                if (this.CanTuneClip && clipStopTime != null)
                {
                    var limit = this.Clip!.Limit;
                    if (limit != null)
                    {
                        limit.SetEndTime(clipStopTime.Value);
                        this.RaiseTunePositionReset();
                    }
                }

                return; // Don't change modes when losing focus.
            }

            if (value)
                this.Mode = TuningMode.Stop;
        }
    }

    public bool IsTuningLinkStart
    {
        // False whenever link tuning is disabled, even if the mode is Link.
        get => this.CanTuneLink && this.Mode == TuningMode.Link;
        set
        {
            if (!value && this.Mode == TuningMode.Link)
            {
                // Set the tuned link begin time to the current value.
                var linkStartTime = this.LinkStartTime;
                // The link's own start time is overwritten with the mirrored value, then the tune
                // position is reset.
                if (this.CanTuneLink && linkStartTime.HasValue)
                {
                    this.Link!.StartTime = linkStartTime.Value;
                    this.RaiseTunePositionReset();
                }

                return; // Don't change modes when losing focus.
            }

            // True requests Link through the async mode change, which ModeChanging handlers may
            // cancel.
            if (value)
                this.Mode = TuningMode.Link;
        }
    }

    #endregion
}
