/*
 * Builds SQL text fragments for a SQLite-style dialect: function calls, orderings, literals and
 * WHERE-clause filters, each virtual so that a derived provider can change the syntax. Filters
 * join a field or alias name, an operator and a literal. The literal helpers turn null into NULL,
 * and text has its quotes doubled and is then LIKE-escaped before quoting. Multi-value filters
 * fall back to range, OR or IN forms depending on the values given.
 */
using System.Linq;
using static OblaRo.Guard;

namespace OblaRo.Data;

using System.Collections.Generic;
using System.Globalization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Settings;

/// <summary>
/// Provides common functionality for expression providers
/// targeting SQL-based data stores including SQLite.
/// </summary>
public abstract class SqlExpressionProvider : IDataExpressionProvider
{
    public virtual string JournalMode(DatabaseJournalMode mode)
    {
        // Maps each mode to the text written for it, with WriteAheadLog written as "Wal". Unlisted
        // values go to ThrowUnexpected, and "Delete" is returned only if control comes back from
        // it.
        switch (mode)
        {
            case DatabaseJournalMode.Default:
                return "Default";
            case DatabaseJournalMode.Delete:
                return "Delete";
            case DatabaseJournalMode.Persist:
                return "Persist";
            case DatabaseJournalMode.Off:
                return "Off";
            case DatabaseJournalMode.Truncate:
                return "Truncate";
            case DatabaseJournalMode.Memory:
                return "Memory";
            case DatabaseJournalMode.WriteAheadLog:
                return "Wal";
            default:
                ThrowUnexpected();
                return "Delete";
        }
    }

    public virtual string Lower(string fieldName)
    {
        return $"LOWER({fieldName})";
    }

    public virtual string LastPrimaryKey()
    {
        // SQLite's last_insert_rowid() gives the rowid of the most recent successful insert on the
        // same connection.
        return $"last_insert_rowid()";
    }

    public virtual string Max(string fieldName)
    {
        return $"max({fieldName})";
    }

    public virtual string Count(string fieldName = null)
    {
        // A null field name counts all rows, as count(*).
        return $"count({fieldName ?? "*"})";
    }

    public virtual string Order(string fieldName, bool isDescending = false)
    {
        return $"{fieldName}{(isDescending ? " DESC" : string.Empty)}";
    }

    public virtual string Null()
    {
        return "NULL";
    }

    public virtual string Or(IEnumerable<string> expressions)
    {
        // Returns an empty string when every expression is blank, so callers can test for "no
        // filter". Otherwise the list is joined with OR inside parentheses, as in "(a=1 OR a=2)".
        if (expressions.Where(e => !string.IsNullOrWhiteSpace(e)).ToList().Count == 0)
        {
            return string.Empty;
        }

        return $"({expressions.Join(" OR ")})";
    }

    public virtual string FilterDateTime(string fieldName, DateTime? value, ComparisonOperator op)
    {
        return FilterComparisonInternal(fieldName, DateTime(value), op);
    }

    public virtual string FilterNumeric(string fieldName, int? value, ComparisonOperator op)
    {
        return FilterComparisonInternal(fieldName, Int(value), op);
    }

    public virtual string FilterNumeric(string fieldName, float? value, ComparisonOperator op)
    {
        return FilterComparisonInternal(fieldName, Float(value), op);
    }

    public virtual string FilterNumericBitFlag(string fieldName, int flags, bool hasFlags)
    {
        // Masks the field with the flags and compares the result with either the flags or zero.
        // For flags 4, hasFlags true gives "(f & 4)=4", which needs every flag bit set, and false
        // gives "(f & 4)=0", which needs none.
        var lhs = hasFlags ? Int(flags) : Int(0);
        var cmp = NumericComparison(ComparisonOperator.EqualTo);

        return $"({fieldName} & {Int(flags)}){cmp}{lhs}";
    }

    /// <summary>
    /// Filters for any of the specified values. The filter will be optimized against contiguous value ranges.
    /// </summary>
    /// <param name="fieldName">The field or alias name.</param>
    /// <param name="values">The values from which to compose the filter.</param>
    /// <returns>
    /// The filter clause.
    /// </returns>
    public virtual string FilterNumericEqualsAny(string fieldName, IReadOnlyList<int> values)
    {
        // Duplicates are dropped first, and contiguous runs found by TryGetRanges become range
        // tests. Otherwise, two or fewer inputs (counted before duplicates are dropped) become
        // equalities joined by OR, such as "(f=5 OR f=9)", and longer lists become an IN list such
        // as "f IN (5,9,12)".
        var valuesDistinct = values.Distinct().ToList();
        if (valuesDistinct.TryGetRanges(out var ranges))
        {
            return FilterNumericBetweenAny(fieldName, ranges);
        }

        if (values.Count <= 2)
        {
            return Or(valuesDistinct.Select(v => FilterNumeric(fieldName, v, ComparisonOperator.EqualTo)));
        }

        return fieldName + " IN (" + valuesDistinct.Select(d => d.ToString()).Join(",") + ")";
    }

    /// <summary>
    /// Filters for any of the specified values. The filter will be optimized against contiguous value ranges.
    /// </summary>
    /// <param name="fieldName">The field or alias name.</param>
    /// <param name="values">The values from which to compose the filter.</param>
    /// <returns>
    /// The filter clause.
    /// </returns>
    public virtual string FilterNumericEqualsAny(string fieldName, IReadOnlyList<int?> values)
    {
        // This has the same shape as the int overload. A null value matches a NULL field through
        // IS NULL, since neither "=NULL" nor an IN list holding NULL matches one.
        var valuesDistinct = values.Distinct().ToList();
        if (valuesDistinct.TryGetRanges(out var ranges))
        {
            return FilterNumericBetweenAny(fieldName, ranges);
        }

        if (values.Count <= 2)
        {
            return Or(valuesDistinct.Select(v => v is null ? $"{fieldName} IS {Null()}" : FilterNumeric(fieldName, v, ComparisonOperator.EqualTo)));
        }

        // For example, when no ranges are found, 1, 5, 9 and null give "(f IN (1,5,9) OR f IS
        // NULL)".
        var inList = fieldName + " IN (" + valuesDistinct.Where(v => v is not null).Select(Int).Join(",") + ")";
        return valuesDistinct.Contains(null) ? Or([inList, $"{fieldName} IS {Null()}"]) : inList;
    }

    public virtual string FilterNumericBetween(string fieldName, RangeI range)
    {
        // A range of length one is written as an equality, such as "f=5". Otherwise it uses
        // BETWEEN, which in SQL includes both bounds, such as "f BETWEEN 3 AND 7".
        return range.Length == 1
            ? $"{fieldName}={range.Begin}"
            : $"{fieldName} BETWEEN {range.Begin} AND {range.End}";
    }

    public virtual string FilterNumericBetweenAny(string fieldName, IReadOnlyList<RangeI> ranges)
    {
        // A single range needs no OR wrapper or parentheses.
        if (ranges.Count == 1)
        {
            return FilterNumericBetween(fieldName, ranges[0]);
        }

        var comparisons = ranges.Select(r => FilterNumericBetween(fieldName, r)).ToList();
        return Or(comparisons);
    }

    public virtual string FilterTextMatches(string fieldName, string value)
    {
        // A null value gives "f LIKE NULL". Otherwise the text is quote-escaped and LIKE-escaped,
        // so any wildcards in it match literally.
        return FilterTextInternal(fieldName, value is null ? Null() : Quote(EscapeAll(value, out var escape) ?? "", escape));
    }

    public virtual string FilterTextMatchesAny(string fieldName, IReadOnlyList<string> values)
    {
        if (values.Count <= 2)
        {
            return Or(values.Select(v => FilterTextMatches(fieldName, v)));
        }

        // The IN form compares exact text, so values are only quote-escaped and lowercased, and
        // COLLATE NOCASE makes the match ignore ASCII case. Shorter lists use LIKE through
        // FilterTextMatches.
        var sb = values.Select(v => v is null ? Null() : Quote(EscapeQuote(v.ToLowerInvariant())));
        return fieldName + " COLLATE NOCASE IN (" + sb.Join(",") + ")";
    }

    public virtual string FilterTextBeginsWith(string fieldName, string value)
    {
        // The trailing wildcard is added after escaping, so it is the only one that acts as a
        // wildcard: "ab" gives "f LIKE 'ab%'", and "5%" gives "f LIKE '5\%%' ESCAPE '\'".
        return FilterTextInternal(fieldName, Quote(EscapeAll(value, out var escape) + "%", escape));
    }

    public virtual string FilterTextContains(string fieldName, string value)
    {
        return FilterTextInternal(fieldName, Quote("%" + EscapeAll(value, out var escape) + "%", escape));
    }

    public virtual string FilterTextMatchesRegex(string fieldName, string regex)
    {
        // The pattern is only quote-escaped. SQLite's REGEXP operator calls a regexp() function,
        // which the connection must provide.
        return fieldName + " REGEXP " + Quote(EscapeQuote(regex));
    }

    public virtual string DateTime(DateTime? dateTime)
    {
        return dateTime is null
            ? Null()
            : $"'{dateTime.Value.ToIso8601()}'";
    }

    public virtual string Int(int? value)
    {
        return value is null
            ? Null()
            : $"{value.Value}";
    }

    public virtual string Float(float? value)
    {
        return value is null
            ? Null()
            : value.Value.ToString(CultureInfo.InvariantCulture);
    }

    private static string FilterComparisonInternal(string fieldName, string valueAsString, ComparisonOperator op)
    {
        var rhs = NumericComparison(op);
        return fieldName + rhs + valueAsString;
    }

    private static string FilterTextInternal(string fieldName, string quotedValue)
    {
        return fieldName + " LIKE " + quotedValue;
    }

    private static string EscapeLike(string value, out string escapeExpr)
    {
        // Backslash is the escape character. The ESCAPE clause is added only when escaping
        // lengthened the text, meaning a wildcard was present; a backslash is escaped only then.
        var interim = value
            .Replace("\\", value.IndexOfAny(['_', '%']) >= 0 ? "\\\\" : "\\")
            .Replace("_", "\\_")
            .Replace("%", "\\%");

        escapeExpr = interim.Length != value.Length ? " ESCAPE '\\'" : string.Empty;
        return interim;
    }

    private static string EscapeQuote(string value)
    {
        return value.Replace("'", "''");
    }

    private static string EscapeAll(string value, out string escapeExpr)
    {
        // Quotes are doubled before LIKE escaping, so an added quote never counts as lengthening
        // inside EscapeLike; for example, "it's" becomes "it''s" with no ESCAPE clause.
        return EscapeLike(EscapeQuote(value), out escapeExpr);
    }

    private string Quote(string value, string append = null)
    {
        // The optional suffix carries the ESCAPE clause, placed after the closing quote.
        return value is null ? Null() : $"'{value}'{append}";
    }

    private static string NumericComparison(ComparisonOperator op)
    {
        // Operators without a mapping throw NotSupportedException.
        return op switch
        {
            ComparisonOperator.NotEqualTo => "<>",
            ComparisonOperator.EqualTo => "=",
            ComparisonOperator.GreaterThan => ">",
            ComparisonOperator.GreaterThanOrEqualTo => ">=",
            ComparisonOperator.LessThan => "<",
            ComparisonOperator.LessThanOrEqualTo => "<=",
            _ => throw new NotSupportedException()
        };
    }
}
