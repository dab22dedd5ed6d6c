/*
 * An animatable property whose reads and writes go to getter and setter delegates supplied at
 * construction.
 */
using System;

namespace OblaRo.Drawing.Animation
{
    public class DelegatedAnimatableProperty<TTarget, TValue> : AnimatablePropertyBase<TTarget, TValue>
        where TTarget : class
        where TValue : class
    {
        private readonly Func<TTarget, TValue> _getter;
        private readonly Action<TTarget, TValue> _setter;

        /// <summary>
        /// Passes DefaultInterpolator explicitly to the base.
        /// </summary>
        public DelegatedAnimatableProperty(Func<TTarget, TValue> getter, Action<TTarget, TValue> setter) : this(getter, setter, DefaultInterpolator)
        {
        }

        public DelegatedAnimatableProperty(Func<TTarget, TValue> getter, Action<TTarget, TValue> setter, Func<TValue, TValue, float, TValue> interpolator) : base(interpolator)
        {
            // The delegates are not checked here; a null one fails only when SetValue or GetValue
            // invokes it.
            _getter = getter;
            _setter = setter;
        }

        public override void SetValue(TTarget instance, TValue value)
        {
            _setter(instance, value);
        }

        public override TValue GetValue(TTarget instance)
        {
            return _getter(instance);
        }
    }
}
