/*
 * A keyframe list for a single property; its Add overload builds each keyframe from a value, a
 * position and an optional easing, and binds it to the list's Property.
 */
using System;

namespace OblaRo.Drawing.Animation
{
    public class AnimatablePropertyKeyFrameList<TKeyFrame, TTarget, TValue> : KeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TValue>
        where TKeyFrame : AnimatablePropertyKeyFrame<TTarget, TValue>
        where TTarget : class
        where TValue : class
    {
        public AnimatablePropertyKeyFrameList(AnimatablePropertyBase<TTarget, TValue> property)
        {
            Property = property;
        }

        public AnimatablePropertyBase<TTarget, TValue> Property { get; }

        public void Add(TValue value, TimeSpan position, EasingFunction easing = null)
        {
            Add(new AnimatablePropertyKeyFrame<TTarget, TValue>(Property, value, position) { Easing = easing });
        }
    }
}
