/*
 * Builds query expression text. Each method returns a string fragment, such as a filter,
 * aggregate, ordering or journal-mode setting, for callers to combine into larger statements.
 */
using System;
using System.Collections.Generic;
using OblaRo.Settings;

namespace OblaRo.Data
{
    public interface IDataExpressionProvider
    {
        /// <summary>
        /// Single-value filters take nullable values paired with a ComparisonOperator.
        /// </summary>
        string FilterDateTime(string fieldName, DateTime? value, ComparisonOperator op);
        string FilterNumeric(string fieldName, int? value, ComparisonOperator op);
        string FilterNumeric(string fieldName, float? value, ComparisonOperator op);
        string FilterNumericEqualsAny(string fieldName, IReadOnlyList<int> values);
        string FilterNumericEqualsAny(string fieldName, IReadOnlyList<int?> values);
        string FilterNumericBetween(string fieldName, RangeI range);
        string FilterNumericBetweenAny(string fieldName, IReadOnlyList<RangeI> ranges);
        string FilterNumericBitFlag(string fieldName, int flags, bool hasFlags);
        string FilterTextMatches(string fieldName, string value);
        string FilterTextMatchesAny(string fieldName, IReadOnlyList<string> values);
        string FilterTextMatchesRegex(string fieldName, string regex);
        string FilterTextBeginsWith(string fieldName, string value);
        string FilterTextContains(string fieldName, string value);
        string Count(string fieldName = null);
        string Lower(string fieldName);
        string Max(string fieldName);
        string Order(string fieldName, bool isDescending = false);
        string Null();
        /// <summary>
        /// Or combines expression strings that are already built, so it can join the output of the
        /// other filter methods.
        /// </summary>
        string Or(IEnumerable<string> expressions);
        string JournalMode(DatabaseJournalMode mode);
        string LastPrimaryKey();
    }
}
