using OblaRo.Commands;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Utils;
using PlaybackStates = OblaRo.Drawing.Animation.PlaybackState;
using Timer = System.Threading.Timer;

namespace OblaRo.Media;

/// <summary>
/// Represents the base class for audio, video or audiovideo (multimedia) types.
/// </summary>
public abstract class AudiovisualMedia : MediaBase<IAudiovisualFile, IAudiovisualParameters, IAudiovisualInfo, AudiovisualInfo>, IAudiovisualMedia
{
	private bool _isPlaying;
	private bool _canPlay;
	private bool _canPause;
	private bool _canSeekForward;
	private bool _canSeekBackward;
	private TimeRange _totalRange;
	private TimeSpan? _forcedPosition;
	private TimeSpan _position;
	private bool _isPositionRestrictedToCueRange;
	private TimeRange _cueRange;
	private DateTime? _continuousSeekBegin;
	private TimeSpan? _continuousSeekBeginPosition;
	private Timer? _continuousSeekIntervalTimer;
	private float? _continuousSeekRate;
	private IPlaybackState _playbackState = PlaybackStates.NotInitialized;

	/// <inheritdoc/>
	public abstract IAudiovisualMedia Clone(bool deepCopy = false);

	/// <summary>
	/// Occurs when the <see cref="CueRange"/> has changed.
	/// </summary>
	public event EventHandler<ValueChangeEventArgs<TimeRange>>? CueRangeChanged;

	/// <summary>
	/// Occurs when the position has changed.
	/// </summary>
	public event EventHandler<ValueChangeEventArgs<TimeSpan>>? PositionChanged;

	/// <inheritdoc/>
	public event EventHandler<ChangeEventArgs<IPlaybackState>>? PlaybackStateChanged;

	/// <summary>
	/// Occurs when the media has ended the cue and has been paused.
	/// This happens after <see cref="CueRange"/> end is reached.
	/// </summary>
	/// <remarks>
	/// If <see cref="CueRange"/> end is not reached, but media has ended, this will not be called.
	/// </remarks>
	public event EventHandler? EndCueRange;

	/// <summary>
	/// Initializes a new instance of the <see cref="AudiovisualMedia"/> class.
	/// </summary>
	/// <param name="parameters">An object containing the required parameters to initialize the media.</param>
	/// <param name="commandManager">The media command manager used to execute media actions.</param>
	/// <param name="mediaContext">Represents an object providing context where this instance is used.</param>
	public AudiovisualMedia(IAudiovisualParameters parameters, ICommandManager commandManager, IMediaContext mediaContext)
		: base(parameters, mediaContext)
	{
		CommandManager = commandManager;
	}

	/// <inheritdoc/>
	object ICanClone.Clone(bool deepCopy) => Clone(deepCopy);

	/// <inheritdoc/>
	public async Task<bool> Play(TimeSpan begin, TimeSpan end, TimeSpan? seekToWhenPaused = default, TimeSpan? seekToWhenEnded = default, TimeRange? setCueRangeOnPause = null)
	{
		using (BeginNotifySuspensionScope(false))
		{
			_forcedPosition = null;

			// CueRange is assigned first because a cue change clears SeekToOblaRoEnd and
			// SeekToOnPause before its first await. Assigning the seek targets afterwards keeps
			// them from being wiped.
			CueRange = new TimeRange(begin, end);
			SeekToOblaRoEnd = seekToWhenEnded;
			SeekToOnPause = seekToWhenPaused;
			SetCueRangeOnPause = setCueRangeOnPause;

			await Seek(begin, TimelineSeekOrigin.Begin);
		}

		return await Play();
	}

	/// <inheritdoc/>
	public async Task<bool> Play()
	{
		if (IsPlaying)
		{
			// Already playing returns success and clears any forced position so the live position
			// shows.
			_forcedPosition = null;
			return true;
		}

		// Play resumes only from Paused, and not from the cue end when restricted or from the
		// total end.
		var canPlayFromPosition =
			CanPlay &&
			PlaybackState.IsPaused &&
			(!IsPositionRestrictedToCueRange || !Position.IsEquivalent(CueRange.End)) &&
			!Position.IsEquivalent(TotalRange.End);

		if (!canPlayFromPosition)
			return false;

		_forcedPosition = null;
		return await PlayInternal(1);
	}

	/// <inheritdoc/>
	public async Task<bool> Pause()
	{
		if (IsPaused)
			return true;

		// A pause exactly at the cue end leaves play disabled.
		var canPlay = !Position.IsEquivalent(CueRange.End);
		var canPause = CanPause && PlaybackState.IsRunning;
		var canSeekForward = !IsAtEnd && CanSeekForward && PlaybackState.IsInitialized;
		var canSeekBackward = !IsAtBegin && CanSeekBackward && PlaybackState.IsInitialized;

		if (!canPause)
		{
			return false;
		}

		return await PauseInternal(canPlay, canSeekForward, canSeekBackward, null);
	}

	/// <inheritdoc/>
	public async Task<bool> Seek(TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin)
	{
		var range = TotalRange;

		using (var l = SyncLock.Lock(true))
		{
			_forcedPosition = null;

			if (!PlaybackState.IsInitialized)
			{
				return false;
			}
		}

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

		// The position is clamped to the total range first and then, if restricted, to the cue.
		// Example: total 0–60s, cue 10–20s, at 12s, Seek(-5s, Current) gives 7s, which restriction
		// raises to 10s.
		position = position.Constrain(range.Begin, range.End);

		if (IsPositionRestrictedToCueRange)
			position = position.Constrain(CueRange);

		// The target is forced before the player seek is awaited, so Position reports it at once.
		// While paused it stays forced until Play or another Seek clears it.
		_forcedPosition = position;

		var player = Player;

		if (player == null)
			return false;

		var success = await player.Seek(position);

		if (!success)
			return false;

		// The return value depends only on the first seek. This follow-up seek one millisecond
		// later is awaited, but its result is not checked.
		await player.Seek(position + TimeSpan.FromSeconds(0.001));

		var isAtBegin = position <= range.Begin;
		var isAtEnd = position >= range.End;

		if (!IsPlaying)
		{
			CanPlay = !IsContinuouslySeeking && PlaybackState.IsInitialized;
			CanSeekForward = !isAtEnd && PlaybackState.IsInitialized;
			CanSeekBackward = !isAtBegin && PlaybackState.IsInitialized;
		}
		else
		{
			// While playing, the forced value is dropped so the live player position takes over
			// again.
			_forcedPosition = null;
		}

		return true;
	}

	/// <inheritdoc/>
	/// <remarks>
	/// When called, this will continue the seek operation even at max or min total range positions.
	/// To have control over when a seek operation should occur, you may use <see cref="Seek(TimeSpan, TimelineSeekOrigin)"/>.
	/// To simulate playback, use <see cref="Play(TimeSpan, TimeSpan, TimeSpan?, TimeSpan?, TimeRange?)"/> or <see cref="Play()"/> instead.
	/// </remarks>
	public async Task<bool> ContinuouslySeek(float rate)
	{
		_forcedPosition = null;

		// A zero rate is treated as a pause.
		if (rate.IsEquivalentToZero())
			return await Pause();

		var canSeekForward = !IsAtEnd && CanSeekForward && PlaybackState.IsInitialized;
		var canSeekBackward = !IsAtBegin && CanSeekBackward && PlaybackState.IsInitialized;

		if (canSeekForward)
		{
			// Rates the player supports natively are played directly. Others, and any rate when
			// forward seeking is blocked, fall through to timer-driven stepping.
			if (SmoothPlaybackRateRange.Contains(rate))
			{
				await PlayInternal(rate);
				return true;
			}
		}

		// && binds tighter than ||. A positive rate needs forward seeking allowed, and a negative
		// rate needs backward seeking allowed.
		if (rate > 0 && !canSeekForward || rate < 0 && !canSeekBackward)
			return false;

		return await ContinuouslySeekInternal(rate);
	}

	/// <inheritdoc/>
	public bool ResetCueRange()
	{
		var range = CueRange;
		var totalRange = TotalRange;

		if (range.Begin == totalRange.Begin && range.End == totalRange.End)
			return false;

		CueRange = totalRange;
		return true;
	}

	/// <inheritdoc/>
	public async Task<bool> SetPlaybackState(IPlaybackState newState)
	{
		if (PlaybackState.IsEquivalent(newState))
			return true;

		if (!await SetPlaybackStateInternal(newState))
		{
			// There are up to three retries after 50, 100 and 150 ms, so at most four attempts
			// over about 300 ms of waiting.
			var wait = 50;

			for (var i = 1; i <= 3; i++)
			{
				await Task.Delay(wait * i);

				if (await SetPlaybackStateInternal(newState))
					return true;
			}

			return false;
		}

		return true;
	}

	private async Task<bool> SetPlaybackStateInternal(IPlaybackState newState)
	{
		// The seek runs before the cue change. Setting a restricted cue afterwards may move the
		// position again.
		if (newState.LastKnownPosition.HasValue)
			await Seek(newState.LastKnownPosition.Value, TimelineSeekOrigin.Begin);

		if (newState.CueRange.HasValue)
			CueRange = newState.CueRange.Value;

		if (newState.IsRunning)
		{
			// Any non-unit speed goes through ContinuouslySeek, which may still choose native
			// playback.
			if (newState.Speed != 1)
				return await ContinuouslySeek(newState.Speed);

			return await Play();
		}

		return await Pause();
	}

	/// <inheritdoc/>
	protected override async Task OpenInternal(IExecutionStatus status)
	{
		var path = Parameters.Source.Path;

		try
		{
			using (var l = SyncLock.Lock(false))
			{
				status.ThrowIfCancellationRequested();

				// Opening is allowed only from NotInitialized, which Close and abandonment
				// restore.
				Guard.ReferencesAreEqual(PlaybackState, PlaybackStates.NotInitialized, nameof(PlaybackState), "Not Initialized");

				PlaybackState = PlaybackStates.Initializing;
			}

			var playerDispatcher = Parameters.PlayerDispatcher ?? MediaContext.MainThreadDispatcher;
			var info = MediaContext.AudiovisualProbe.GetMediaInfo(path, status.CancellationToken);

			info.CopyTo(InfoInternal);

			Player = MediaContext.MediaProvider.GetAudiovisualPlayer(info, playerDispatcher);
			IsPositionRestrictedToCueRange = Parameters.IsPositionRestrictedToCueRange;

			var position = Parameters.Position;

			await Player!.Load(info, position, status.CancellationToken);
			Player.PositionChanged += HandlePlayerPositionChanged;

			status.ThrowIfCancellationRequested();

			if (PlaybackState.IsEquivalent(PlaybackStates.Initializing))
			{
				using (BeginNotifySuspensionScope(false))
				{
					status.ThrowIfCancellationRequested();

					using (var l = SyncLock.Lock(false))
					{
						// The state is rechecked under the lock because Close or cancellation may
						// have changed it while Load was awaited.
						if (!PlaybackState.IsEquivalent(PlaybackStates.Initializing))
							return;

						var mediaSize = Player.Size;
						var duration = Player.Duration;

						Resolution = mediaSize;
						// Setting TotalRange also updates the cue. An unset cue end of zero
						// becomes the duration.
						TotalRange = new TimeRange(TimeSpan.Zero, duration);
					}

					// Pausing first moves the state to Paused before the requested start position
					// is applied.
					await PauseInternal(canPlay: true, canSeekForward: true, canSeekBackward: false);

					position = Player.Position;

					var cueRange = TimeRange.Empty;

					position = Parameters.Position;

					if (!Parameters.CueRange.IsEmpty)
						cueRange = Parameters.CueRange;

					await Seek(position);

					if (!cueRange.IsEmpty)
						CueRange = cueRange;

					using (var l = SyncLock.Lock(false))
					{
						// The Paused state carries the cue range only when a non-empty one was
						// given.
						PlaybackState = PlaybackStates.Paused(position, !cueRange.IsEmpty ? cueRange : null);
					}

					PositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(position, TimeSpan.Zero));
				}
			}
		}
		catch (OperationCanceledException)
		{
			// Cancellation detaches and disposes the player without waiting. Other failures keep
			// the player and report Error through OnFailed.
			AbandonPlayer();

			throw;
		}
		catch (Exception ex)
		{
			OnFailed(ex);

			throw;
		}
	}

	private void AbandonPlayer()
	{
		IAudiovisualPlayer? player;

		using (var l = SyncLock.Lock(false))
		{
			player = Player;
			if (player != null)
				player.PositionChanged -= HandlePlayerPositionChanged;

			Player = null;
			PlaybackState = PlaybackStates.NotInitialized;
		}

		if (player != null)
			_ = player.DisposeAsync().HandleFaulted(LogAspect.Exception);
	}

	/// <inheritdoc/>
	protected override async Task CloseInternal()
	{
		IAudiovisualPlayer? player;

		using (var l = SyncLock.Lock(false))
		{
			_continuousSeekIntervalTimer?.Dispose();
			_continuousSeekIntervalTimer = null;

			player = Player;
			if (player != null)
				player.PositionChanged -= HandlePlayerPositionChanged;

			Player = null;
			PlaybackState = PlaybackStates.NotInitialized;
		}

		if (player != null)
			await player.DisposeAsync();
	}

	/// <summary>
	/// Called when playback has reached the end of the audiovisual.
	/// </summary>
	protected void OnEnded()
	{
		if (!IsLoaded)
			return;

		// At the end, play and forward seeking are disabled, and only backward seeking stays
		// allowed.
		_ = PauseInternal(false, false, true).HandleFaulted(LogAspect.LifeCycle);
	}

	/// <summary>
	/// Called when the media could not be opened.
	/// </summary>
	/// <param name="ex">The exception generated.</param>
	protected void OnFailed(Exception ex)
	{
		// A single wrapped exception is unwrapped so the log shows the real cause.
		if (ex is AggregateException { InnerExceptions.Count: 1 } a)
			ex = a.InnerExceptions[0];

		Log.Info($"Failed to load audiovisual: {ex}' ({this})", LogAspect.Exception);
		_ = PauseInternal(canPlay: false, canSeekForward: false, canSeekBackward: false, newStateIfNotPaused: PlaybackStates.Error).HandleFaulted(LogAspect.LifeCycle);
	}

	/// <summary>
	/// Called when the current active playback position has reached the end of the cue range.
	/// </summary>
	protected async Task OblaRoEnd()
	{
		// When an explicit end target exists, the pending pause seek is cleared. Otherwise Pause
		// would seek there first and the later Seek would override it anyway.
		var seekTo = SeekToOblaRoEnd ?? CueRange.End;

		if (SeekToOblaRoEnd != null)
		{
			SeekToOnPause = default;
		}

		await Pause();
		await Seek(seekTo);

		await Notifier.RaiseEvent(EndCueRange);
	}

	/// <summary>
	/// Called when the <see cref="Player"/> <see cref="IClockSource.Position"/> is changed.
	/// </summary>
	/// <param name="mediaPosition">The new media position.</param>
	protected virtual void OnMediaPositionChanged(TimeSpan mediaPosition)
	{
		// Begin and end are compared in whole milliseconds, so tiny remainders count as reached.
		// Example: with a 90.0004s duration and a position of 89.9999s, both truncate to 89999 and
		// 90000 ms respectively. The cue end uses full TimeSpan precision.
		var oldPosition = _position;
		var oldMilliPosition = (int)oldPosition.TotalMilliseconds;
		var totalMilliDuration = (int)TotalRange.Duration.TotalMilliseconds;
		var newMilliPosition = Math.Max(0, Math.Min((int)mediaPosition.TotalMilliseconds, totalMilliDuration));
		var wasAtBegin = oldMilliPosition == 0;
		var wasAtEnd = oldMilliPosition == totalMilliDuration;
		var isAtBegin = newMilliPosition == 0;
		var isAtEnd = newMilliPosition == totalMilliDuration;
		var hasReachedEnd = !wasAtEnd && isAtEnd;
		var hasChanged = newMilliPosition != oldMilliPosition;
		var cueEnd = CueRange.End;
		var wasPlaying = IsPlaying;
		var wasPastCueEnd = oldPosition >= cueEnd;
		var isPastCueEnd = mediaPosition >= cueEnd;
		// The cue end counts only when playing and crossing it on this tick. Starting past it, or
		// scanning while not playing, does not end the cue.
		var hasReachedCueEnd = wasPlaying && !wasPastCueEnd && isPastCueEnd;

		if (!hasChanged)
			return;

		// The position snaps exactly to the cue or total end and is forced there, so later player
		// ticks cannot report a value past it.
		if (hasReachedCueEnd)
		{
			mediaPosition = CueRange.End;
			_forcedPosition = mediaPosition;
		}
		else if (hasReachedEnd)
		{
			mediaPosition = TotalRange.End;
			_forcedPosition = mediaPosition;
		}

		_position = mediaPosition;

		// The stored _position stays unclamped. Only the reported event value is restricted to the
		// cue.
		if (IsPositionRestrictedToCueRange)
			mediaPosition = mediaPosition.Constrain(CueRange);

		PositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(mediaPosition, oldPosition));

		if (wasAtBegin || wasAtEnd || isAtBegin || isAtEnd)
		{
			OnPropertyChanged(nameof(IsAtBegin));
			OnPropertyChanged(nameof(IsAtEnd));
		}

		CanPlay = !IsContinuouslySeeking;
		CanSeekForward = !isAtEnd;
		CanSeekBackward = !isAtBegin;

		// At the total end, both OblaRoEnd and OnEnded run, and each starts its own pause.
		if (hasReachedEnd || hasReachedCueEnd)
			_ = OblaRoEnd().HandleFaulted(LogAspect.LifeCycle);

		if (hasReachedEnd)
			OnEnded();
	}

	private async Task<bool> PlayInternal(float playbackRate)
	{
		var player = Player;

		if (player != null)
		{
			// An unsupported rate runs the player at 1, while the state still records the
			// requested rate.
			player.PlaybackRate = player.SupportedPlaybackRates.Contains(playbackRate)
				? playbackRate
				: 1f;

			if (!await player.Play())
				return false;
		}

		// Notifications are batched so listeners see the flags only after all of them are
		// consistent.
		using (BeginNotifySuspensionScopeLocked(false))
		{
			PlaybackState = PlaybackStates.Playing(speed: playbackRate);

			_isPlaying = true;
			CanPlay = false;
			CanPause = true;
			CanSeekForward = true;
			CanSeekBackward = true;
			ContinuousSeekRate = null;

			OnPropertyChanged(nameof(IsPlaying));
			OnPropertyChanged(nameof(IsPaused));
			OnPropertyChanged(nameof(IsSeekingForward));
			OnPropertyChanged(nameof(IsSeekingBackward));
			OnPropertyChanged(nameof(Speed));
		}

		return true;
	}

	private async Task<bool> PauseInternal(bool canPlay, bool canSeekForward, bool canSeekBackward, IPlaybackState? newStateIfNotPaused = null)
	{
		var player = Player;

		if (player != null)
		{
			// The rate is reset before pausing so the next Play does not inherit a scan rate.
			player.PlaybackRate = 1;

			if (!await player.Pause())
				return false;
		}

		// The pause target is consumed once and cleared before seeking.
		var positionToSeek = SeekToOnPause;

		if (positionToSeek.HasValue)
		{
			SeekToOnPause = default;
			await Seek(positionToSeek.Value);
		}

		using (BeginNotifySuspensionScopeLocked(false))
		{
			var cueRange = SetCueRangeOnPause;

			if (cueRange.HasValue)
			{
				SetCueRangeOnPause = default;
				CueRange = cueRange.Value;
			}

			PlaybackState = newStateIfNotPaused ?? PlaybackStates.Paused();

			_isPlaying = false;
			CanPlay = canPlay;
			CanPause = false;
			CanSeekForward = canSeekForward;
			CanSeekBackward = canSeekBackward;
			ContinuousSeekRate = null;
			OnPropertyChanged(nameof(IsPlaying));
			OnPropertyChanged(nameof(IsPaused));
			OnPropertyChanged(nameof(IsSeekingForward));
			OnPropertyChanged(nameof(IsSeekingBackward));
			OnPropertyChanged(nameof(Speed));

			if (_continuousSeekIntervalTimer != null)
			{
				_continuousSeekIntervalTimer.Dispose();
				_continuousSeekIntervalTimer = null;
			}
		}

		return true;
	}

	private async Task<bool> ContinuouslySeekInternal(float rate)
	{
		var player = Player;

		if (player == null)
			return false;

		// The player is paused. Position changes come only from the timer-driven seeks.
		player.PlaybackRate = 1;

		if (!await player.Pause())
			return false;

		using (BeginNotifySuspensionScopeLocked(false))
		{
			PlaybackState = PlaybackStates.ContinuouslySeeking(rate);

			_isPlaying = false;
			CanPlay = false;
			CanPause = true;
			CanSeekForward = true;
			CanSeekBackward = true;
			ContinuousSeekRate = rate;
			OnPropertyChanged(nameof(IsPlaying));
			OnPropertyChanged(nameof(IsPaused));
			OnPropertyChanged(nameof(IsSeekingForward));
			OnPropertyChanged(nameof(IsSeekingBackward));
			OnPropertyChanged(nameof(Speed));

			// The timer is created once, and its interval is picked from the first rate's
			// direction. A later rate change keeps that interval but uses the new rate.
			if (_continuousSeekIntervalTimer == null)
			{
				var interval = rate < 0
					? MediaContext.AppSettings.Audiovisuals.ContinuousSeekReverseInterval
					: MediaContext.AppSettings.Audiovisuals.ContinuousSeekForwardInterval;

				// A due time of zero fires immediately. Callbacks run on thread-pool threads.
				_continuousSeekIntervalTimer = new Timer(ContinuouslySeekByInterval, this, TimeSpan.Zero, interval);
			}
		}

		return true;
	}

	private void ContinuouslySeekByInterval(object? state)
	{
		var begin = _continuousSeekBegin;
		var position = _continuousSeekBeginPosition;
		var rate = _continuousSeekRate;

		if (position == null || begin == null || rate == null)
			return;

		// The position is extrapolated from the scan start, not stepped from the last tick.
		// Example: a start at 30s with rate 4 after 2s gives 38s.
		var diff = DateTime.Now - begin!.Value;
		var positionDiff = diff.Multiply(rate!.Value);
		var newPosition = position.Value + positionDiff;
		var range = TotalRange;
		var isBegin = newPosition <= range.Begin;
		var isEnd = newPosition >= range.End;

		var seekTask = Seek(newPosition);

		// At a bound the scan stops. At the begin, play and forward seeking stay allowed. At the
		// end, only backward seeking is allowed.
		if (isBegin || isEnd)
		{
			_ = seekTask
				.ContinueWith(t =>
				{
					_ = PauseInternal(isBegin, isBegin, !isBegin).HandleFaulted(LogAspect.LifeCycle);
				});
		}
	}

	private async Task OblaRoRangeChanged(TimeRange value, TimeRange previous)
	{
		// Any cue change drops pending seek targets.
		SeekToOblaRoEnd = null;
		SeekToOnPause = null;

		if (IsPositionRestrictedToCueRange)
		{
			if (Position < value.Begin)
				await Seek(value.Begin);

			if (Position > value.End)
			{
				// A playing clip past the new cue end is ended as a cue. A paused one is only
				// moved to the end.
				if (IsPlaying)
					await OblaRoEnd();
				else
					await Seek(value.End);
			}
		}

		var args = new ValueChangeEventArgs<TimeRange>(value, previous);

		_ = Notifier.RaiseEvent(CueRangeChanged, args).HandleFaulted(LogAspect.LifeCycle);
	}

	private void HandlePlayerPositionChanged(object? sender, ValueChangeEventArgs<TimeSpan> e)
	{
		// Protect against player events leaking into the media after it was closed or
		// replaced by a subsequent load.
		if (sender != Player)
			return;

		OnMediaPositionChanged(e.Value);
	}


	/// <summary>
	/// Gets an <see cref="IAudiovisualPlayer"/> object used to play the audiovideo.
	/// </summary>
	protected IAudiovisualPlayer? Player
	{
		get;
		private set;
	}

	/// <summary>
	/// Gets the command manager used to execute media actions.
	/// </summary>
	protected ICommandManager CommandManager
	{
		get;
	}

	/// <summary>
	/// Gets the achievable playback rate range.
	/// </summary>
	protected virtual Range SmoothPlaybackRateRange => Player?.SupportedPlaybackRates ?? Range.Empty;

	/// <summary>
	/// Gets how fast the search operation will be performed in relation to real time, where -1 means reverse real time.
	/// </summary>
	protected virtual float PlaybackRate => Player?.PlaybackRate ?? 1;

	/// <inheritdoc/>
	public IPlaybackState PlaybackState
	{
		get
		{
			return _playbackState;
		}
		private set
		{
			// PreviousPlaybackState and IsPaused are notified before PlaybackStateChanged is
			// raised, and PlaybackState last.
			if (!Notifier.SetProperty(ref _playbackState, value, out var previous, suppressPropertyChanged: true))
				return;

			PreviousPlaybackState = previous;

			OnPropertyChanged(nameof(IsPaused));
			OnPropertyChanged(nameof(PreviousPlaybackState));
			Notifier.RaiseEvent(PlaybackStateChanged, new ChangeEventArgs<IPlaybackState>(value, previous));
			OnPropertyChanged(nameof(PlaybackState));
		}
	}

	/// <summary>
	/// Gets the playback state that preceded the current <see cref="PlaybackState"/>.
	/// </summary>
	public IPlaybackState PreviousPlaybackState
	{
		get;
		private set;
	} = default(PlaybackStates);

	/// <inheritdoc/>
	public TimeSpan Position => _forcedPosition ?? _position;

	/// <inheritdoc/>
	public TimeRange TotalRange
	{
		get
		{
			return _totalRange;
		}
		protected set
		{
			if (!Notifier.SetProperty(ref _totalRange, value, out _, suppressPropertyChanged: true))
				return;

			var range = CueRange;
			var beginCueValue = range.Begin;
			var endCueValue = range.End;

			if (beginCueValue > value.Begin)
			{
				beginCueValue = value.Begin;
			}

			// An end past the new total end is pulled back to it. Example: cue 0–0 with a 2:00
			// clip becomes 0–2:00.
			if (endCueValue == TimeSpan.Zero || endCueValue > value.End)
			{
				endCueValue = value.End;
			}

			CueRange = new TimeRange(beginCueValue, endCueValue);

			OnPropertyChanged(nameof(TotalRange));
		}
	}

	/// <inheritdoc/>
	public bool IsAtBegin => IsPaused && Position <= TotalRange.Begin;

	/// <inheritdoc/>
	public bool IsAtEnd => IsPaused && Position >= TotalRange.End;

	/// <inheritdoc/>
	public bool IsPlaying
	{
		get
		{
			return _isPlaying;
		}
		private set
		{
			if (!Notifier.SetProperty(ref _isPlaying, value, out _, suppressPropertyChanged: true))
				return;

			OnPropertyChanged(nameof(IsPaused));
			OnPropertyChanged(nameof(IsPlaying));
		}
	}

	/// <inheritdoc/>
	public bool IsPaused => !IsPlaying && !IsContinuouslySeeking;

	/// <inheritdoc/>
	public bool IsSeekingForward => ContinuousSeekRate is > 0f and not 1f || PlaybackRate > 0 && PlaybackRate != 1;

	/// <inheritdoc/>
	public bool IsSeekingBackward => ContinuousSeekRate < 0 || PlaybackRate < 0;

	/// <inheritdoc/>
	public float Speed => ContinuousSeekRate ?? PlaybackRate;

	/// <inheritdoc/>
	public bool IsContinuouslySeeking => !_continuousSeekRate.GetValueOrDefault().IsEquivalentToZero();

	/// <inheritdoc/>
	public float? ContinuousSeekRate
	{
		get
		{
			return _continuousSeekRate;
		}
		private set
		{
			using (var l = SyncLock.Lock())
			{
				if (!Notifier.SetProperty(ref _continuousSeekRate, value, out _, suppressPropertyChanged: true))
					return;

				// The scan origin is captured together with the rate under the same lock, so the
				// timer never sees a rate without its origin.
				if (value.HasValue)
				{
					_continuousSeekBeginPosition = Position;
					_continuousSeekBegin = DateTime.Now;
				}
				else
				{
					_continuousSeekBeginPosition = null;
					_continuousSeekBegin = null;
				}

				OnPropertyChanged(nameof(ContinuousSeekRate));
			}
		}
	}

	/// <summary>
	/// Gets whether the media can be played.
	/// </summary>
	public bool CanPlay
	{
		get
		{
			return _canPlay;
		}
		private set
		{
			using (var l = SyncLock.Lock())
			{
				Notifier.SetProperty(ref _canPlay, value, nameof(CanPlay));
			}
		}
	}

	/// <summary>
	/// Gets whether the media can be paused.
	/// </summary>
	public bool CanPause
	{
		get
		{
			return _canPause;
		}
		private set
		{
			using (var l = SyncLock.Lock())
			{
				Notifier.SetProperty(ref _canPause, value, nameof(CanPause));
			}
		}
	}

	/// <summary>
	/// Gets whether the media can seek forward.
	/// </summary>
	/// <remarks>
	/// This usually indicates whether the media has reached the end of the <see cref="TotalRange"/>.
	/// </remarks>
	public bool CanSeekForward
	{
		get
		{
			return _canSeekForward;
		}
		private set
		{
			using (var l = SyncLock.Lock())
			{
				Notifier.SetProperty(ref _canSeekForward, value, nameof(CanSeekForward));
			}
		}
	}

	/// <summary>
	/// Gets whether the media can seek backward.
	/// </summary>
	/// <remarks>
	/// This usually indicates whether the media has reached the beginning of the <see cref="TotalRange"/>.
	/// </remarks>
	public bool CanSeekBackward
	{
		get
		{
			return _canSeekBackward;
		}
		private set
		{
			using (var l = SyncLock.Lock())
			{
				Notifier.SetProperty(ref _canSeekBackward, value, nameof(CanSeekBackward));
			}
		}
	}

	/// <summary>
	/// Gets or sets the section of the media that may be played.
	/// </summary>
	/// <remarks>
	/// Defaults to <see cref="TotalRange"/>.
	/// </remarks>
	public TimeRange CueRange
	{
		get
		{
			return _cueRange;
		}
		set
		{
			if (!Notifier.SetProperty(ref _cueRange, value, out var previous, suppressPropertyChanged: true))
				return;

			// The cue-change handling runs without being awaited. Its faults are only logged.
			_ = OblaRoRangeChanged(value, previous).HandleFaulted(LogAspect.LifeCycle);

			OnPropertyChanged(nameof(CueRange));
		}
	}

	/// <inheritdoc/>
	public bool IsPositionRestrictedToCueRange
	{
		get
		{
			return _isPositionRestrictedToCueRange;
		}
		set
		{
			Notifier.SetProperty(ref _isPositionRestrictedToCueRange, value, nameof(IsPositionRestrictedToCueRange));
		}
	}

	/// <inheritdoc/>
	public bool IsEmpty => TotalRange.IsEmpty;

	/// <summary>
	/// Gets whether the clock is started.
	/// </summary>
	public bool HasClock => true;

	/// <summary>
	/// Gets the position to seek to when the <see cref="CueRange"/> end is reached.
	/// </summary>
	public TimeSpan? SeekToOblaRoEnd
	{
		get;
		private set;
	}

	/// <summary>
	/// Gets the position to seek to when the media is paused.
	/// </summary>
	public TimeSpan? SeekToOnPause
	{
		get;
		private set;
	}

	/// <summary>
	/// Gets the <see cref="CueRange"/> to set when media is paused.
	/// </summary>
	public TimeRange? SetCueRangeOnPause
	{
		get;
		private set;
	}
}
