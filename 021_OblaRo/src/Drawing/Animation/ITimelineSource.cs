/*
 * Timeline source; redeclares Timeline with new, hiding the IHasTimeline member.
 */
namespace OblaRo.Drawing.Animation;

public interface ITimelineSource : IHasTimeline
{
    #region Methods

    new ITimeline Timeline { get; }

    #endregion
}
