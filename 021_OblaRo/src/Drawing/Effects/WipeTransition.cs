/*
 * Timed transition with an Angle and a FadeAmount, both set through Notifier.SetProperty and both
 * copied by CopyTo.
 */
using OblaRo.Extensions;

namespace OblaRo.Drawing.Effects;

public class WipeTransition : TimedTransition<WipeTransition>
{
    private float _angle;
    private float _fadeAmount;

    public float Angle
    {
        get => _angle;
        set => Notifier.SetProperty(ref _angle, value);
    }

    public float FadeAmount
    {
        get => _fadeAmount;
        set => Notifier.SetProperty(ref _fadeAmount, value);
    }

    public override void CopyTo(Transition destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        // This runs after the base copy, which has already carried Duration and OwnerId to the
        // destination.
        if (destination is WipeTransition wipeEffect)
        {
            wipeEffect.Angle = Angle;
            wipeEffect.FadeAmount = FadeAmount;
        }
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        // The base check (same type and equal Duration) runs first; Angle and FadeAmount must then
        // each match within the tolerance.
        if (!base.IsEquivalent(other, tolerance))
        {
            return false;
        }

        if (other is not WipeTransition otherWipeEffect)
        {
            return false;
        }

        if (!otherWipeEffect.Angle.IsEquivalent(Angle, tolerance))
        {
            return false;
        }

        if (!otherWipeEffect.FadeAmount.IsEquivalent(FadeAmount, tolerance))
        {
            return false;
        }

        return true;
    }
}
