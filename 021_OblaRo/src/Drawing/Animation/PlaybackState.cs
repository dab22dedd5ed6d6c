/*
 * Immutable snapshot of a timeline's state and speed, with an optional last known position and cue
 * range. The non-running states come from shared instances, and the paused, playing and
 * continuously seeking states come from factory methods. The shared instances and Paused all carry
 * a speed of 0.
 */
using OblaRo.Extensions;

namespace OblaRo.Drawing.Animation;

public readonly struct PlaybackState : IPlaybackState
{
	/// <summary>
	/// Speed is stored as its difference from 1, so a default instance reports a speed of 1.
	/// </summary>
	private readonly float _speedOffset;
	
	public static IPlaybackState NotInitialized { get; } =
		new PlaybackState(TimelineState.NotInitialized, 0.0f);

	public static IPlaybackState Initializing { get; } =
		new PlaybackState(TimelineState.Initializing, 0.0f);

	public static IPlaybackState Error { get; } =
		new PlaybackState(TimelineState.Error, 0.0f);

	private PlaybackState(TimelineState timelineState, float speed, TimeSpan? lastKnownPosition = null, TimeRange? cueRange = null)
	{
		TimelineState = timelineState;
		_speedOffset = speed - 1.0f;
		LastKnownPosition = lastKnownPosition;
		CueRange = cueRange;
	}

	public bool IsEquivalent(IPlaybackState other)
	{
		// The speed comparison uses Tolerance.Offset(0.01f).
		return IsEquivalent(other, Tolerance.Offset(0.01f));
	}

	public bool IsEquivalent(IPlaybackState other, Tolerance tolerance)
	{
		if (TimelineState != other.TimelineState)
			return false;

		if (!Speed.IsEquivalent(other.Speed, tolerance))
			return false;

		// Position and cue range are compared only when both sides have one, and a missing value
		// matches anything. So Playing(1, 2s) is equivalent to Playing(1) but not to Playing(1,
		// 3s).
		if (LastKnownPosition is not null && other.LastKnownPosition is not null && LastKnownPosition != other.LastKnownPosition)
			return false;

		if (CueRange is not null && other.CueRange is not null)
		{
			if (CueRange != other.CueRange)
				return false;
		}

		return true;
	}

	public static IPlaybackState Paused(TimeSpan? lastKnownPosition = null, TimeRange? cueRange = null)
	{
		return new PlaybackState(TimelineState.Paused, 0.0f, lastKnownPosition, cueRange);
	}

	public static IPlaybackState Playing(float speed = 1.0f, TimeSpan? lastKnownPosition = null, TimeRange? cueRange = null)
	{
		return new PlaybackState(TimelineState.Playing, speed, lastKnownPosition, cueRange);
	}

	public static IPlaybackState ContinuouslySeeking(float speed, TimeSpan? lastKnownPosition = null, TimeRange? cueRange = null)
	{
		return new PlaybackState(TimelineState.ContinuouslySeeking, speed, lastKnownPosition, cueRange);
	}

	public override string ToString()
	{
		// Only the state name is printed; speed and positions are left out.
		return TimelineState.ToString();
	}

	/// <summary>
	/// Initialized covers paused, playing and continuously seeking. Running covers the same states
	/// except paused.
	/// </summary>
	public bool IsInitialized => TimelineState.EqualsAny(TimelineState.ContinuouslySeeking, TimelineState.Paused, TimelineState.Playing);
	public bool IsPlaying => TimelineState == TimelineState.Playing;
	public bool IsPaused => TimelineState == TimelineState.Paused;
	public bool IsRunning => TimelineState.EqualsAny(TimelineState.Playing, TimelineState.ContinuouslySeeking);
	public TimelineState TimelineState { get; }
	public float Speed => 1.0f + _speedOffset;
	public TimeSpan? LastKnownPosition { get; }
	public TimeRange? CueRange { get; }
}
