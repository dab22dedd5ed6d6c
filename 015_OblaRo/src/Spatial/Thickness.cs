/*
 * Holds four edge amounts for left, top, right and bottom, with no range checks. Transform passes
 * the edges through an ITransform in two pairs, each as a Size. TryParse accepts one, two or four
 * numbers, and ToString writes the four-value form. The TypeConverter attribute links Thickness to
 * ThicknessTypeConverter, which converts between strings and Thickness values using those two
 * methods.
 */
using System.ComponentModel;
using System.Globalization;

namespace OblaRo.Spatial;

[TypeConverter(typeof(ThicknessTypeConverter))]
public readonly struct Thickness
{
    public Thickness(float all)
    {
        // All four edges take the same value.
        Left = Top = Right = Bottom = all;
    }

    /// <summary>
    /// The first value sets left and right and the second sets top and bottom, so (2,5) gives
    /// 2,5,2,5.
    /// </summary>
    public Thickness(float leftRight, float topBottom) : this(leftRight, topBottom, leftRight, topBottom)
    {
    }

    public Thickness(float left, float top, float right, float bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public static Thickness Zero => new Thickness(0);

    /// <summary>
    /// For Thickness(1,2,3,4), Horizontal is 1+3=4 and Vertical is 2+4=6.
    /// </summary>
    public float Horizontal => Left + Right;

    public float Vertical => Top + Bottom;

    public float Left { get; }
    public float Top { get; }
    public float Right { get; }
    public float Bottom { get; }

    [Pure]
    public Thickness Transform(ITransform matrix)
    {
        // Left/Top and Right/Bottom are passed as Size values, so they go through the Size
        // constructor's non-negative and finite guards, which the Thickness constructors do not
        // apply.
        var leftTop = matrix.Transform(new Size(Left, Top));
        var rightBottom = matrix.Transform(new Size(Right, Bottom));
        // Each resulting width maps back to a horizontal edge and each height to a vertical edge.
        return new Thickness(leftTop.Width, leftTop.Height, rightBottom.Width, rightBottom.Height);
    }

    [Pure]
    public bool IsEquivalent(Thickness other)
    {
        return IsEquivalent(other, Tolerance.DefaultOffset);
    }

    [Pure]
    public bool IsEquivalent(Thickness other, Tolerance tolerance)
    {
        // Every edge must be within the tolerance of the matching edge.
        return Left.IsEquivalent(other.Left, tolerance)
            && Top.IsEquivalent(other.Top, tolerance)
            && Right.IsEquivalent(other.Right, tolerance)
            && Bottom.IsEquivalent(other.Bottom, tolerance);
    }

    [Pure]
    public bool IsEquivalentToZero()
    {
        return IsEquivalentToZero(Tolerance.DefaultOffset);
    }

    [Pure]
    public bool IsEquivalentToZero(Tolerance tolerance)
    {
        return Left.IsEquivalent(0f, tolerance)
            && Top.IsEquivalent(0f, tolerance)
            && Right.IsEquivalent(0f, tolerance)
            && Bottom.IsEquivalent(0f, tolerance);
    }

    public override string ToString()
    {
        // Writes four comma-separated values with at most four decimals, for example "1,2,3,4.5",
        // which the four-value branch of TryParse reads back.
        return $"{Left.ToStringInvariant("0.####")},{Top.ToStringInvariant("0.####")},{Right.ToStringInvariant("0.####")},{Bottom.ToStringInvariant("0.####")}";
    }

    public static bool TryParse(string? s, out Thickness thickness)
    {
        // Splits on both spaces and commas and removes empty entries, so "1, 2" and "1 2" each
        // give two parts.
        var parts = s?.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        if (parts != null && parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out float leftRight) && float.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out float topBottom))
        {
            thickness = new Thickness(leftRight, topBottom);
            return true;
        }
        // Four values are read in the order left, top, right, bottom.
        if (parts != null && parts.Length == 4 && float.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out float left) && float.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out float top) && float.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out float right) && float.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out float bottom))
        {
            thickness = new Thickness(left, top, right, bottom);
            return true;
        }
        // This is reached when the text has neither two nor four readable parts; a single number
        // such as "3" sets all edges, while three parts like "1 2 3" fail here too.
        if (s != null && float.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out float all))
        {
            thickness = new Thickness(all);
            return true;
        }
        thickness = default;
        return false;
    }
}

public sealed class ThicknessTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
    {
        return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
    }

    public override bool CanConvertTo(ITypeDescriptorContext? context, [NotNullWhen(true)] Type? destinationType)
    {
        return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object? value)
    {
        if (value is string str)
        {
            if (!Thickness.TryParse(str, out var thickness))
            {
                // Text that cannot be parsed raises FormatException instead of returning null.
                throw new FormatException($"'{str}' is not a thickness.");
            }
            return thickness;
        }
        return base.ConvertFrom(context, culture, value);
    }

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        Thickness thickness;
        // Only Thickness-to-string conversion is handled here; every other pairing is passed to
        // the base converter.
        if (destinationType == typeof(string) && value is Thickness)
        {
            thickness = (Thickness)value;
        }
        else
        {
            return base.ConvertTo(context, culture, value, destinationType);
        }
        return thickness.ToString();
    }
}
