/*
 * Moves one shape vertex through the target shape, passing the index by reference.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing {
  public class VertexInteraction : DrawingInteraction {
    public bool SetPoint(ref int index, Point point, bool isAngleConstraintPreferred = false, Vector? snapThreshold = null) {
      return Target.Shape.SetPoint(ref index, point, isAngleConstraintPreferred, snapThreshold);
    }
  }
}
