/*
 * Filters string records by prefix: ToDataExpression hands the field and value to the expression
 * provider as a begins-with filter, while IsValueMatch tests a value in memory through the
 * overridable Comparer. A null or empty value is reported as excluding every record.
 */
using System.Collections.Generic;

using OblaRo.Comparers;

namespace OblaRo.Data;

public abstract class StringBeginsWithRecordFilter : RecordFilterBase<string>
{
    protected StringBeginsWithRecordFilter(string fieldName, string value)
        : base(fieldName, value)
    {
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterTextBeginsWith(FieldName, Value);
    }

    public override bool IsValueMatch(string recordValue)
    {
        return Comparer.Compare(recordValue, Value) == 0;
    }

    public virtual IComparer<string> Comparer
    {
        get { return StringPartialMatchComparer.XBeginsWithY; }
    }

    public override bool ExcludesAllRecords
    {
        get { return string.IsNullOrEmpty(Value); }
    }
}
