namespace OblaRo.Spatial;

/// <summary>
/// A struct representing an integer width and height.
/// </summary>
public readonly struct SizeI : IEquivalence
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SizeI"/> struct.
    /// </summary>
    /// <param name="widthAndHeight">The value to use for both width and height.</param>
    public SizeI(int widthAndHeight) : this(widthAndHeight, widthAndHeight)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SizeI"/> struct.
    /// </summary>
    /// <param name="width">The width value.</param>
    /// <param name="height">The height value.</param>
    public SizeI(int width, int height)
    {
        Guard.IsNotNanOrInfinity(width);
        Guard.IsNotNanOrInfinity(height);
        // Every SizeI, operator results included, passes these checks, so a negative dimension
        // never reaches Width or Height from this constructor.
        Guard.IsNonNegative(width);
        Guard.IsNonNegative(height);

        Width = width;
        Height = height;
    }

    /// <summary>
    /// Gets the width.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Gets the height.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// Empty only when both dimensions are zero, so 0x5 is not empty here. Size differs: either
    /// dimension near zero makes it empty.
    /// </summary>
    public bool IsEmpty => LargestDimension == 0;

    /// <summary>
    /// Both factors widen to long before multiplying. LargestValue's area, about 4.6e18, would
    /// overflow int but fits in long.
    /// </summary>
    public long Area => (long)Width * (long)Height;

    /// <summary>
    /// Gets the largest dimension between the width and height.
    /// </summary>
    public int LargestDimension => Math.Max(Width, Height);

    /// <summary>
    /// Gets the smallest dimension between the width and height.
    /// </summary>
    public int SmallestDimension => Math.Min(Width, Height);

    /// <summary>
    /// Goes through the float Size, so dimensions above 2^24 lose precision in the aspect.
    /// </summary>
    public Aspect Aspect => new Aspect(ToSize());

    /// <summary>
    /// Returns a new <see cref="SizeI"/> with the width and height swapped.
    /// </summary>
    /// <returns>The resulting <see cref="SizeI"/>.</returns>
    public SizeI Transpose() => new SizeI(Height, Width);

    /// <summary>
    /// Transforms the size using the specified <see cref="ITransform"/>.
    /// </summary>
    /// <param name="matrix">The transform matrix.</param>
    /// <returns>The transformed size.</returns>
    [Pure]
    public SizeI Transform(ITransform matrix) => matrix.Transform(ToSize()).ToSizeI();

    /// <inheritdoc />
    public override string ToString() => $"{Width}x{Height}";

    /// <summary>
    /// N0 uses the current culture's group separator, unlike ToString. 1920x1080 prints as
    /// {1,920x1,080} in an English culture.
    /// </summary>
    [Pure]
    public string ToStringDiagnostic() => IsEmpty ? $"{{Empty {GetType().Name}}}" : $"{{{Width:N0}x{Height:N0}}}";

    /// <inheritdoc />
    public bool IsEquivalent(object? other) => IsEquivalent(other, Tolerance.None);

    /// <inheritdoc />
    public bool IsEquivalent(object? other, Tolerance tolerance)
    {
        return other is SizeI size
            && Width.IsEquivalent(size.Width, tolerance)
            && Height.IsEquivalent(size.Height, tolerance);
    }

    /// <summary>
    /// Determines whether this instance is larger than or equal the specified size to check.
    /// </summary>
    /// <param name="other">The size to check.</param>
    /// <returns>
    /// <c>true</c> if this instance is larger or equal to the specified size to check; otherwise, <c>false</c>.
    /// </returns>
    public bool IsLargerThanOrEqual(SizeI other)
    {
        // Both dimensions must pass, so 10x5 and 5x10 are neither larger nor smaller than each
        // other. The same holds for the comparisons below.
        return Width >= other.Width && Height >= other.Height;
    }

    /// <summary>
    /// Determines whether this instance is larger than the specified size to check.
    /// </summary>
    /// <param name="other">The size to check.</param>
    /// <returns>
    /// <c>true</c> if this instance is larger than the specified size to check; otherwise, <c>false</c>.
    /// </returns>
    public bool IsLargerThan(SizeI other)
    {
        return Width > other.Width && Height > other.Height;
    }

    /// <summary>
    /// Determines whether this instance is smaller than or equal the specified size to check.
    /// </summary>
    /// <param name="other">The size to check.</param>
    /// <returns>
    /// <c>true</c> if this instance is smaller than or equal the specified size to check; otherwise, <c>false</c>.
    /// </returns>
    public bool IsSmallerThanOrEqual(SizeI other)
    {
        return Width <= other.Width && Height <= other.Height;
    }

    /// <summary>
    /// Determines whether this instance is smaller than the specified size to check.
    /// </summary>
    /// <param name="other">The size to check.</param>
    /// <returns>
    /// <c>true</c> if this instance is smaller than the specified size to check; otherwise, <c>false</c>.
    /// </returns>
    public bool IsSmallerThan(SizeI other)
    {
        return Width < other.Width && Height < other.Height;
    }

    /// <summary>
    /// Scales the width and height to meet a target area while maintaining the aspect ratio.
    /// </summary>
    /// <param name="area">The target area.</param>
    /// <param name="scaleFactor">The scale factor determined to scale both the width and height.</param>
    /// <returns>The resulting scaled width and height.</returns>
    public SizeI ScaleToArea(float area, out float scaleFactor)
    {
        // Calculate the current area
        long currentArea = Area;

        // Calculate the scaling factor
        scaleFactor = (float)Math.Sqrt(area / currentArea);

        // Calculate the new dimensions
        int scaledWidth = (int)(Width * scaleFactor);
        // Both casts truncate toward zero, so the result can fall short of the target area. 3x4
        // scaled to 24 gives factor about 1.414 and 4x5, area 20.
        int scaledHeight = (int)(Height * scaleFactor);

        return new SizeI(scaledWidth, scaledHeight);
    }

    /// <summary>
    /// Parses a string representation of the size.
    /// </summary>
    /// <param name="s">The string to parse.</param>
    /// <param name="size">The resulting size.</param>
    /// <returns><c>true</c> if the string was successfully parsed.</returns>
    public static bool TryParse(string? s, out SizeI size)
    {
        // Separators are a single space or 'x', as in "1920x1080" or "1920 1080". "1920 x 1080"
        // yields four parts and fails. int.TryParse uses the current culture.
        var parts = s?.Split([' ', 'x']);
        if (parts != null 
            && parts.Length == 2 
            && int.TryParse(parts[0], out int width) 
            && int.TryParse(parts[1], out int height)
            && width >= 0 && height >= 0)
        {
            size = new SizeI(width, height);
            return true;
        }
        // On failure the size is 0x0, equal to Empty.
        size = default;
        return false;
    }

    /// <summary>
    /// Converts this size to an equivalent <see cref="Size"/> with the same values.
    /// </summary>
    public Size ToSize() => new Size(Width, Height);

    /// <summary>
    /// Converts this size to an equivalent <see cref="Vector"/> with the same values.
    /// </summary>
    public Vector ToVector() => new Vector(Width, Height);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is SizeI size && size.Width == Width && size.Height == Height;

    /// <inheritdoc />
    public override int GetHashCode() => Width + Height + (Width * Height);

    /// <summary>
    /// Gets a value that represents a size with the largest possible values allowed for width and height.
    /// </summary>
    public static SizeI LargestValue { get; } = new SizeI(int.MaxValue, int.MaxValue);

    /// <summary>
    /// Gets a value that represents a size with the smallest possible values allowed for width and height.
    /// </summary>
    public static SizeI SmallestValue { get; } = new SizeI(0, 0);

    /// <summary>
    /// Represents an empty size with no width or height.
    /// </summary>
    public static SizeI Empty { get; } = new SizeI(0, 0);

    /// <summary>
    /// Multiplies the width and height by the specified factor.
    /// </summary>
    /// <param name="s1">The sizeto multiply.</param>
    /// <param name="factor">The factor.</param>
    /// <returns>The resulting size.</returns>
    public static SizeI operator *(SizeI s1, float factor) => s1.IsEmpty ? Empty : new SizeI((s1.Width * factor).ToInt32(), (s1.Height * factor).ToInt32());

    /// <summary>
    /// Adds the width and height of one size to another as a combined total.
    /// </summary>
    /// <param name="s1">The first size.</param>
    /// <param name="s2">The second size.</param>
    /// <returns>The resulting size.</returns>
    public static SizeI operator +(SizeI s1, SizeI s2) => (s1.IsEmpty && s2.IsEmpty) ? Empty : new SizeI(s1.Width + s2.Width, s1.Height + s2.Height);

    /// <summary>
    /// Multiplies the width and height by the specified factor.
    /// </summary>
    /// <param name="factor">The factor.</param>
    /// <param name="s1">The size to multiply.</param>
    /// <returns>The resulting size.</returns>
    public static SizeI operator *(float factor, SizeI s1) => s1.IsEmpty ? Empty : new SizeI((s1.Width * factor).ToInt32(), (s1.Height * factor).ToInt32());

    /// <summary>
    /// Multiplies the width and height by the values of the second the specified factor.
    /// </summary>
    /// <param name="s1">The size to multiply.</param>
    /// <param name="s2">The second size representing the factor.</param>
    /// <returns>The resulting size.</returns>
    public static SizeI operator *(SizeI s1, SizeI s2) => (s1.IsEmpty) ? Empty : new SizeI(s1.Width * s2.Width, s1.Height * s2.Height);

    /// <summary>
    /// Divides the specified dividend by the width and height of the specified size.
    /// </summary>
    /// <param name="dividend">The dividend.</param>
    /// <param name="s">The size setting the width and height for the divisor.</param>
    /// <returns>The resulting size.</returns>
    public static SizeI operator /(float dividend, SizeI s) => (s.SmallestDimension == 0) ? Empty : new SizeI((dividend / s.Width).ToInt32(), (dividend / s.Height).ToInt32());

    /// <summary>
    /// Divides the width and height of the specified size by the specified divisor.
    /// </summary>
    /// <param name="s1">The size to divide.</param>
    /// <param name="divisor">The divisor.</param>
    /// <returns>The resulting size.</returns>
    public static SizeI operator /(SizeI s1, float divisor) => (s1.IsEmpty) ? Empty : new SizeI((s1.Width / divisor).ToInt32(), (s1.Height / divisor).ToInt32());

    /// <summary>
    /// Both operators compare exactly, matching Equals.
    /// </summary>
    public static bool operator ==(SizeI x, SizeI y) => x.Width == y.Width && x.Height == y.Height;
    public static bool operator !=(SizeI x, SizeI y) => x.Width != y.Width || x.Height != y.Height;
}
