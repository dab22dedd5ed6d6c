/*
 * Wraps a source timeline and shifts every time by Offset. Values read from the source have Offset
 * added, and values passed into it have Offset subtracted. With an offset of -5s, a source
 * position of 8s reads as 3s, and Seek(3s) seeks the source to 8s. Duration can be overridden;
 * otherwise it is the source duration plus Offset.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;

namespace OblaRo.Drawing.Animation;

public class OffsetTimeline : TimelineProxy
{

	private TimeSpan _offset;
	private TimeSpan? _durationOverride;

	public void SetOffset()
	{
		_offset = TimeSpan.Zero;
		_durationOverride = null;
		Source = Timeline.Empty;
	}

	public void SetOffset(TimeSpan offset, TimeSpan? duration = null)
	{
		using (BeginNotifySuspensionScope())
		{
			Offset = offset;
			DurationOverride = duration;
		}
	}
	
	/// <summary>
	/// Clears the override without raising change notifications.
	/// </summary>
	public void ResetDuration() => _durationOverride = null;

	public override Task<bool> Play(TimeSpan begin, TimeSpan end, TimeSpan? seekToOnPause = null, TimeSpan? seekToOnEnded = null, TimeRange? setCueRangeOnPause = null)
	{
		// Optional times that are null stay null through the subtraction.
		return Source.Play(begin - Offset, end - Offset, seekToOnPause - Offset, seekToOnEnded - Offset, setCueRangeOnPause?.Offset(Offset.Negate()));
	}

	public override Task<bool> Seek(TimeSpan offset, TimelineSeekOrigin origin = TimelineSeekOrigin.Begin)
	{
		// Only seeks from the Begin origin are shifted; other origins are passed through
		// unchanged.
		return Source.Seek(origin == TimelineSeekOrigin.Begin ? offset - Offset : offset, origin);
	}

	protected override void RaisePositionChanged(ValueChangeEventArgs<TimeSpan> e)
	{
		// Position events are dropped while notifications are suspended, and otherwise forwarded
		// with both values shifted.
		if (!Notifier.IsNotifySuspended)
			base.RaisePositionChanged(new(e.Value + Offset, e.PreviousValue + Offset, false));
	}

	protected TimeSpan? DurationOverride
	{
		get => _durationOverride ?? (base.TotalRange.Duration + Offset);
		private set
		{
			if(!Notifier.SetProperty(ref _durationOverride, value))
				return;
			OnPropertyChanged(nameof(Duration));
			OnPropertyChanged(nameof(DurationOverride));
		}
	}

	public TimeSpan Offset
	{
		get => _offset;
		private set => Notifier.SetProperty(ref _offset, value);
	}
	public TimeSpan Duration => DurationOverride ?? (base.TotalRange.Duration + Offset);
	public override TimeRange CueRange
	{
		get => base.CueRange.Offset(Offset);
		set => base.CueRange = value.Offset(Offset.Negate());
	}
	public override TimeRange TotalRange => new TimeRange(TimeSpan.Zero, Duration);
	public override TimeSpan Position => base.Position + Offset;
	public override bool IsEmpty => TotalRange.IsEmpty;
	
}
