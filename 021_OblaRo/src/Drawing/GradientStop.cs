/*
 * A color brush element with a position along its gradient; copying and equivalence build on the
 * base color handling and add Offset.
 */
using OblaRo.Extensions;

namespace OblaRo.Drawing;

public class GradientStop : ColorBrushElement<GradientStop>
{
	public override void CopyTo(BrushElement destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);

		if (destination is GradientStop gradientStop)
			gradientStop.Offset = Offset;
	}

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		if (!base.IsEquivalent(other, tolerance))
			return false;

		// Objects that pass the base check but are not stops count as equivalent; stops must also
		// match on Offset.
		return other is not GradientStop member ||
			member.Offset.IsEquivalent(Offset);
	}

	public override BrushElement CloneEmpty()
	{
		return new GradientStop();
	}

	public float Offset
	{
		get => _offset;
		set => Notifier.SetProperty(ref _offset, value);
	}

	private float _offset;
}
