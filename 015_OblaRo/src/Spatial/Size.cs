using System.Globalization;

namespace OblaRo.Spatial;

/// <summary>
/// Size overrides neither Equals nor ==, so == does not compile for it. IsEquivalent is the
/// intended comparison.
/// </summary>
public readonly struct Size : IHasWidthAndHeight, ICanBeEmpty, IEquivalence
{
    public Size(float widthAndHeight) : this (widthAndHeight, widthAndHeight)
    {
    }

    public Size(float width, float height)
    {
        Guard.IsNotNanOrInfinity(width);
        Guard.IsNotNanOrInfinity(height);
        // Zero and tiny positive dimensions pass. A size can therefore be constructed and still be
        // empty.
        Guard.IsNonNegative(width);
        Guard.IsNonNegative(height);
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }

    /// <summary>
    /// One dimension within 0.000001 of zero makes the size empty, so 100x0 is empty. Most
    /// operators then return 0x0: 100x0 * 2 gives 0x0, not 200x0.
    /// </summary>
    public bool IsEmpty => Width.IsEquivalentToZero(Tolerance.Offset(0.000001f)) || Height.IsEquivalentToZero(Tolerance.Offset(0.000001f));

    /// <summary>
    /// A float product can overflow to infinity; LargestValue's area is infinite.
    /// </summary>
    public float Area => Width * Height;

    public float LargestDimension => Math.Max(Width, Height);

    public float SmallestDimension => Math.Min(Width, Height);

    public Aspect Aspect => new Aspect(this);

    /// <summary>
    /// Returns a new <see cref="Size"/> with the width and height swapped.
    /// </summary>
    /// <returns>The resulting <see cref="Size"/>.</returns>
    public Size Transpose() => new Size(Height, Width);

    /// <summary>
    /// Transforms the size using the specified <see cref="ITransform"/>.
    /// </summary>
    /// <param name="matrix">The transform matrix.</param>
    /// <returns>The transformed size.</returns>
    [Pure]
    public Size Transform(ITransform matrix) => matrix.Transform(this);

    bool IEquivalence.IsEquivalent(object? other)
    {
        return other is Size size && IsEquivalent(size);
    }

    bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance)
    {
        return other is Size size && IsEquivalent(size, tolerance);
    }

    public bool IsEquivalent(Size other)
    {
        return IsEquivalent(other, Tolerance.DefaultOffset);
    }

    public bool IsEquivalent(Size other, Tolerance tolerance)
    {
        // Empty and non-empty are never equivalent, even when a loose tolerance would match their
        // dimensions.
        if (other.IsEmpty != IsEmpty) return false;
        // Any two empty sizes are equivalent, so 100x0 matches 0x50.
        if (IsEmpty && other.IsEmpty) return true;
        return Width.IsEquivalent(other.Width, tolerance) && Height.IsEquivalent(other.Height, tolerance);
    }

    public bool IsEquivalentToZero()
    {
        return IsEquivalentToZero(Tolerance.DefaultOffset);
    }

    public bool IsEquivalentToZero(Tolerance tolerance)
    {
        // Both dimensions must be near zero, which is stricter than IsEmpty, where one is enough.
        return Width.IsEquivalent(0f, tolerance) && Height.IsEquivalent(0f, tolerance);
    }

    public bool IsLargerThanOrEquivalent(Size other)
    {
        return IsLargerThanOrEquivalent(other, Tolerance.DefaultOffset);
    }

    public bool IsLargerThanAndNotEquivalent(Size other)
    {
        return IsLargerThanAndNotEquivalent(other, Tolerance.DefaultOffset);
    }

    public bool IsLargerThanOrEquivalent(Size other, Tolerance tolerance)
    {
        return Width.IsGreaterThanOrEquivalent(other.Width, tolerance) && Height.IsGreaterThanOrEquivalent(other.Height, tolerance);
    }

    public bool IsLargerThanAndNotEquivalent(Size other, Tolerance tolerance)
    {
        // Neither dimension may be smaller, and at least one must exceed the other beyond
        // tolerance. 10x5 beats 10x4, but not 10x5.
        return IsLargerThanOrEquivalent(other, tolerance)
            && (Width.IsGreaterThanAndNotEquivalent(other.Width, tolerance) || Height.IsGreaterThanAndNotEquivalent(other.Height, tolerance));
    }

    public override string ToString()
    {
        // Invariant and rounded to four decimals, so 1.23456 prints as "1.2346". The "WxH" form is
        // what TryParse reads back.
        return $"{Width.ToStringInvariant("0.####")}x{Height.ToStringInvariant("0.####")}";
    }

    public Size ShrinkToAspect(Aspect aspect)
    {
        Extent source = new Extent(this);
        Extent scaled = new Extent(aspect.Width, aspect.Height).FitWithinBounds(source, true);
        return scaled.Size;
    }

    public Size ScaleToArea(float area, out float scaleFactor)
    {
        // Calculate the current area
        float currentArea = Area;

        // Calculate the scaling factor
        scaleFactor = (float)Math.Sqrt(area / currentArea);

        // Calculate the new dimensions
        float scaledWidth = Width * scaleFactor;
        // No truncation here, unlike SizeI, so the target area is met up to float rounding.
        float scaledHeight = Height * scaleFactor;

        return new Size(scaledWidth, scaledHeight);
    }

    public Size RoundDown()
    {
        // Each dimension is floored separately, so 2.7x3.2 becomes 2x3.
        return new Size(Width.Floor(), Height.Floor());
    }

    public Vector ToVector()
    {
        return new Vector(Width, Height);
    }

    public Point ToPoint()
    {
        return new Point(Width, Height);
    }

    public SizeI ToSizeI()
    {
        return new SizeI(Width.ToInt32(), Height.ToInt32());
    }

    public static bool TryParse(string? s, out Size size)
    {
        // Parsing is invariant, unlike SizeI, so "1.5x2" works in any culture. "1.5 x 2" splits
        // into four parts and fails.
        var parts = s?.Split([' ', 'x']);
        if (parts != null 
            && parts.Length == 2 
            && float.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out float width) 
            && float.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out float height)
            && float.IsFinite(width) && width >= 0
            && float.IsFinite(height) && height >= 0)
        {
            size = new Size(width, height);
            return true;
        }
        size = default;
        return false;
    }

    /// <summary>
    /// Gets a value that represents a size with the largest possible values allowed for width and height.
    /// </summary>
    public static Size LargestValue { get; } = new Size(float.MaxValue, float.MaxValue);

    /// <summary>
    /// Gets a value that represents a size with the smallest possible values allowed for width and height.
    /// </summary>
    public static Size SmallestValue { get; } = new Size(0, 0);

    /// <summary>
    /// Represents an empty size with no width or height.
    /// </summary>
    public static Size Empty { get; } = new Size(0, 0);

    /// <summary>
    /// Device-independent units per inch, as WPF and print tickets measure (1/96 inch each).
    /// </summary>
    public const float Standard96DotsPerInch = 96f;

    /// <summary>
    /// Multiplies the width and height by the specified factor.
    /// </summary>
    /// <param name="s1">The sizeto multiply.</param>
    /// <param name="factor">The factor.</param>
    /// <returns>The resulting size.</returns>
    public static Size operator *(Size s1, float factor) => s1.IsEmpty ? Empty : new Size(s1.Width * factor, s1.Height * factor);

    /// <summary>
    /// Adds the width and height of one size to another as a combined total.
    /// </summary>
    /// <param name="s1">The first size.</param>
    /// <param name="s2">The second size.</param>
    /// <returns>The resulting size.</returns>
    public static Size operator +(Size s1, Size s2) => (s1.IsEmpty && s2.IsEmpty) ? Empty : new Size(s1.Width + s2.Width, s1.Height + s2.Height);

    /// <summary>
    /// Multiplies the width and height by the specified factor.
    /// </summary>
    /// <param name="factor">The factor.</param>
    /// <param name="s1">The size to multiply.</param>
    /// <returns>The resulting size.</returns>
    public static Size operator *(float factor, Size s1) => s1.IsEmpty ? Empty : new Size(s1.Width * factor, s1.Height * factor);

    /// <summary>
    /// Multiplies the width and height by the specified factor.
    /// </summary>
    /// <param name="s1">The size to multiply.</param>
    /// <param name="s2">The factor.</param>
    /// <returns>The resulting size.</returns>
    public static Size operator *(Size s1, Vector s2) => (s1.IsEmpty) ? Empty : new Size(s1.Width * s2.X, s1.Height * s2.Y);

    /// <summary>
    /// Only the width is multiplied by the ratio. 100x50 with ratio 2 gives 200x50.
    /// </summary>
    public static Size operator *(Size s1, Aspect a) => (s1.IsEmpty) ? Empty : new Size(s1.Width * a.Ratio, s1.Height);

    /// <summary>
    /// Multiplies the width and height by the values of the second the specified factor.
    /// </summary>
    /// <param name="s1">The size to multiply.</param>
    /// <param name="s2">The second size representing the factor.</param>
    /// <returns>The resulting size.</returns>
    public static Size operator *(Size s1, Size s2) => (s1.IsEmpty) ? Empty : new Size(s1.Width * s2.Width, s1.Height * s2.Height);

    /// <summary>
    /// Divides the specified dividend by the width and height of the specified size.
    /// </summary>
    /// <param name="dividend">The dividend.</param>
    /// <param name="s">The size setting the width and height for the divisor.</param>
    /// <returns>The resulting size.</returns>
    public static Size operator /(float dividend, Size s) => (s.IsEmpty) ? Empty : new Size(dividend / s.Width, dividend / s.Height);

    /// <summary>
    /// Divides the width and height of the specified size by the specified divisor.
    /// </summary>
    /// <param name="s1">The size to divide.</param>
    /// <param name="divisor">The divisor.</param>
    /// <returns>The resulting size.</returns>
    public static Size operator /(Size s1, float divisor) => (s1.IsEmpty) ? Empty : new Size(s1.Width / divisor, s1.Height / divisor);

    /// <summary>
    /// Divides the width and height of the specified size by the width and height of the divisor.
    /// </summary>
    /// <param name="s1">The size to divide.</param>
    /// <param name="s2">The divisor.</param>
    /// <returns>The resulting size.</returns>
    public static Size operator /(Size s1, Vector s2) => (s1.IsEmpty) ? Empty : new Size(s1.Width / s2.X, s1.Height / s2.Y);

    /// <summary>
    /// Divides the width and height of the specified size by the width and height of a second size.
    /// </summary>
    /// <param name="s1">The size to divide.</param>
    /// <param name="s2">The divisor.</param>
    /// <returns>The resulting size.</returns>
    public static Size operator /(Size s1, Size s2) => (s1.IsEmpty) ? Empty : new Size(s1.Width / s2.Width, s1.Height / s2.Height);

    public static explicit operator Vector(Size size) => size.ToVector();

    public static explicit operator Point(Size size) => size.ToPoint();

    /// <summary>
    /// default(Size) is 0x0, which is valid yet also empty.
    /// </summary>
    public bool IsValid => !Width.IsNanOrInfinity() && !Height.IsNanOrInfinity();
}
