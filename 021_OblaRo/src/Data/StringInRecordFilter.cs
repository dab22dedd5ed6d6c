/*
 * Matches a string field against a set of values: ToDataExpression asks the expression provider to
 * match any of them, and IsValueMatch succeeds when the overridable Comparer finds any value
 * equal. With no values, nothing matches in memory.
 */
using System.Collections.Generic;
using System.Linq;

using OblaRo.Comparers;

namespace OblaRo.Data;

public abstract class StringInRecordFilter : RecordFilterMultipleBase<string>
{
    protected StringInRecordFilter(string fieldName)
        : base(fieldName, null)
    {
    }

    protected StringInRecordFilter(string fieldName, IEnumerable<string> matchValues)
        : base(fieldName, matchValues)
    {
    }

    public override bool IsValueMatch(string recordValue)
    {
        return Values.Any(v => Comparer.Compare(recordValue, v) == 0);
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterTextMatchesAny(FieldName, Values);
    }

    public virtual IComparer<string> Comparer
    {
        get { return StringPartialMatchComparer.IgnoreCase; }
    }
}
