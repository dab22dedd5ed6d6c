using OblaRo.Spatial;

namespace OblaRo.Drawing.Animation
{
    public abstract partial class AnimatablePropertyBase<TTarget, TValue>
    {
        /// <summary>
        /// Blends two values the way their type allows: a value that can interpolate itself does
        /// so, boxed floats and extents blend linearly, and any other value holds the initial one
        /// until the percent reaches 1, as a plain key frame does.
        /// </summary>
        protected static TValue DefaultInterpolator(TValue initial, TValue final, float percent)
        {
            switch (initial, final)
            {
                case (ICanInterpolate<TValue> value, _):
                    return value.Interpolate(percent, final);
                case (IBoxed<float> a, IBoxed<float> b):
                    return (TValue)(object)Boxed.Box(Lerp(a.Value, b.Value, percent));
                case (IBoxed<Extent> a, IBoxed<Extent> b):
                    return (TValue)(object)Boxed.Box(new Extent(
                        Lerp(a.Value.X, b.Value.X, percent), Lerp(a.Value.Y, b.Value.Y, percent),
                        Lerp(a.Value.Width, b.Value.Width, percent), Lerp(a.Value.Height, b.Value.Height, percent)));
            }

            // A value of a derived type, such as a fit layout held as a layout, interpolates
            // through its own type when both values share it.
            var type = initial?.GetType();
            if (type is not null && final?.GetType() == type)
            {
                var interpolating = typeof(ICanInterpolate<>).MakeGenericType(type);
                if (interpolating.IsAssignableFrom(type))
                    return (TValue)interpolating.GetMethod(nameof(ICanInterpolate<TValue>.Interpolate))!
                        .Invoke(initial, [percent, final])!;
            }

            return percent < 1f ? initial : final;
        }

        private static float Lerp(float from, float to, float percent) => from + (to - from) * percent;
    }
}
