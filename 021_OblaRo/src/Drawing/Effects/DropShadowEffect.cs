/*
 * Drop shadow effect described by a depth, a direction in degrees, a blur radius and a color.
 * Thickness turns these into how far the shadow reaches past each edge. Transform scales depth and
 * blur with the matrix.
 */
using System;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Effects;

public class DropShadowEffect : Effect<DropShadowEffect>
{
    public float Depth { get; set; } = 10;
    public float Direction { get; set; } = 270;
    public float BlurRadius { get; set; } = 30;
    public Color Color { get; set; } = new Color("#FF000000");


    public Thickness Thickness
    {
        get
        {
            float depth = Depth;
            float blurRadius = BlurRadius;
            // With no depth the shadow is centered and extends by the blur radius on every side.
            if (depth.IsEquivalentToZero())
            {
                return new Thickness(blurRadius);
            }

            float radians = new Angle(Direction, AngleUnits.Degrees).Radians;
            double x = Math.Cos(radians) * depth;
            // The sine is negated so that a positive y grows the bottom side. With the defaults,
            // depth 10 at 270 degrees gives x of about 0 and y = 10, so blur 30 yields left 30,
            // top 20, right 30, bottom 40.
            double y = -Math.Sin(radians) * depth;
            // Each side is clamped at zero, so an offset larger than the blur radius gives the
            // near side 0 rather than a negative value.
            float left = (float)Math.Abs(Math.Min(x - blurRadius, 0));
            float top = (float)Math.Abs(Math.Min(y - blurRadius, 0));
            float right = (float)Math.Abs(Math.Max(x + blurRadius, 0));
            float bottom = (float)Math.Abs(Math.Max(y + blurRadius, 0));
            return new Thickness(left, top, right, bottom);
        }
    }

    public override void CopyTo(Effect destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        if (destination is DropShadowEffect dropShadowEffect)
        {
            dropShadowEffect.Depth = Depth;
            dropShadowEffect.BlurRadius = BlurRadius;
            dropShadowEffect.Color = Color;
            dropShadowEffect.Direction = Direction;
        }
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (other is not DropShadowEffect otherEffect)
        {
            return false;
        }

        // Color must match exactly, while blur, direction and depth are compared within the
        // tolerance; OwnerId is not compared.
        Color otherColor = otherEffect.Color;
        if (Color != otherColor)
        {
            return false;
        }

        if (!BlurRadius.IsEquivalent(otherEffect.BlurRadius, tolerance))
        {
            return false;
        }

        if (!Direction.IsEquivalent(otherEffect.Direction, tolerance))
        {
            return false;
        }

        if (!Depth.IsEquivalent(otherEffect.Depth, tolerance))
        {
            return false;
        }

        return true;
    }

    public override Effect Transform(ITransform matrix)
    {
        DropShadowEffect effect = (DropShadowEffect)base.Transform(matrix);
        effect.Depth = matrix.Transform(Depth);
        effect.BlurRadius = matrix.Transform(BlurRadius);
        return effect;
    }
}
