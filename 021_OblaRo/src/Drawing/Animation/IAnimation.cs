/*
 * A timeline target that reports when its position changes and when it ends.
 */
namespace OblaRo.Drawing.Animation
{
	public interface IAnimation :
		ITimelineTarget
	{
		event EventHandler<ValueChangeEventArgs<TimeSpan>>? TimelinePositionChanged;
		event EventHandler? Ended;
	}
}
