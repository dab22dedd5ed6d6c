using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace OblaRo;

/// <summary>
/// A run of transcript lines from <see cref="Begin"/> to <see cref="End"/>, both included,
/// written "page:line-page:line".
/// </summary>
public readonly struct PageLineRange : IEquatable<PageLineRange>, IComparable<PageLineRange>
{
    private static readonly Regex _numbers = new(@"^\s*(\d+)\s*[:\s]\s*(\d+)\s*[-,\s]\s*(\d+)\s*[:\s]\s*(\d+)\s*$", RegexOptions.Compiled);

    public static PageLineRange Empty { get; } = default;

    public PageLineRange(PageLine begin, PageLine end)
    {
        Begin = begin;
        End = end;
    }

    /// <summary>
    /// From the stored forms, page × 100 + line.
    /// </summary>
    public PageLineRange(int beginPgLn, int endPgLn)
        : this(new PageLine(beginPgLn), new PageLine(endPgLn))
    {
    }

    public PageLineRange(int beginPage, int beginLine, int endPage, int endLine)
        : this(new PageLine(beginPage, beginLine), new PageLine(endPage, endLine))
    {
    }

    public PageLine Begin { get; }

    public PageLine End { get; }

    public int BeginPage => Begin.Page;

    public int BeginLine => Begin.Line;

    public int EndPage => End.Page;

    public int EndLine => End.Line;

    public int BeginPgLn => Begin.PgLn;

    public int EndPgLn => End.PgLn;

    public bool IsEmpty => Begin.IsEmpty && End.IsEmpty;

    public bool Contains(PageLine pageLine) => !IsEmpty && pageLine >= Begin && pageLine <= End;

    /// <summary>
    /// True when the ranges share a line; an empty range overlaps nothing.
    /// </summary>
    public bool Overlaps(PageLineRange other)
        => !IsEmpty && !other.IsEmpty && other.Begin <= End && other.End >= Begin;

    /// <summary>
    /// The smallest range covering both; an empty range adds nothing.
    /// </summary>
    public PageLineRange Union(PageLineRange other)
    {
        if (IsEmpty)
            return other;
        if (other.IsEmpty)
            return this;
        return new(Begin < other.Begin ? Begin : other.Begin, End > other.End ? End : other.End);
    }

    public bool IsEquivalent(PageLineRange other) => Equals(other);

    public override string ToString() => $"{Begin}-{End}";

    /// <summary>
    /// Reads "12:3-14:25", "12:3 - 14:25" or "12 3 14 25"; the range must not end before it begins.
    /// </summary>
    public static bool TryParse([NotNullWhen(true)] string? s, out PageLineRange range)
    {
        range = Empty;
        var m = s is null ? null : _numbers.Match(s);
        if (m is not { Success: true })
            return false;

        var n = new int[4];
        for (var i = 0; i < 4; i++)
        {
            if (!int.TryParse(m.Groups[i + 1].Value, out n[i]))
                return false;
        }

        var parsed = new PageLineRange(n[0], n[1], n[2], n[3]);
        if (parsed.End < parsed.Begin)
            return false;

        range = parsed;
        return true;
    }

    public bool Equals(PageLineRange other) => Begin == other.Begin && End == other.End;

    /// <summary>
    /// Ranges sort by their first line, then by their last.
    /// </summary>
    public int CompareTo(PageLineRange other)
        => Begin != other.Begin ? Begin.CompareTo(other.Begin) : End.CompareTo(other.End);

    public override bool Equals(object? obj) => obj is PageLineRange other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Begin, End);

    public static bool operator ==(PageLineRange left, PageLineRange right) => left.Equals(right);

    public static bool operator !=(PageLineRange left, PageLineRange right) => !left.Equals(right);
}
