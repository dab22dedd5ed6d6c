using System.Globalization;

namespace OblaRo;

/// <summary>
/// A span of time from Begin to End, both included. default and Empty are empty; every
/// constructed range is not, even one of zero duration.
/// </summary>
public readonly struct TimeRange : IEquatable<TimeRange>, IEquivalence
{
    public static TimeRange Empty { get; } = new();

    private readonly bool _isNotEmpty;

    /// <summary>
    /// A range from zero to <paramref name="duration"/>.
    /// </summary>
    public TimeRange(TimeSpan duration)
        : this(TimeSpan.Zero, duration) { }

    public TimeRange(TimeSpan begin, TimeSpan end)
    {
        if (begin > end)
            Guard.Throw(new ArgumentOutOfRangeException(nameof(end), "End of range must fall on or after the beginning."));

        Begin = begin;
        End = end;
        _isNotEmpty = true;
    }

    public bool IsEmpty => !_isNotEmpty;

    public TimeSpan Begin { get; }

    public TimeSpan End { get; }

    public TimeSpan Duration => End - Begin;

    public TimeSpan Middle => Begin + Duration / 2;

    /// <summary>
    /// Whether the range begins before zero, which no media time can.
    /// </summary>
    public bool IsInvalid => Begin < TimeSpan.Zero;

    public bool Contains(TimeSpan value) => Begin <= value && value <= End;

    public bool Overlaps(TimeRange other) => other.Begin <= End && other.End >= Begin;

    /// <summary>
    /// The same range moved by <paramref name="offset"/>; an empty range stays empty.
    /// </summary>
    public TimeRange Offset(TimeSpan offset) => IsEmpty ? this : new(Begin + offset, End + offset);

    /// <summary>
    /// Both ends within the default 4 ms of TimeSpan equivalence.
    /// </summary>
    public bool IsEquivalent(TimeRange other)
        => IsEmpty == other.IsEmpty && Begin.IsEquivalent(other.Begin) && End.IsEquivalent(other.End);

    public bool IsEquivalent(TimeRange other, Tolerance tolerance)
        => IsEmpty == other.IsEmpty && Begin.IsEquivalent(other.Begin, tolerance) && End.IsEquivalent(other.End, tolerance);

    bool IEquivalence.IsEquivalent(object? other) => other is TimeRange r && IsEquivalent(r);

    bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance) => other is TimeRange r && IsEquivalent(r, tolerance);

    public bool Equals(TimeRange other)
        => IsEmpty == other.IsEmpty && Begin == other.Begin && End == other.End;

    public override bool Equals(object? obj) => obj is TimeRange r && Equals(r);

    public override int GetHashCode() => HashCode.Combine(IsEmpty, Begin, End);

    public static bool operator ==(TimeRange r1, TimeRange r2) => r1.Equals(r2);

    public static bool operator !=(TimeRange r1, TimeRange r2) => !r1.Equals(r2);

    /// <summary>
    /// "begin, end" in the invariant constant format, e.g. "00:00:01.5000000, 00:00:03", as
    /// <see cref="TryParse"/> reads it.
    /// </summary>
    public override string ToString()
        => IsEmpty ? "{Empty Range}" : Begin.ToString("c", CultureInfo.InvariantCulture) + ", " + End.ToString("c", CultureInfo.InvariantCulture);

    public static bool TryParse(string? s, out TimeRange result)
    {
        result = default;
        var parts = s?.Split(',');
        if (parts is not { Length: 2 }
            || !TimeSpan.TryParse(parts[0].Trim(), CultureInfo.InvariantCulture, out var begin)
            || !TimeSpan.TryParse(parts[1].Trim(), CultureInfo.InvariantCulture, out var end)
            || begin > end)
            return false;

        result = new TimeRange(begin, end);
        return true;
    }
}
