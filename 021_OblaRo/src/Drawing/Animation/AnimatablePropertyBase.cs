/*
 * Base for an animatable property. Subclasses say how to read and write the value on a target, and
 * interpolation between two values comes from a delegate chosen at construction, which is
 * DefaultInterpolator unless one is given.
 */
using System;

namespace OblaRo.Drawing.Animation
{
    public abstract partial class AnimatablePropertyBase<TTarget, TValue>
        where TTarget : class
        where TValue : class
    {
        private readonly Func<TValue, TValue, float, TValue> _interpolator;

        protected AnimatablePropertyBase() : this(DefaultInterpolator)
        {
        }

        protected AnimatablePropertyBase(Func<TValue, TValue, float, TValue> interpolator)
        {
            _interpolator = interpolator;
        }

        public abstract void SetValue(TTarget instance, TValue value);
        public abstract TValue GetValue(TTarget instance);
        
        public void SetInterpolatedValue(TTarget instance, TValue initial, TValue final, float percent)
        {
            // Blends and writes in one step; percent reaches the interpolator unchanged.
            SetValue(instance, InterpolateValue(initial, final, percent));
        }

        public virtual TValue InterpolateValue(TValue initial, TValue final, float percent)
        {
            // A null delegate given to the constructor falls back to DefaultInterpolator on each
            // call.
            return (_interpolator ?? DefaultInterpolator)(initial, final, percent);
        }
    }
}
