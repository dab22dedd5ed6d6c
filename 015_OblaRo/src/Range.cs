/*
 * Value types for ranges that include both of their ends. They are a pair of integer points with
 * precomputed bounds, a string range ordered by string.CompareTo, an integer range with an
 * inclusive length and colon-separated parsing, and a float range compared within a tolerance.
 * Each constructor other than the point pair's rejects an end that comes before its begin. The
 * default value, Empty, is told apart by a flag that only the constructors set. Adding or
 * multiplying by a scalar builds a new range through the same constructor.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using OblaRo.Spatial;

namespace OblaRo;

public readonly struct PointRangeI(PointI begin, PointI end)
{
    public PointRangeI(int beginX, int beginY, int endX, int endY)
        : this(new(beginX, beginY), new(endX, endY)) { }

    /// <summary>
    /// Bounds are computed once at construction, so Begin and End keep the order given while Min
    /// and Max are sorted. Example: (5, 1) to (2, 4) gives MinX 2, MaxX 5, MinY 1 and MaxY 4.
    /// </summary>
    public int MaxX { get; } = Math.Max(begin.X, end.X);

    public int MaxY { get; } = Math.Max(begin.Y, end.Y);

    public int MinX { get; } = Math.Min(begin.X, end.X);

    public int MinY { get; } = Math.Min(begin.Y, end.Y);

    public PointI Begin { get; } = begin;

    public PointI End { get; } = end;
}

public readonly struct StringRange : IEquatable<StringRange>
{
    public static StringRange Empty { get; } = new();

    private readonly bool _isNotEmpty;

    public StringRange(string beginAndEnd)
        : this(beginAndEnd, beginAndEnd) { }

    public StringRange(string begin, string end)
    {
        Begin = string.Empty;
        End = string.Empty;

        // string.CompareTo compares by the current culture, so the allowed order of begin and end
        // can depend on the culture the code runs under. Contains uses the same comparison.
        if (begin.CompareTo(end) > 0)
            Guard.Throw(new ArgumentOutOfRangeException(nameof(end), "End of range must fall on or after the beginning."));

        Begin = begin;
        End = end;

        _isNotEmpty = true;
    }

    public bool IsEmpty => !_isNotEmpty;

    public bool IsSingleValue => Begin == End;

    public string Begin { get; }

    public string End { get; }

    public override string ToString()
    {
        if (!IsEmpty)
            return Begin + ", " + End;
        else
            return "{Empty Range}";
    }

    public override int GetHashCode()
        => HashCode.Combine(Begin, End);

    public override bool Equals(object? obj)
    {
        if (obj is StringRange)
            return ((StringRange)obj).Equals(this);

        return false;
    }

    public bool Equals(StringRange other)
        => Begin == other.Begin && End == other.End;

    /// <summary>
    /// Both ends are inclusive, and Empty contains nothing. Example: ("b", "d") contains "c" and
    /// "d".
    /// </summary>
    public bool Contains(string value)
        => !IsEmpty && Begin.CompareTo(value) <= 0 && End.CompareTo(value) >= 0;

    public static bool operator ==(StringRange r1, StringRange r2) => r1.Equals(r2);

    public static bool operator !=(StringRange r1, StringRange r2) => !r1.Equals(r2);
}

public readonly struct RangeI : IEquatable<RangeI>, IParsable<RangeI>
{
    public static RangeI Empty { get; } = new();

    private readonly bool _isNotEmpty;
    /// <summary>
    /// End is stored as an offset from 1, so End returns the end given to the constructor. For
    /// Empty, End reads 1 while Begin is 0.
    /// </summary>
    private const int _endOrigin = 1;
    private readonly int _endOffset;

    public RangeI(int beginAndEnd)
        : this(beginAndEnd, beginAndEnd) { }

    public RangeI(int begin, int endInclusive)
    {
        if (begin > endInclusive)
            Guard.Throw(new ArgumentOutOfRangeException(nameof(endInclusive), "End of range must fall on or after the beginning."));

        Begin = begin;
        _endOffset = endInclusive - 1;

        _isNotEmpty = true;
    }

    public bool IsEmpty => !_isNotEmpty;

    public int Begin { get; }

    public int End => _endOrigin + _endOffset;

    /// <summary>
    /// Counts both ends: (3, 7) has a Length of 5.
    /// </summary>
    public int Length => End - Begin + 1;

    public override string ToString()
    {
        if (!IsEmpty)
            return $"{Begin}, {End}";
        else
            return "{Empty Range}";
    }

    /// <summary>
    /// Example: (3, 7) hashes to (3 + 7) * 5 = 50. Empty always gives -1.
    /// </summary>
    public override int GetHashCode()
    {
        if (!IsEmpty)
            return (Begin + End) * Length;
        else
            return -1;
    }

    public override bool Equals(object? obj)
    {
        if (obj is RangeI)
            return ((RangeI)obj).Equals(this);

        return false;
    }

    public static bool TryParse(string? s, out RangeI result)
        => ParsableHelper.TryParse(s, out result);

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out RangeI result)
        => ParsableHelper.TryParse(s, provider, out result);

    /// <summary>
    /// Expects exactly two parts split on ':'; for example, "3:7" gives (3, 7). Each part is
    /// trimmed and read with NumberStyles.Any, under the invariant culture when no provider is
    /// given. A begin above the end reaches the constructor's check. Its
    /// ArgumentOutOfRangeException is an ArgumentException, which ParsableHelper.TryParse catches
    /// if it is thrown.
    /// </summary>
    public static RangeI Parse(string? s, IFormatProvider? provider)
    {
        if (s is null)
            throw new ArgumentNullException(nameof(s), "Cannot parse a null string.");

        var parts = s.Split(':');
        if (parts.Length != 2)
            throw new FormatException("Invalid format for RangeI. Expected format: 'begin,end'.");

        provider ??= CultureInfo.InvariantCulture;

        int begin = int.Parse(parts[0].Trim(), NumberStyles.Any, provider);
        int end = int.Parse(parts[1].Trim(), NumberStyles.Any, provider);

        return new RangeI(begin, end);
    }

    /// <summary>
    /// The empty flags are compared too, so a range equals Empty only if it is Empty itself.
    /// </summary>
    public bool Equals(RangeI other)
        => (IsEmpty == other.IsEmpty
            && Begin == other.Begin
            && End == other.End);

    public bool Contains(int value)
        => (Begin <= value && End >= value);

    /// <summary>
    /// A negative scalar reverses the order: (2, 5) * -1 gives (-2, -5), which the constructor
    /// rejects.
    /// </summary>
    public static RangeI Multiply(RangeI r, int scalar) => new(r.Begin * scalar, r.End * scalar);

    public static RangeI Add(RangeI r, int scalar) => new(r.Begin + scalar, r.End + scalar);

    public static RangeI operator *(RangeI r1, int scalar) => Multiply(r1, scalar);

    public static RangeI operator +(RangeI r1, int scalar) => Add(r1, scalar);

    public static RangeI operator -(RangeI r1, int scalar) => Add(r1, -scalar);

    public static bool operator ==(RangeI r1, RangeI r2) => r1.Equals(r2);

    public static bool operator !=(RangeI r1, RangeI r2) => !r1.Equals(r2);
}

public readonly struct Range : IEquivalence
{
    public static Range Empty { get; } = new();

    private readonly bool _isNotEmpty;
    private const float _endOrigin = 1;
    private readonly float _endOffset;

    public Range(float begin, float end)
    {
        if (begin > end)
            Guard.Throw(new ArgumentOutOfRangeException(nameof(end), "End of range must fall on or after the beginning."));

        Begin = begin;
        _endOffset = end - 1;

        _isNotEmpty = true;
    }

    public bool IsEmpty => !_isNotEmpty;

    public float Begin { get; }

    public float End => _endOrigin + _endOffset;

    /// <summary>
    /// Unlike in RangeI, Length is the plain difference: (0.5, 2) has a Length of 1.5.
    /// </summary>
    public float Length => End - Begin;

    public override string ToString()
    {
        if (!IsEmpty)
            return Begin.ToStringInvariant() + ", " + End.ToStringInvariant();
        else
            return "{Empty Range}";
    }

    /// <summary>
    /// Splits on a comma rather than the colon that RangeI.Parse uses, and reads both numbers under
    /// the invariant culture. An empty, malformed or reversed input returns false with parsed left
    /// as default. Example: "0.5, 2" gives (0.5, 2).
    /// </summary>
    public static bool TryParse(string tolerance, out Range parsed)
    {
        parsed = default;

        if (string.IsNullOrWhiteSpace(tolerance))
            return false;

        var parts = tolerance.Split(',');
        if (parts.Length != 2)
            return false;

        if (!float.TryParse(parts[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out float begin))
            return false;

        if (!float.TryParse(parts[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out float end))
            return false;

        // A parsed begin above end returns false.
        if (begin > end)
            return false;

        parsed = new Range(begin, end);
        return true;
    }

    /// <summary>
    /// Touching ends count as an overlap, since both tests allow equivalence: (0, 1) overlaps (1,
    /// 2).
    /// </summary>
    public bool Overlaps(Range other)
        => other.Begin.IsLessThanOrEquivalent(End)
        && other.End.IsGreaterThanOrEquivalent(Begin);

    public bool Contains(float value)
        => Begin.IsLessThanOrEquivalent(value)
        && End.IsGreaterThanOrEquivalent(value);

    public bool Contains(Range value)
        => Begin.IsLessThanOrEquivalent(value.Begin)
        && End.IsGreaterThanOrEquivalent(value.End);

    bool IEquivalence.IsEquivalent(object? other)
    {
        if (other is Range r)
            return IsEquivalent(r);

        return false;
    }

    bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is Range r)
            return IsEquivalent(r, tolerance);

        return false;
    }

    /// <summary>
    /// Both ends must match within the tolerance. Without one, an offset of 0.001 is used.
    /// </summary>
    public bool IsEquivalent(Range other) => IsEquivalent(other, Tolerance.Offset(0.001f));

    public bool IsEquivalent(Range other, Tolerance tolerance)
        => Begin.IsEquivalent(other.Begin, tolerance)
        && End.IsEquivalent(other.End, tolerance);

    public static Range Multiply(Range r, float scalar) => new(r.Begin * scalar, r.End * scalar);

    public static Range Add(Range r, float scalar) => new(r.Begin + scalar, r.End + scalar);

    public static Range operator *(Range r1, float scalar) => Multiply(r1, scalar);

    public static Range operator +(Range r1, float scalar) => Add(r1, scalar);

    public static Range operator -(Range r1, float scalar) => Add(r1, -scalar);
}
