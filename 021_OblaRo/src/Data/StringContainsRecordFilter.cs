/*
 * Filters string records by substring: ToDataExpression asks the expression provider for a
 * contains filter on the field, while IsValueMatch tests a value in memory through the overridable
 * Comparer. A null or empty value is reported as excluding every record.
 */
using System.Collections.Generic;

using OblaRo.Comparers;

namespace OblaRo.Data;

public abstract class StringContainsRecordFilter : RecordFilterBase<string>
{
    protected StringContainsRecordFilter(string fieldName, string value)
        : base(fieldName, value)
    {
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterTextContains(FieldName, Value);
    }

    public override bool IsValueMatch(string recordValue)
    {
        return Comparer.Compare(recordValue, Value) == 0;
    }

    public virtual IComparer<string> Comparer
    {
        get { return StringPartialMatchComparer.XContainsY; }
    }

    public override bool ExcludesAllRecords
    {
        get { return string.IsNullOrEmpty(Value); }
    }
}
