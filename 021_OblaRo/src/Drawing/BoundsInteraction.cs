/*
 * Resize-style interactions that set a target's bounds, optionally keeping aspect.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing {
  public abstract class BoundsInteraction : DrawingInteraction {
    public abstract bool SetBounds(
        Extent bounds,
        bool maintainAspect = false);
  }
}
