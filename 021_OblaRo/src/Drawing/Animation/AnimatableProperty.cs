/*
 * Defines the animatable properties that drawing code exposes. Each is a getter and setter pair
 * that reads or writes one value on a target object: a positioned layout's Y, a range layout's Y,
 * a range layout's whole normalized extent, a drawing's layout and a drawing's visibility.
 * AnimatableProperty holds one shared instance of each, so keyframes can name a property by
 * reference. Floats, extents and booleans are wrapped in IBoxed because the base class accepts
 * only reference-type values.
 */
namespace OblaRo.Drawing.Animation
{
    /// <summary>
    /// Each instance is created once, when the class is first used, and is then reused. The
    /// descriptors hold no per-target state.
    /// </summary>
    public static class AnimatableProperty
    {
        public static DrawingLayoutProperty DrawingLayout { get; } = new();
        public static DrawingVisibilityProperty DrawingVisibility { get; } = new();
        public static RangeLayoutYProperty RangeLayoutY { get; } = new();
        public static PositionedLayoutYProperty PositionedLayoutY { get; } = new();
        public static RangeLayoutBoundsProperty RangeLayoutBounds { get; } = new();
    }

    public class PositionedLayoutYProperty : AnimatablePropertyBase<PositionedLayout, IBoxed<float>>
    {
        public override void SetValue(PositionedLayout instance, IBoxed<float> value)
        {
            // The finite-value guard runs before Y is written.
            Guard.IsNotNanOrInfinity(value.Value, nameof(value));
            instance.Y = value.Value;
        }

        public override IBoxed<float> GetValue(PositionedLayout instance)
        {
            return Boxed.Box(instance.Y);
        }
    }
    public class RangeLayoutYProperty : AnimatablePropertyBase<RangeLayout, IBoxed<float>>
    {
        public override void SetValue(RangeLayout instance, IBoxed<float> value)
        {
            var n = instance.Range.NormalizedBounds;
            Guard.IsNotNanOrInfinity(value.Value, nameof(value));

            // Only Y is replaced; X, Width and Height come from the bounds read above. So (0.1,
            // 0.2, 0.5, 0.3) set to 0.6 becomes (0.1, 0.6, 0.5, 0.3).
            instance.Range.NormalizedBounds = new Spatial.Extent(n.X, value.Value, n.Width, n.Height);
        }
        public override IBoxed<float> GetValue(RangeLayout instance)
        {
            return Boxed.Box(instance.Range.NormalizedBounds.Y);
        }
    }
    public class RangeLayoutBoundsProperty : AnimatablePropertyBase<RangeLayout, IBoxed<Spatial.Extent>>
    {
        public override void SetValue(RangeLayout instance, IBoxed<Spatial.Extent> value)
        {
            // The whole normalized extent is swapped in one assignment, with no finite-value
            // check.
            instance.Range.NormalizedBounds = value.Value;
        }
        public override IBoxed<Spatial.Extent> GetValue(RangeLayout instance)
        {
            return Boxed.Box(instance.Range.NormalizedBounds);
        }
    }

    public class DrawingLayoutProperty : AnimatablePropertyBase<CanvasDrawing, Layout>
    {
        public override void SetValue(CanvasDrawing instance, Layout value)
        {
            instance.Layout = value;
        }
        public override Layout GetValue(CanvasDrawing instance)
        {
            return instance.Layout;
        }
    }
    public class DrawingVisibilityProperty : AnimatablePropertyBase<CanvasDrawing, IBoxed<bool>>
    {
        private readonly IBoxed<bool> _default = Boxed.Box(false);

        public override void SetValue(CanvasDrawing instance, IBoxed<bool> value)
        {
            instance.IsVisible = value.Value;
        }
        public override IBoxed<bool> GetValue(CanvasDrawing instance)
        {
            return Boxed.Box(instance.IsVisible);
        }
    }
}
