/*
 * Keeps a playback position inside a total time range and a cue range. The position moves by
 * explicit seeks, by a clock that replays wall time at the playback rate, or by continuous seeking
 * at a signed rate. Play, Pause and ContinuouslySeek switch state through PlayInternal,
 * PauseInternal and ContinuouslySeekInternal, and each of these rewrites the capability flags and
 * rate fields together. Every position change passes through SeekToInternal into
 * OnPositionChanged. That method detects reaching the cue end or the total end and then pauses via
 * OblaRoEnd or OnEnded. Timer callbacks compute the position from a recorded start time and start
 * position, not by adding steps.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Drawing.Animation
{
    public class Timeline : ConstructibleObject<Timeline>, ITimeline
    {
        private bool _isPlaying;
        private bool _canPlay;
        private bool _canPause;
        private bool _canSeekForward;
        private bool _canSeekBackward;
        /// <summary>
        /// Period, in seconds, of the continuous-seek timer. It is read only when that timer is
        /// created, so 0.125 gives a 125 ms tick.
        /// </summary>
        private float _continuousSeekInterval = 0.125f;
        private float _playbackRate = 1f;
        /// <summary>
        /// Stays NotInitialized until a range is supplied, either in the constructor or through
        /// TotalRange.
        /// </summary>
        private IPlaybackState _playbackState = global::OblaRo.Drawing.Animation.PlaybackState.NotInitialized;
        private TimeRange _totalRange;
        private TimeSpan _position;
        private bool _isPositionRestrictedToCueRange;

        /// <summary>
        /// These two fields are set together by PlayInternal and cleared together by PauseInternal
        /// and ContinuouslySeekInternal. The clock callback does nothing while either of them is
        /// null.
        /// </summary>
        private DateTime? _playbackBegin;
        private TimeSpan? _playbackBeginPosition;
        private Timer _playbackIntervalTimer;
        private TimeRange _cueRange;

        /// <summary>
        /// These fields are maintained only by the ContinuousSeekRate setter, which records the
        /// start position and time whenever the rate changes.
        /// </summary>
        private DateTime? _continuousSeekBegin;
        private TimeSpan? _continuousSeekBeginPosition;
        private Timer _continuousSeekIntervalTimer;
        private float? _continuousSeekRate;

        public event EventHandler<ValueChangeEventArgs<TimeRange>> CueRangeChanged;
        public event EventHandler<ValueChangeEventArgs<TimeSpan>> PositionChanged;
        public event EventHandler<ChangeEventArgs<IPlaybackState>> PlaybackStateChanged;
        public event EventHandler EndCueRange;

        /// <summary>
        /// Has its own clock and an empty range; because a range is given, the state becomes Paused
        /// rather than NotInitialized.
        /// </summary>
        public Timeline()
            : this(true, TimeRange.Empty)
        {
        }

        /// <summary>
        /// The hasOwnClock argument decides whether OnPlaying starts the 33 ms clock timer. Without
        /// a range, the state stays NotInitialized.
        /// </summary>
        public Timeline(
            bool hasOwnClock,
            TimeRange? range = null,
            TimeSpan? position = null)
        {
            HasClock = hasOwnClock;
            CanPlay = true;

            if (range.HasValue)
            {
                TotalRange = range.Value;
                PlaybackState = global::OblaRo.Drawing.Animation.PlaybackState.Paused();
            }

            if (position.HasValue)
            {
                // The seek is not awaited; faults are only logged. The state is then reset to
                // Paused with the position as the last known value.
                Seek(position.Value, TimelineSeekOrigin.Begin)
                    .HandleFaulted(LogAspect.Animation);

                PlaybackState = global::OblaRo.Drawing.Animation.PlaybackState.Paused(position);
            }
        }

        /// <summary>
        /// TotalRange is copied first because its setter rewrites CueRange, which is then
        /// overwritten with the source's value. The restriction flag is set before the seek so that
        /// the seek is constrained the same way.
        /// </summary>
        public override void CopyTo(Timeline destination, bool deepCopy = false)
        {
            destination.TotalRange = TotalRange;
            destination.CueRange = CueRange;
            destination.IsPositionRestrictedToCueRange = IsPositionRestrictedToCueRange;

            destination.Seek(Position, TimelineSeekOrigin.Begin).HandleFaulted(LogAspect.Animation);
        }

        public async Task<bool> Play(
            TimeSpan begin,
            TimeSpan end,
            TimeSpan? seekToOnPause = default,
            TimeSpan? seekToOnEnded = default,
            TimeRange? setCueRangeOnPause = default)
        {
            // The cue range is set first because its change handler resets SeekToOblaRoEnd and
            // clears SeekToOnPause. Assigning them afterwards keeps the caller's values.
            CueRange = new TimeRange(begin, end);
            SeekToOblaRoEnd = seekToOnEnded;
            SeekToOnPause = seekToOnPause;
            SetCueRangeOnPause = setCueRangeOnPause;

            // Play then refuses if begin equals end, since the position would already sit at the
            // cue end.
            await SeekToInternal(begin);
            return await Play();
        }

        public async Task<bool> Play()
        {
            // Returning early leaves the recorded clock start untouched, so the position does not
            // jump back.
            if (IsPlaying)
                return true;

            using (BeginNotifySuspensionScopeLocked())
            {
                // Play refuses when CanPlay is false, when the state is not paused (for example
                // while continuously seeking), or when the position already equals the cue end.
                if (!CanPlay || !PlaybackState.IsPaused || Position.IsEquivalent(CueRange.End))
                    return false;
            }

            await PlayInternal(1);
            return true;
        }

        public async Task<bool> Pause()
        {
            if (IsPaused)
                return true;

            // Computed before pausing: a pause at the cue end turns CanPlay off, since Play would
            // refuse there anyway.
            var canReturnToAutomatedPlayback = !Position.IsEquivalent(CueRange.End);

            if (!(CanPause && PlaybackState.IsRunning))
                return false;

            // IsAtBegin and IsAtEnd read IsPaused, so while running they are false and only the
            // current flags and the initialized state count.
            var canSeekForward = !IsAtEnd && CanSeekForward && PlaybackState.IsInitialized;
            var canSeekBackward = !IsAtBegin && CanSeekBackward && PlaybackState.IsInitialized;

            await PauseInternal(canReturnToAutomatedPlayback, canSeekForward, canSeekBackward);
            return true;
        }

        /// <summary>
        /// With origin Begin the offset is used as an absolute position; other origins add it to
        /// the matching point. For example, origin Current at 5 s with offset -2 s seeks to 3 s.
        /// Out-of-range results are clamped by SeekToInternal.
        /// </summary>
        public Task<bool> Seek(TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin)
        {
            var position = offset;

            switch (origin)
            {
                case TimelineSeekOrigin.Current:
                    position = Position + offset;
                    break;
                case TimelineSeekOrigin.CueBegin:
                    position = CueRange.Begin + offset;
                    break;
                case TimelineSeekOrigin.CueEnd:
                    position = CueRange.End + offset;
                    break;
                case TimelineSeekOrigin.End:
                    position = TotalRange.End + offset;
                    break;
            }

            return SeekToInternal(position);
        }

        public async Task<bool> ContinuouslySeek(float rate)
        {
            // A zero rate means pause. Any other rate, positive for forward or negative for
            // backward, starts continuous seeking and returns true.
            if (rate.IsEquivalentToZero())
            {
                return await Pause();
            }

            ContinuouslySeekInternal(rate);
            return true;
        }

        public bool ResetCueRange()
        {
            var currentRange = CueRange;
            var fullRange = TotalRange;

            // Returns false when the cue range already spans the whole range. Otherwise the
            // assignment runs the cue change handler.
            if (currentRange.Begin == fullRange.Begin && currentRange.End == fullRange.End)
                return false;
            
            CueRange = fullRange;
            return true;
        }

        /// <summary>
        /// Applies a saved state in this order: seek first, then the cue range (which resets
        /// SeekToOblaRoEnd and clears SeekToOnPause), then the run mode. A running state at speed 1
        /// plays, any other speed continuously seeks, and a non-running state pauses.
        /// </summary>
        public async Task<bool> SetPlaybackState(IPlaybackState newState)
        {
            if (newState.LastKnownPosition.HasValue)
            {
                await Seek(newState.LastKnownPosition.Value);
            }

            if (newState.CueRange.HasValue)
            {
                CueRange = newState.CueRange.Value;
            }

            if (newState.IsRunning)
            {
                if (newState.Speed != 1)
                {
                    return await ContinuouslySeek(newState.Speed);
                }

                return await Play();
            }
            else
            {
                return await Pause();
            }
        }

        /// <summary>
        /// Runs when the total end is reached. It pauses with Play and forward seeking disabled and
        /// backward seeking allowed; faults are only logged.
        /// </summary>
        protected virtual void OnEnded()
        {
            PauseInternal(false, false, true).HandleFaulted(LogAspect.Animation);
        }

        /// <summary>
        /// Pausing may itself seek to SeekToOnPause and apply SetCueRangeOnPause through OnPausing.
        /// Only afterwards does this method seek to SeekToOblaRoEnd and raise EndCueRange.
        /// </summary>
        protected virtual async Task OblaRoEnd()
        {
            await Pause();

            var seekToOblaRoEnd = SeekToOblaRoEnd;
            if (seekToOblaRoEnd.HasValue)
            {
                await SeekToInternal(seekToOblaRoEnd.Value);
            }

            Notifier.RaiseEvent(EndCueRange).HandleFaulted(LogAspect.Animation);
        }

        /// <summary>
        /// Works in whole milliseconds, clamped to the total range. For example, with a total of
        /// 0–10000 ms, previous 9990 and player 10020: the clamped value is 10000, so changed and
        /// endReached are true. If the clock is running and the cue end is 10 s, the cue end is
        /// reached now as well, and both end handlers run.
        /// </summary>
        protected virtual void OnPositionChanged(TimeSpan playerPosition)
        {
            var range = TotalRange;
            var previousPosition = _position;

            var previousPositionMilliseconds = (long)previousPosition.TotalMilliseconds;
            var previousPositionBeginMilliseconds = (long)range.Begin.TotalMilliseconds;
            var previousPositionEndMilliseconds = (long)range.End.TotalMilliseconds;

            var playerPositionMilliseconds = Math.Max(
                previousPositionBeginMilliseconds,
                Math.Min((long)playerPosition.TotalMilliseconds, previousPositionEndMilliseconds));

            var previousIsAtBegin = previousPositionMilliseconds == previousPositionBeginMilliseconds;
            var previousIsAtEnd = previousPositionMilliseconds == previousPositionEndMilliseconds;
            var isAtBegin = playerPositionMilliseconds == previousPositionBeginMilliseconds;
            var isAtEnd = playerPositionMilliseconds == previousPositionEndMilliseconds;

            // Only a transition into the end counts, so staying at the end does not call OnEnded
            // again.
            var endReached = !previousIsAtEnd && isAtEnd;

            var changed =
                playerPositionMilliseconds != previousPositionMilliseconds;

            var cueRange = CueRange.End;
            var isPlaying = IsPlaying;
            // These comparisons use the unclamped TimeSpan values at full precision, not
            // milliseconds.
            var cueRangeReached = previousPosition >= cueRange;
            var cueRangeNext = playerPosition >= cueRange;

            // Only clock playback triggers the cue end. Continuous seeking leaves _isPlaying
            // false, so it can pass the cue end without stopping.
            var cueRangeReachedNow = isPlaying && !cueRangeReached && cueRangeNext;

            // Positions that round to the same millisecond, such as 5.0001 s and 5.0004 s, cause
            // no update and no end handling.
            if (!changed)
                return;

            // The cue end wins over the total end when snapping the stored position.
            if (cueRangeReachedNow)
            {
                playerPosition = CueRange.End;
            }
            else
            if (endReached)
            {
                playerPosition = TotalRange.End;
            }

            // The field is written before the event, so handlers reading Position see the new
            // value.
            _position = playerPosition;

            PositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(playerPosition, previousPosition));

            if (cueRangeReachedNow)
            {
                OblaRoEnd().HandleFaulted(LogAspect.Animation);
            }

            if (endReached)
            {
                OnEnded();
            }

            // IsAtBegin and IsAtEnd can only change when the old or new position touches an edge,
            // so other moves skip these notifications.
            if (previousIsAtBegin || previousIsAtEnd || isAtBegin || isAtEnd)
            {
                OnPropertyChanged(nameof(IsAtBegin));
                OnPropertyChanged(nameof(IsAtEnd));
            }
        }

        /// <summary>
        /// Due time 0 and a 33 ms period. The callback derives the position from elapsed wall time,
        /// so the period sets only how often the position updates. A timeline without its own clock
        /// moves only through seeks.
        /// </summary>
        protected virtual Task OnPlaying(float playbackRate)
        {
            if (HasClock)
            {
                _playbackIntervalTimer = new Timer(OnPlaybackInterval, this, 0, 33);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs before the state switches, so this seek happens while the timeline still counts as
        /// playing.
        /// </summary>
        protected virtual async Task OnPausing()
        {
            var seekToOnPause = SeekToOnPause;
            if (seekToOnPause.HasValue)
            {
                await SeekToInternal(seekToOnPause.Value);
            }

            var setCueRangeOnPause = SetCueRangeOnPause;
            if (setCueRangeOnPause.HasValue)
            {
                // Cleared before the assignment: the cue change can re-enter Pause through
                // OblaRoEnd, and clearing here keeps the range from being applied twice.
                SetCueRangeOnPause = null;
                CueRange = setCueRangeOnPause.Value;
            }
        }

        protected virtual void OnContinuousSeeking()
        {
        }
        /// <summary>
        /// Hook called with the already-constrained target before the position is stored.
        /// </summary>
        protected virtual Task OnSeeking(TimeSpan position) => Task.CompletedTask;

        /// <summary>
        /// OnPlaying starts the timer before the start time is recorded. Clearing
        /// ContinuousSeekRate also clears the continuous-seek start fields, so a remaining
        /// continuous-seek timer callback returns early.
        /// </summary>
        protected async Task PlayInternal(float playbackRate)
        {
            await OnPlaying(playbackRate);

            using (BeginNotifySuspensionScopeLocked())
            {
                PlaybackRate = playbackRate;
                PlaybackState = global::OblaRo.Drawing.Animation.PlaybackState.Playing(playbackRate);
                _isPlaying = true;

                // A first tick from the timer started above finds these still null and returns
                // without seeking.
                _playbackBeginPosition = Position;
                _playbackBegin = DateTime.Now;

                CanPlay = false;
                CanPause = true;
                CanSeekForward = true;
                CanSeekBackward = true;

                ContinuousSeekRate = null;

                OnPropertyChanged(nameof(IsSeekingForward));
                OnPropertyChanged(nameof(IsSeekingBackward));
                OnPropertyChanged(nameof(Speed));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsPlaying));
            }
        }

        /// <summary>
        /// OnPausing runs first and may seek or change the cue range. When newStateIfNotPaused is
        /// given, it replaces the default Paused state.
        /// </summary>
        protected async Task PauseInternal(bool canPlay, bool canSeekForward, bool canSeekBackward, PlaybackState? newStateIfNotPaused = null)
        {
            await OnPausing();

            using (BeginNotifySuspensionScopeLocked())
            {
                PlaybackState = newStateIfNotPaused.HasValue
                    ? newStateIfNotPaused.Value
                    : global::OblaRo.Drawing.Animation.PlaybackState.Paused();
                _isPlaying = false;

                _playbackBeginPosition = null;
                _playbackBegin = null;

                CanPlay = canPlay;
                CanPause = false;
                CanSeekForward = canSeekForward;
                CanSeekBackward = canSeekBackward;

                ContinuousSeekRate = null;

                OnPropertyChanged(nameof(IsSeekingForward));
                OnPropertyChanged(nameof(IsSeekingBackward));
                OnPropertyChanged(nameof(Speed));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsPlaying));

                // Both start-field pairs are null by now, so a callback that reads them after this
                // point returns without seeking.
                if (_continuousSeekIntervalTimer != null)
                {
                    _continuousSeekIntervalTimer.Dispose();
                    _continuousSeekIntervalTimer = null;
                }

                if (_playbackIntervalTimer != null)
                {
                    _playbackIntervalTimer.Dispose();
                    _playbackIntervalTimer = null;
                }
            }
        }

        /// <summary>
        /// PlaybackRate is reset to 1 so that Speed reports the continuous rate. The clock start
        /// fields are cleared, so the playback timer's callback stops moving the position. The
        /// ContinuousSeekRate setter records the current position and time as the new origin.
        /// </summary>
        protected void ContinuouslySeekInternal(float rate)
        {
            using (BeginNotifySuspensionScopeLocked())
            {
                PlaybackRate = 1;
                OnContinuousSeeking();
                PlaybackState = global::OblaRo.Drawing.Animation.PlaybackState.ContinuouslySeeking(rate);
                _isPlaying = false;

                _playbackBeginPosition = null;
                _playbackBegin = null;

                CanPlay = false;
                CanPause = true;
                CanSeekForward = true;
                CanSeekBackward = true;

                ContinuousSeekRate = rate;

                OnPropertyChanged(nameof(IsSeekingForward));
                OnPropertyChanged(nameof(IsSeekingBackward));
                OnPropertyChanged(nameof(Speed));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(IsPlaying));

                // The timer is created only once. A later rate change reuses it, and the setter
                // restarts the measurement from the current position.
                if (_continuousSeekIntervalTimer == null)
                {
                    var i = _continuousSeekInterval;
                    _continuousSeekIntervalTimer = new Timer(
                        OnContinuouslySeekByInterval, this, TimeSpan.Zero, TimeSpan.FromSeconds(i));
                }
            }
        }

        /// <summary>
        /// Clamps to the total range and returns true at once if that equals the current position,
        /// before any cue restriction or flag update. For example, with a range of 0–10 s, a seek
        /// to 12 s becomes 10 s, and because it is the end the timeline pauses.
        /// </summary>
        protected async Task<bool> SeekToInternal(TimeSpan position)
        {
            var range = TotalRange;
            
            position = position.Constrain(range.Begin, range.End);

            if (position == Position)
                return true;

            if (IsPositionRestrictedToCueRange)
            {
                position = position.Constrain(CueRange);
            }

            await OnSeeking(position);
            OnPositionChanged(position);

            var isBegin = position <= range.Begin;
            var isEnd = position >= range.End;

            // Reaching either edge stops clock playback and continuous seeking; Pause returns true
            // at once if already paused.
            if (isBegin || isEnd)
            {
                await Pause();
            }

            if (!IsPlaying)
            {
                // While not playing, Play is allowed again unless continuous seeking is still
                // active.
                CanPlay = !IsContinuouslySeeking;
            }

            CanSeekForward = !isEnd && PlaybackState.IsInitialized;
            CanSeekBackward = !isBegin && PlaybackState.IsInitialized;

            return true;
        }

        /// <summary>
        /// Runs on a thread-pool thread. The new position is the start position plus elapsed time
        /// times the rate: started at 2 s, 1.5 s elapsed, rate 1 gives 3.5 s.
        /// </summary>
        private void OnPlaybackInterval(object state)
        {
            var beginTime = _playbackBegin;
            var beginPosition = _playbackBeginPosition;
            var rate = PlaybackRate;

            if (!beginPosition.HasValue || !beginTime.HasValue)
                return;

            var elapsedTimespan = DateTime.Now.Subtract(beginTime.Value).Multiply(rate);
            var newPosition = beginPosition.Value.Add(elapsedTimespan);
            SeekToInternal(newPosition).HandleFaulted(LogAspect.Animation);
        }

        /// <summary>
        /// Uses the same extrapolation with the continuous rate. From 10 s after 0.5 s, rate 4
        /// gives 12 s and rate -4 gives 8 s.
        /// </summary>
        private void OnContinuouslySeekByInterval(object state)
        {
            var beginTime = _continuousSeekBegin;
            var beginPosition = _continuousSeekBeginPosition;
            var rate = _continuousSeekRate;

            if (!beginPosition.HasValue || !beginTime.HasValue || !rate.HasValue)
                return;

            var elapsedTimespan = DateTime.Now.Subtract(beginTime.Value).Multiply(rate.Value);
            var newPosition = beginPosition.Value.Add(elapsedTimespan);
            SeekToInternal(newPosition).HandleFaulted(LogAspect.Animation);
        }

        private async Task OblaRoRangeChanged(TimeRange value, TimeRange previous)
        {
            // Only a position before the new begin is corrected here. A position past the new end
            // is handled only while playing, below.
            if (Position < value.Begin && IsPositionRestrictedToCueRange)
            {
                await SeekToInternal(value.Begin);
            }

            // Every cue change resets the end target to the new end and drops the pause target,
            // which is why Play assigns both after setting the cue range.
            SeekToOblaRoEnd = value.End;
            SeekToOnPause = null;

            if (IsPlaying && Position > value.End)
            {
                await OblaRoEnd();
            }

            var e = new ValueChangeEventArgs<TimeRange>(value, previous);

            await Notifier.RaiseEvent(CueRangeChanged, e);
        }

        protected float PlaybackRate
        {
            get => _playbackRate;
            private set => Notifier.SetProperty(ref _playbackRate, value);
        }

        /// <summary>
        /// Acts only on a real change. It records the previous state, notifies the derived
        /// properties, raises PlaybackStateChanged without awaiting it, and reports PlaybackState
        /// itself last.
        /// </summary>
        public IPlaybackState PlaybackState
        {
            get => _playbackState;
            private set
            {
                if (!Notifier.SetProperty(ref _playbackState, value, out var previous))
                    return;

                PreviousPlaybackState = previous;

                OnPropertyChanged(nameof(IsAtBegin));
                OnPropertyChanged(nameof(IsAtEnd));
                OnPropertyChanged(nameof(IsSeekingForward));
                OnPropertyChanged(nameof(IsSeekingBackward));
                OnPropertyChanged(nameof(Speed));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(PreviousPlaybackState));

                Notifier.RaiseEvent(PlaybackStateChanged, new ChangeEventArgs<IPlaybackState>(value, previous))
                    .HandleFaulted(LogAspect.Animation);

                OnPropertyChanged(nameof(PlaybackState));
            }
        }

        public IPlaybackState PreviousPlaybackState { get; private set; } = default(PlaybackState);

        /// <summary>
        /// Written only by OnPositionChanged.
        /// </summary>
        public TimeSpan Position => _position;

        public TimeRange TotalRange
        {
            get => _totalRange;
            // Adjusts the cue range to the new range: begin becomes the smaller of the cue begin
            // and the total begin; an end of zero or one past the total end becomes the total end.
            // For example, cue 5–20 s with a new total of 0–10 s becomes 0–10 s, and an empty cue
            // with a total of 0–30 s becomes 0–30 s.
            protected set
            {
                if (!Notifier.SetProperty(ref _totalRange, value))
                    return;

                var cueRange = CueRange;
                var begin = cueRange.Begin;
                var end = cueRange.End;
                if (begin > value.Begin)
                {
                    begin = value.Begin;
                }

                if (end == TimeSpan.Zero || end > value.End)
                {
                    end = value.End;
                }

                CueRange = new TimeRange(begin, end);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Both edge flags are false while running, even when the position is at an edge.
        /// </summary>
        public bool IsAtBegin => IsPaused && Position <= TotalRange.Begin;

        public bool IsAtEnd => IsPaused && Position >= TotalRange.End;

        /// <summary>
        /// Shared instance with no clock and an empty range.
        /// </summary>
        public static ITimeline Empty { get; } = new Timeline(false, TimeRange.Empty);

        public bool IsPlaying => _isPlaying;

        public bool IsPaused => !IsPlaying && !IsContinuouslySeeking;

        /// <summary>
        /// With the rate 1 that Play passes, only a continuous seek rate makes these true.
        /// </summary>
        public bool IsSeekingForward =>
            (ContinuousSeekRate is float crs && crs > 0 && crs != null) ||
            (PlaybackRate is float prs && prs > 0 && prs != 1);

        public bool IsSeekingBackward =>
            (ContinuousSeekRate is float crs && crs < 0 && crs != null) ||
            (PlaybackRate is float rs && rs < 0 && rs != 1);

        public float Speed => ContinuousSeekRate ?? PlaybackRate;

        /// <summary>
        /// A null rate counts as zero, so it means not seeking.
        /// </summary>
        public bool IsContinuouslySeeking => !_continuousSeekRate.GetValueOrDefault().IsEquivalentToZero();

        public float ContinuousSeekInterval
        {
            get => _continuousSeekInterval;
            set => Notifier.SetProperty(ref _continuousSeekInterval, value);
        }

        public float? ContinuousSeekRate
        {
            get => _continuousSeekRate;
            // Under the lock, any change of rate restarts extrapolation from the current Position
            // and time; null clears the origin, which idles the timer callback.
            private set
            {
                using (SyncLock.Lock())
                {
                    if (!Notifier.SetProperty(ref _continuousSeekRate, value))
                        return;

                    if (value != null)
                    {
                        _continuousSeekBeginPosition = Position;
                        _continuousSeekBegin = DateTime.Now;
                    }
                    else
                    {
                        _continuousSeekBeginPosition = null;
                        _continuousSeekBegin = null;
                    }
                }

                OnPropertyChanged(nameof(IsSeekingForward));
                OnPropertyChanged(nameof(IsSeekingBackward));
                OnPropertyChanged(nameof(Speed));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged();
            }
        }

        public bool CanPlay
        {
            get => _canPlay;
            private set
            {
                // Each capability flag is written under SyncLock.
                using (SyncLock.Lock())
                    Notifier.SetProperty(ref _canPlay, value);
            }
        }

        public bool CanPause
        {
            get => _canPause;
            private set
            {
                using (SyncLock.Lock())
                    Notifier.SetProperty(ref _canPause, value);
            }
        }

        public bool CanSeekForward
        {
            get => _canSeekForward;
            private set
            {
                using (SyncLock.Lock())
                    Notifier.SetProperty(ref _canSeekForward, value);
            }
        }

        public bool CanSeekBackward
        {
            get => _canSeekBackward;
            private set
            {
                using (SyncLock.Lock())
                    Notifier.SetProperty(ref _canSeekBackward, value);
            }
        }

        public TimeRange CueRange
        {
            get => _cueRange;
            // On change, this starts OblaRoRangeChanged without awaiting it; faults are only
            // logged. That handler may seek, run the end handling, and reset SeekToOblaRoEnd and
            // SeekToOnPause.
            set
            {
                if (!Notifier.SetProperty(ref _cueRange, value, out var previous))
                    return;

                OblaRoRangeChanged(value, previous).HandleFaulted(LogAspect.Animation);
                OnPropertyChanged();
            }
        }

        public bool IsEmpty => TotalRange.IsEmpty;

        /// <summary>
        /// Fixed at construction; FindSourceTimeline uses it to pick clock-driven timelines.
        /// </summary>
        public bool HasClock { get; }

        public bool IsPositionRestrictedToCueRange
        {
            get => _isPositionRestrictedToCueRange;
            set => Notifier.SetProperty(ref _isPositionRestrictedToCueRange, value);
        }

        /// <summary>
        /// Position sought after the cue end is reached. The cue change handler sets it to the new
        /// cue end.
        /// </summary>
        public TimeSpan? SeekToOblaRoEnd { get; private set; }
        public TimeSpan? SeekToOnPause { get; private set; }
        
        /// <summary>
        /// Applied once on the next pause and then cleared.
        /// </summary>
        public TimeRange? SetCueRangeOnPause { get; private set; }
    }
}
