/*
 * Stretches a target; with a FitLayout, the shape stays unchanged and the viewport is scaled
 * inversely about a shared origin, so the content appears stretched.
 */
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing {
  public class StretchInteraction : BoundsInteraction {
    public override bool SetBounds(
        Extent bounds,
        bool maintainAspect = false) {
      if (bounds.Size.IsEquivalentToZero())
        return false;

      if (Target.Layout is not FitLayout fl)
        return Target.Shape.FitWithinBounds(bounds, maintainAspect);

      var initialShapeBounds = Target.Shape.Bounds;
      var scale = new Vector(
        bounds.Width / initialShapeBounds.Width,
        bounds.Height / initialShapeBounds.Height);

      // A scale of one on both axes is treated as no change.
      if (scale.X.IsEquivalent(1) && scale.Y.IsEquivalent(1))
        return false;

      var tolerance = Tolerance.Offset(0.001f);
      if (!bounds.TryFindScaleOrigin(
        initialShapeBounds,
        out var origin,
        tolerance)) {
        return false;
      }

      scale = scale.Constrain(0.01f, 100f, true);

      // Keeping aspect applies the smaller axis scale uniformly.
      if (maintainAspect)
        scale = new Vector(scale.SmallestDimension);

      using (Target.BeginNotifySynchronizationScope()) {
        var initVp = fl.FitRange.Bounds;

        // The matrix scales by 1/scale and translates by origin minus origin/scale, so the origin
        // stays fixed; a scale of 2 halves the viewport about it, doubling the content's apparent
        // size.
        var candidateVp = initVp
          .Transform(
            new ScaleTranslateMatrix(
              1 / scale,
              origin.ToVector() - origin.ToVector() * (1 / scale)));

        if (candidateVp.Size.IsEquivalentToZero())
          return false;

        fl.FitRange.Bounds = candidateVp;
      }

      return true;
    }
  }
}
