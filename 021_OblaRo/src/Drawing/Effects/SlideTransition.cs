/*
 * Timed transition with an Angle that CopyTo copies and equivalence compares.
 */
using OblaRo.Extensions;

namespace OblaRo.Drawing.Effects;

public class SlideTransition : TimedTransition<SlideTransition>
{
    private float _angle;

    public float Angle
    {
        get => _angle;
        set => Notifier.SetProperty(ref _angle, value);
    }

    public override void CopyTo(Transition destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        // The base copy runs first, so Duration and OwnerId reach the destination before Angle.
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        if (destination is SlideTransition slideTransition)
        {
            slideTransition.Angle = Angle;
        }
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (!base.IsEquivalent(other, tolerance))
        {
            return false;
        }

        if (other is not SlideTransition otherSlideTransition)
        {
            return false;
        }

        // This runs only after the base checks (same type and equal Duration) pass; the angle is
        // then compared within the tolerance.
        if (!otherSlideTransition.Angle.IsEquivalent(Angle, tolerance))
        {
            return false;
        }

        return true;
    }
}
