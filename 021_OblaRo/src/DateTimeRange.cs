using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace OblaRo;

/// <summary>
/// A span of calendar time. <see cref="Empty"/> (the default) is not a valid range; a single date
/// is a valid range with no duration.
/// </summary>
public readonly struct DateTimeRange : IEquatable<DateTimeRange>
{
    public static DateTimeRange Empty { get; } = default;

    public DateTimeRange(DateTime date)
        : this(date, date)
    {
    }

    public DateTimeRange(DateTime begin, DateTime end)
    {
        Begin = begin;
        End = end;
    }

    public DateTime Begin { get; }

    public DateTime End { get; }

    public TimeSpan Duration => End - Begin;

    /// <summary>
    /// True for a range of no length (a single date, or <see cref="Empty"/>).
    /// </summary>
    public bool IsEmpty => Begin == End;

    /// <summary>
    /// True for any range but <see cref="Empty"/> that doesn't end before it begins.
    /// </summary>
    public bool IsValid => !Equals(Empty) && End >= Begin;

    /// <summary>
    /// Reads "begin, end" as written by <see cref="Data.DataValue.Serialize(DateTimeRange)"/>.
    /// </summary>
    public static bool TryParse([NotNullWhen(true)] string? s, out DateTimeRange range)
    {
        range = Empty;
        var parts = s?.Split(',');
        if (parts is not { Length: 2 }
            || !DateTime.TryParse(parts[0].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var begin)
            || !DateTime.TryParse(parts[1].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var end))
            return false;

        range = new DateTimeRange(begin, end);
        return true;
    }

    public override string ToString()
        => $"{Begin.ToString("o", CultureInfo.InvariantCulture)}, {End.ToString("o", CultureInfo.InvariantCulture)}";

    public bool Equals(DateTimeRange other) => Begin == other.Begin && End == other.End;

    public override bool Equals(object? obj) => obj is DateTimeRange other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Begin, End);

    public static bool operator ==(DateTimeRange left, DateTimeRange right) => left.Equals(right);

    public static bool operator !=(DateTimeRange left, DateTimeRange right) => !left.Equals(right);
}
