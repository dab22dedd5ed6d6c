/*
 * A keyframe tied to one animatable property, which it asks to blend values, so the property
 * decides how values between keyframes are computed.
 */
using System;

namespace OblaRo.Drawing.Animation
{
    public class AnimatablePropertyKeyFrame<TTarget, TValue> : KeyFrame<TValue>
        where TTarget : class
        where TValue : class
    {
        public AnimatablePropertyKeyFrame(AnimatablePropertyBase<TTarget, TValue> property, TValue value, TimeSpan? position = null) : base(value, position)
        {
            Property = property;
        }

        public AnimatablePropertyBase<TTarget, TValue> Property { get; }

        public override KeyFrame<TValue> Clone()
        {
            // The constructor takes no easing, so easing is copied separately; the property and
            // value references are shared with the original.
            return new AnimatablePropertyKeyFrame<TTarget, TValue>(Property, Value, Position) { Easing = Easing};
        }

        protected override TValue InterpolateValue(TValue initial, TValue final, float easedPercent)
        {
            return Property.InterpolateValue(initial, final, easedPercent);
        }
    }
}
