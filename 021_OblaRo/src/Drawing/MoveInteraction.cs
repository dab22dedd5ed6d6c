/*
 * Moves a target: shapes are translated directly, but a FitLayout's viewport is shifted in the
 * opposite direction instead.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing {
  public class MoveInteraction : DrawingInteraction {
    public bool Translate(ref Vector offset) {
      var targetBounds = Target.Shape.Bounds;
      var candidateBounds = targetBounds.Translate(offset);
      // The caller's offset is replaced by the actual top-left change, and near-zero moves within
      // 0.01 stop early.
      offset = candidateBounds.TopLeft - targetBounds.TopLeft;

      if (offset
        .IsEquivalentToZeroVector(Tolerance.Offset(0.01f))) {
        return false;
      }

      // Lets not bother with layout bounds.
      using (Target.BeginNotifySynchronizationScope()) {
        if (Target.Layout is not FitLayout fl)
          return Target.Shape.Translate(ref offset);

        var initialViewport = fl.FitRange.Bounds;

        if (initialViewport.Size.IsEquivalentToZero())
          return false;

        var candidateViewport = initialViewport;
        // Moving the viewport window by minus the offset makes the content appear moved by plus
        // the offset.
        candidateViewport = candidateViewport.Translate(-offset);

        fl.FitRange.Bounds = candidateViewport;
        // True only when the viewport actually moved.
        return !initialViewport.IsEquivalent(candidateViewport);
      }
    }
  }
}
