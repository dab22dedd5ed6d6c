/*
 * Contract for objects that expose a timeline through a read-only Timeline property.
 */
namespace OblaRo.Drawing.Animation;

public interface IHasTimeline
{
    #region Properties

    ITimeline Timeline { get; }

    #endregion
}
