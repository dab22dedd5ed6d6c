/*
 * Models an aspect ratio as a pair of non-negative sides plus their quotient, with the default
 * value standing for an empty, "Full" aspect. The constructors take absolute values, collapse
 * equal sides to 1:1 and floor each side at the default tolerance offset before dividing, so Ratio
 * is Width / Height. Equality, ordering and hashing all go through Ratio alone, with empty ordered
 * first, while IsEquivalent compares ratios within a tolerance. Named presets feed the caption
 * lookups, which map ratios near a preset to small whole numbers, and TryParse reads back the
 * "w:h", plain-ratio and "Full" forms that ToString writes.
 */
using System.Globalization;
using OblaRo.Extensions;

namespace OblaRo.Spatial;

public readonly struct Aspect : IEquatable<Aspect>, IEquivalence, IComparable, IComparable<Aspect>
{
    /// <summary>
    /// Takes the size's Width and Height as the two sides, so a 1920 by 1080 size keeps 1920 and
    /// 1080, with the same Ratio as 16:9.
    /// </summary>
    public Aspect(Size size) : this(size.Width, size.Height)
    {
    }

    /// <summary>
    /// A single ratio becomes ratio:1, so 1.85f gives Width 1.85 and Height 1.
    /// </summary>
    public Aspect(float ratio) : this(ratio, 1)
    {
    }

    public Aspect(float horizontalDimension, float verticalDimension)
    {
        Guard.IsNotNanOrInfinity(horizontalDimension);
        Guard.IsNotNanOrInfinity(verticalDimension);

        // Signs are dropped, so (-4, 3) and (4, -3) both give 4:3.
        horizontalDimension = Math.Abs(horizontalDimension);
        verticalDimension = Math.Abs(verticalDimension);

        // Set before either branch so that every constructed value, even 1:1, is non-empty; only
        // default(Aspect) leaves it false.
        _isNotEmpty = true;

        // Sides that the float IsEquivalent extension treats as equal collapse to 1:1, so new
        // Aspect(5, 5) stores Width 1 and Height 1, and new Aspect(0, 0) also becomes a non-empty
        // square.
        if (horizontalDimension.IsEquivalent(verticalDimension))
        {
            Height = 1;
            Width = 1;
            Ratio = 1;
            return;
        }

        // Flooring at the default tolerance offset keeps Height above zero, so the division below
        // never divides by zero; new Aspect(4, 0) keeps Width 4 and a Height equal to that offset.
        Height = Math.Max(Tolerance.DefaultOffset.Value, verticalDimension);
        Width = Math.Max(Tolerance.DefaultOffset.Value, horizontalDimension);
        Ratio = Width / Height;
    }

    public static Aspect Empty => default;

    /// <summary>
    /// Each preset is a computed property that builds a new value on every read; the sides are kept
    /// as written, so Ratio16x9 has Width 16 and Height 9 rather than 1.778 and 1.
    /// </summary>
    public static Aspect Ratio1x1 => new(1.0f, 1);
    public static Aspect Ratio10x16 => new(10.0f, 16);
    public static Aspect Ratio2x3 => new(2.0f, 3.0f);
    public static Aspect Ratio3x2 => new(3.0f, 2.0f);
    public static Aspect Ratio3x4 => new(3.0f, 4.0f);
    public static Aspect Ratio4x3 => new(4.0f, 3.0f);
    public static Aspect Ratio4x5 => new(4.0f, 5);
    public static Aspect Ratio5x3 => new(5, 3);
    public static Aspect Ratio5x4 => new(5.0f, 4.0f);
    public static Aspect Ratio9x16 => new(9.0f, 16);
    public static Aspect Ratio16x9 => new(16.0f, 9);
    public static Aspect Ratio16x10 => new(16.0f, 10.0f);
    public static Aspect Ratio17x9 => new(17, 9);
    public static Aspect Ratio21x9 => new(21, 9);

    public static Aspect LegalPortrait => new(8.5f, 14.0f);
    public static Aspect LegalLandscape => new(14.0f, 8.5f);

    public static Aspect LetterPortrait => new(8.5f, 11);
    public static Aspect LetterLandscape => new(11, 8.5f);

    public static Aspect TabloidPortrait => new(11, 17);
    public static Aspect TabloidLandscape => new(17, 11);

    /// <summary>Anamorphic ratio 2.39:1</summary>
    public static Aspect Anamorphic => new(2.39f, 1);

    /// <summary>Cinema 1.85:1, this is the ratio used by movies.</summary>
    public static Aspect Cinema => new(1.85f, 1);

    /// <summary>12:1 panoramic.</summary>
    public static Aspect CircleVision360 => new(12.0f, 1f);

    /// <summary>Golden Rectangle, 1.618.</summary>
    public static Aspect Golden => new(1.618f, 1.0f);

    /// <summary>IMAX (1.43:1) standard, dimensions of 70 mm film stock.</summary>
    public static Aspect Imax => new(1.43f, 1f);

    /// <summary>Movietone, a rare short-lived cinema aspect ratio, 19:16.</summary>
    public static Aspect Movietone => new(19.0f, 16);

    /// <summary>Polyvision rarely used ratio 4:1.</summary>
    public static Aspect Polyvision => new(4, 1f);

    /// <summary>The 1:1 aspect ratio, or square.</summary>
    public static Aspect Square => Ratio1x1;

    /// <summary>Traditional TV aspect ratio 4:3.</summary>
    public static Aspect Standard => Ratio4x3;

    /// <summary>SuperUltraWide screens, 3.6:1.</summary>
    public static Aspect SuperUltraWide => new(3.6f, 1);

    /// <summary>Ultra Panavision 70, 2.76:1, this is the ratio used by movies.</summary>
    public static Aspect UltraPanavision70 => new(2.76f, 1);

    /// <summary>Ultrawide is an wide aspect ratio 21:9, 9.333:4</summary>
    public static Aspect Ultrawide => Ratio21x9;

    /// <summary>Univisium ratio 2:1</summary>
    public static Aspect Univisium => new(2, 1f);

    /// <summary>Widescreen television aspect ratio 16:9, 1.77778:1.</summary>
    public static Aspect Widescreen => Ratio16x9;

    /// <summary>
    /// Stored as "not empty" so that default(Aspect), whose fields are all false or zero, is the
    /// empty value.
    /// </summary>
    private readonly bool _isNotEmpty;

    /// <summary>
    /// Equal sides count as portrait, and so does the empty value, whose Width and Height are both
    /// 0.
    /// </summary>
    public bool IsPortrait => Width <= Height;

    public bool IsLandscape => Width > Height;

    public bool IsEmpty => !_isNotEmpty;

    public float Ratio { get; }

    public float Width { get; }

    public float Height { get; }

    public string Name => !IsEmpty ? WidthCaption + " x " + HeightCaption : "Full";

    public string WidthCaption => GetWidthCaption();

    public string HeightCaption => GetHeightCaption();

    /// <summary>
    /// Transposes the aspect ratio by swapping horizontal and vertical dimensions.
    /// </summary>
    public Aspect Transpose() => new Aspect(Height, Width);

    /// <summary>
    /// Hashes Ratio only, matching Equals, so 32:18 and 16:9 share a hash; every empty value hashes
    /// the same.
    /// </summary>
    public override int GetHashCode() => !IsEmpty ? Ratio.GetHashCode() * 157609 : 0.GetHashCode();

    /// <summary>
    /// Empty sorts before any non-empty aspect; otherwise wider ratios sort later, so 4:3 (1.333)
    /// precedes 16:9 (1.778).
    /// </summary>
    public int CompareTo(Aspect other)
    {
        if (IsEmpty && other.IsEmpty)
        {
            return 0;
        }

        if (!IsEmpty && other.IsEmpty)
        {
            return 1;
        }

        if (IsEmpty && !other.IsEmpty)
        {
            return -1;
        }

        return Comparer<float>.Default.Compare(Ratio, other.Ratio);
    }

    public override string ToString()
    {
        if (IsEmpty)
        {
            return "Full";
        }

        var tolerance = Tolerance.Offset(0.001f);
        // Each side prints as an integer when it is within 0.001 of its rounded value, otherwise
        // as its full float text; 16:9 prints "16:9" and LetterPortrait prints "8.5:11".
        var rw = Width.Round();
        var rh = Height.Round();
        var ws = tolerance.AreWithinTolerance(Width, rw) ? rw.ToInt32().ToString("D0") : Width.ToStringInvariant();
        var hs = tolerance.AreWithinTolerance(Height, rh) ? rh.ToInt32().ToString("D0") : Height.ToStringInvariant();

        return ws + ":" + hs;
    }

    /// <summary>
    /// Converts the ratio to the corresponding height size.
    /// </summary>
    /// <param name="height">Value to use for height of the aspect</param>
    public Size ToSize(float height)
    {
        // Width is the ratio times the given height, so 16:9 with height 90 gives a 160 by 90
        // size.
        return new Size(Ratio * height, height);
    }

    /// <summary>
    /// Compares Ratio exactly through CompareTo, so 6:4 equals 3:2 even though their stored Width
    /// and Height differ.
    /// </summary>
    public bool Equals(Aspect other) => CompareTo(other) == 0;

    public int CompareTo(object? obj) => obj is Aspect aspect ? CompareTo(aspect) : 1;

    public static int Compare(Aspect left, Aspect right)
    {
        return left.CompareTo(right);
    }

    public override bool Equals(object? obj)
    {
        return obj is Aspect aspect && Equals(aspect);
    }

    bool IEquivalence.IsEquivalent(object? other) => other is Aspect aspect && IsEquivalent(aspect);

    bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance) => other is Aspect aspect && IsEquivalent(aspect, tolerance);

    public bool IsEquivalent(Aspect other) => IsEquivalent(other, Tolerance.Offset(0.01f));

    public bool IsEquivalent(Aspect other, Tolerance tolerance)
    {
        // Two empty values match each other, since both ratios are 0, but an empty value never
        // matches a non-empty one.
        return IsEmpty == other.IsEmpty && Ratio.IsEquivalent(other.Ratio, tolerance);
    }

    public static bool TryParse(string? input, out Aspect aspect)
    {
        aspect = default;

        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // "Full" in any letter case succeeds with the default, empty aspect, reading back what
        // ToString and Name write for it.
        if (string.Compare(input, "Full", StringComparison.OrdinalIgnoreCase) == 0)
        {
            return true;
        }

        // The colon form needs exactly two parts, both finite numbers read in invariant culture
        // with NumberStyles.Any; "16:9" parses and "1:2:3" fails.
        if (input.Contains(":"))
        {
            var splits = input.Split(':');

            if (splits.Length != 2)
            {
                return false;
            }

            if (float.TryParse(splits[0], NumberStyles.Any, CultureInfo.InvariantCulture, out float w) &&
                float.TryParse(splits[1], NumberStyles.Any, CultureInfo.InvariantCulture, out float h) &&
                float.IsFinite(w) && float.IsFinite(h))
            {
                aspect = new Aspect(w, h);
                return true;
            }

            return false;
        }

        // Without a colon the text is a single ratio, so "1.5" yields 1.5:1.
        if (float.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out float ratio) && float.IsFinite(ratio))
        {
            aspect = new Aspect(ratio);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Captions come from matching Ratio against presets within 0.01, not from the stored sides, so
    /// an aspect built as 6:4 gets width caption "3" and Name "3 x 2" while ToString gives "6:4".
    /// </summary>
    private string GetWidthCaption()
    {
        if (IsEmpty)
        {
            return "Full";
        }

        if (IsEquivalent(Ratio2x3))
        {
            return "2";
        }

        if (IsEquivalent(Ratio3x2) || IsEquivalent(Ratio3x4))
        {
            return "3";
        }

        if (IsEquivalent(Ratio4x3) || IsEquivalent(Ratio4x5))
        {
            return "4";
        }

        if (IsEquivalent(Ratio5x4))
        {
            return "5";
        }

        if (IsEquivalent(Ratio9x16))
        {
            return "9";
        }

        if (IsEquivalent(Ratio10x16))
        {
            return "10";
        }

        if (IsEquivalent(Ratio16x9) || IsEquivalent(Ratio16x10))
        {
            return "16";
        }

        // Unmatched ratios fall back to Width with up to three decimals in the current culture, so
        // LetterPortrait, whose ratio is about 0.773, shows "8.5".
        return $"{Width:0.###}";
    }

    /// <summary>
    /// Mirrors GetWidthCaption so each preset yields its own pair of numbers; 16:10 gives "16" from
    /// one and "10" from the other.
    /// </summary>
    private string GetHeightCaption()
    {
        if (IsEmpty)
        {
            return "Full";
        }

        if (IsEquivalent(Ratio3x2))
        {
            return "2";
        }

        if (IsEquivalent(Ratio4x3) || IsEquivalent(Ratio2x3))
        {
            return "3";
        }

        if (IsEquivalent(Ratio3x4) || IsEquivalent(Ratio5x4))
        {
            return "4";
        }

        if (IsEquivalent(Ratio4x5))
        {
            return "5";
        }

        if (IsEquivalent(Ratio16x9))
        {
            return "9";
        }

        if (IsEquivalent(Ratio16x10))
        {
            return "10";
        }

        if (IsEquivalent(Ratio9x16) || IsEquivalent(Ratio10x16))
        {
            return "16";
        }

        return $"{Height:0.###}";
    }

    public static bool operator ==(Aspect left, Aspect right) => left.Equals(right);

    public static bool operator !=(Aspect left, Aspect right) => !(left == right);

    public static bool operator <(Aspect left, Aspect right) => Compare(left, right) < 0;

    public static bool operator >(Aspect left, Aspect right) => Compare(left, right) > 0;

    public static bool operator <=(Aspect left, Aspect right) => Compare(left, right) <= 0;

    public static bool operator >=(Aspect left, Aspect right) => Compare(left, right) >= 0;

    /// <summary>
    /// Dividing a number by an aspect inverts it: 2 / (4:3) gives sides 0.5 and about 0.667, so the
    /// ratio becomes 0.75.
    /// </summary>
    public static Aspect operator /(float left, Aspect right) => new(left / right.Width, left / right.Height);

    /// <summary>
    /// Dividing both sides by the same divisor leaves Ratio unchanged; the guard checks the divisor
    /// against 0 first.
    /// </summary>
    public static Aspect operator /(Aspect left, float right)
    {
        Guard.AreNotEqual(right, 0);
        return new Aspect(left.Width / right, left.Height / right);
    }

    /// <summary>
    /// Scaling by a number keeps the ratio, except that a factor of 0 gives two equal zero sides,
    /// which the constructor turns into 1:1.
    /// </summary>
    public static Aspect operator *(float left, Aspect right) => new(left * right.Width, left * right.Height);

    public static Aspect operator *(Aspect left, float right) => new(left.Width * right, left.Height * right);

    /// <summary>
    /// Sides multiply pairwise, so 16:9 times 4:3 is 64:27.
    /// </summary>
    public static Aspect operator *(Aspect left, Aspect right) => new(left.Width * right.Width, left.Height * right.Height);

    /// <summary>
    /// The conversions carry the stored sides rather than the ratio, so 16:9 becomes (16, 9) and
    /// the empty value becomes (0, 0).
    /// </summary>
    public static explicit operator Vector(Aspect aspect) => new(aspect.Width, aspect.Height);

    public static explicit operator Size(Aspect aspect) => new(aspect.Width, aspect.Height);
}
