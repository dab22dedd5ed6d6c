/*
 * Declares two generic contracts for animating a property. The first is keyed by value type and
 * adds interpolation at a time, keyframe adding and updating, and events raised before and after a
 * change. The second also binds a settable target object and exposes its typed keyframe list.
 * TTarget and TValue must both be reference types, and ITimelineTarget supplies the timeline
 * attachment.
 */
namespace OblaRo.Drawing.Animation;

public interface IPropertyAnimation<TValue> :
    IPropertyAnimation,
    IAnimation,
    ITimelineTarget
    where TValue : class
{
    #region Events

    event EventHandler<ChangeEventArgs<TValue>>? BeforePropertyChange;

    event EventHandler<ChangeEventArgs<TValue>>? AfterPropertyChange;

    #endregion

    #region Methods

    bool TryGetInterpolatedValue(
        TimeSpan time,
        out TValue value);

    void AddKeyFrame(
        TValue value,
        TimeSpan position,
        EasingFunction? easing = null);

    bool UpdatePreviousKeyFrame(
        TimeSpan position,
        TValue value);

    #endregion
}

public interface IPropertyAnimation<TTarget, TValue> : IPropertyAnimation<TValue>
    where TTarget : class
    where TValue : class
{
    #region Properties

    KeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TValue> KeyFrames { get; }

    TTarget? Target { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Builds a keyframe of the target-bound type and returns it, whereas AddKeyFrame returns
    /// nothing.
    /// </summary>
    AnimatablePropertyKeyFrame<TTarget, TValue> CreateKeyFrame(
        TValue value,
        TimeSpan position,
        EasingFunction? easing = null);

    #endregion
}
