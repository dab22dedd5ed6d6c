using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace OblaRo;

/// <summary>
/// A transcript position, written "page:line". Stored as <see cref="PgLn"/> = page × 100 + line,
/// so a page holds at most 99 lines.
/// </summary>
public readonly struct PageLine : IEquatable<PageLine>, IComparable<PageLine>, IComparable
{
    private const int LinesPerPgLn = 100;

    public static PageLine Empty { get; } = default;

    public static PageLine MinValue { get; } = new(1, 1);

    public static PageLine MaxValue { get; } = new(int.MaxValue / LinesPerPgLn - 1, LinesPerPgLn - 1);

    public PageLine(int page, int line)
    {
        Page = page;
        Line = line;
    }

    /// <summary>
    /// From the stored form, page × 100 + line (e.g. 1205 is page 12, line 5).
    /// </summary>
    public PageLine(int pgLn)
        : this(pgLn / LinesPerPgLn, pgLn % LinesPerPgLn)
    {
    }

    public int Page { get; }

    public int Line { get; }

    public int PgLn => Page * LinesPerPgLn + Line;

    public bool IsEmpty => Page == 0 && Line == 0;

    public string PageLineText => $"{Page}:{Line}";

    /// <summary>
    /// The position <paramref name="lines"/> lines on (or back, when negative), pages holding
    /// <paramref name="linesPerPage"/> lines numbered from 1.
    /// </summary>
    public PageLine AddLines(int lines, int linesPerPage)
    {
        if (linesPerPage <= 0)
            return new PageLine(Page, Line + lines);

        // Line n of page p is index p * linesPerPage + n - 1; moving back stops at 1:1.
        var index = (long)Page * linesPerPage + (Line - 1) + lines;
        if (index < linesPerPage)
            index = linesPerPage;
        return new PageLine((int)(index / linesPerPage), (int)(index % linesPerPage) + 1);
    }

    /// <summary>The range from this line through <paramref name="end"/>.</summary>
    public PageLineRange To(PageLine end) => new(this, end);

    public override string ToString() => PageLineText;

    /// <summary>
    /// Reads "page:line" (or "page line").
    /// </summary>
    public static bool TryParse([NotNullWhen(true)] string? s, out int page, out int line)
    {
        page = line = 0;
        var parts = s?.Split([':', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        return parts is { Length: 2 }
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out page)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out line);
    }

    public static bool TryParse([NotNullWhen(true)] string? s, out PageLine pageLine)
    {
        var ok = TryParse(s, out int page, out int line);
        pageLine = ok ? new PageLine(page, line) : Empty;
        return ok;
    }

    public int CompareTo(PageLine other) => Page != other.Page ? Page.CompareTo(other.Page) : Line.CompareTo(other.Line);

    int IComparable.CompareTo(object? obj) => obj is PageLine other ? CompareTo(other) : 1;

    public bool Equals(PageLine other) => Page == other.Page && Line == other.Line;

    public override bool Equals(object? obj) => obj is PageLine other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Page, Line);

    public static bool operator ==(PageLine left, PageLine right) => left.Equals(right);

    public static bool operator !=(PageLine left, PageLine right) => !left.Equals(right);

    public static bool operator <(PageLine left, PageLine right) => left.CompareTo(right) < 0;

    public static bool operator >(PageLine left, PageLine right) => left.CompareTo(right) > 0;

    public static bool operator <=(PageLine left, PageLine right) => left.CompareTo(right) <= 0;

    public static bool operator >=(PageLine left, PageLine right) => left.CompareTo(right) >= 0;
}
