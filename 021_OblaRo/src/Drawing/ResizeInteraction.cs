/*
 * Fits a target's shape to new bounds, clipped to its constraint bounds when it is constrained to
 * its layout bounds.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing {
  public class ResizeInteraction : BoundsInteraction {
    public override bool SetBounds(
        Extent bounds,
        bool maintainAspect = false) {

      if (Target.IsConstrainedToLayoutBounds) {
        // A zero-size constraint is ignored instead of collapsing the bounds.
        if (!Target.ConstraintBounds.Size.IsEquivalentToZero())
          bounds = bounds.Truncate(Target.ConstraintBounds);
      }

      if (bounds.Size.IsEquivalentToZero())
        return false;

      using (Target.BeginNotifySynchronizationScope()) {
        if (maintainAspect) {
          var shapeBounds = Target.Shape.Bounds;

          var scale = new Vector(
            bounds.Width / shapeBounds.Width,
            bounds.Height / shapeBounds.Height);

          var tolerance = Tolerance.Offset(0.001f);

          // With maintainAspect set, an origin relating the shape bounds to the requested bounds
          // must be found within 0.001, or the resize is refused.
          if (!shapeBounds.TryFindScaleOrigin(
            bounds,
            out var origin,
            tolerance)) {
            return false;
          }

          // Each axis of the scale is clamped to the range 0.01 to 100, and the shape bounds are
          // then scaled about that origin.
          scale = scale.Constrain(0.01f, 100.0f, true);

          bounds = shapeBounds
            .Translate(-origin.ToVector())
            .Scale(scale)
            .Translate(origin.ToVector());
        }

        return Target.Shape.FitWithinBounds(bounds);
      }
    }
  }
}
