/*
 * Matches a string field against one value: ToDataExpression asks the expression provider for a
 * text match, while IsValueMatch compares in memory through the overridable Comparer. A null or
 * empty value is reported as excluding every record.
 */
using System.Collections.Generic;

using OblaRo.Comparers;

namespace OblaRo.Data;

public abstract class StringRecordFilter : RecordFilterBase<string>
{
    protected StringRecordFilter(string fieldName, string value)
        : base(fieldName, value)
    {
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterTextMatches(FieldName, Value);
    }

    public override bool IsValueMatch(string recordValue)
    {
        return Comparer.Compare(recordValue, Value) == 0;
    }

    public virtual IComparer<string> Comparer
    {
        get { return StringPartialMatchComparer.IgnoreCase; }
    }

    public override bool ExcludesAllRecords
    {
        get { return string.IsNullOrEmpty(Value); }
    }
}
