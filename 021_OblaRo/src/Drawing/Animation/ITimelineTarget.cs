/*
 * Timeline consumer; redeclares Timeline with new and adds a setter so a timeline can be assigned.
 */
namespace OblaRo.Drawing.Animation;

public interface ITimelineTarget : IHasTimeline
{
    #region Methods

    new ITimeline Timeline { get; set; }

    #endregion
}
