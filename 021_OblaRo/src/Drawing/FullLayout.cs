/*
 * A layout that gives a child its parent's full layout size with an identity transform, and snaps
 * from this layout to the final one only once percent reaches 1.0.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class FullLayout : Layout<FullLayout>
{
	public sealed override bool IsEquivalent(object other, Tolerance tolerance)
	{
		// Any other instance of exactly this type counts as equivalent.
		return other?.GetType() == GetType();
	}

	public override FullLayout Interpolate(float percent, FullLayout final)
	{
		return percent < 1.0
			? this
			: final;
	}

	public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms? parentTransforms, LayoutTransforms result)
	{
		var layoutSize = parentTransforms?.LayoutSize ?? default;

		return layoutSize.IsEquivalentToZero()
			? LayoutTransformChanges.None
			: result.Update(layoutSize, ScaleTranslateMatrix.Identity);
	}
}
