/*
 * Effect carrying a single Color set through Notifier.SetProperty, which CopyTo copies.
 * IsEquivalent requires another OverlayEffect with exactly the same color and does not use the
 * tolerance.
 */
using OblaRo.Extensions;

namespace OblaRo.Drawing.Effects;

/// <summary>
/// Represents an overlay effect.
/// </summary>
public class OverlayEffect : Effect<OverlayEffect>
{
    private Color _color;

    public OverlayEffect()
    {
    }

    public OverlayEffect(Color color)
    {
        Color = color;
    }

    public override Effect Transform(ITransform matrix)
    {
        // The matrix is not applied; the result is the clone made by Effect.Transform.
        return (OverlayEffect)base.Transform(matrix);
    }

    public override void CopyTo(Effect destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        if (destination is OverlayEffect overlayEffect)
        {
            overlayEffect.Color = Color;
        }
    }

    public override bool IsEquivalent(object effect, Tolerance tolerance)
    {
        if (effect is not OverlayEffect overlayEffect)
        {
            return false;
        }

        if (Color != overlayEffect.Color)
        {
            return false;
        }

        return true;
    }

    public Color Color
    {
        get => _color;
        set => Notifier.SetProperty(ref _color, value);
    }
}
