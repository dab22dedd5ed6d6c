using OblaRo.Data;

namespace OblaRo.Data;

/// <summary>
/// Represents an abstract base class for filtering integer records using the 'IN' operator.
/// </summary>
public abstract class IntegerInRecordFilter : RecordFilterMultipleBase<int>
{
    /// <summary>
    /// Calling this with no values passes an empty array.
    /// </summary>
    protected IntegerInRecordFilter(string fieldName, params int[] values) : base(fieldName, values)
    {
    }

    protected IntegerInRecordFilter(string fieldName, IEnumerable<int> values) : base(fieldName, values)
    {
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterNumericEqualsAny(FieldName, Values);
    }

    /// <summary>
    /// A record matches when its value equals any listed value; an empty list rejects every value.
    /// </summary>
    public override bool IsValueMatch(int recordValue)
    {
        return Values.Contains(recordValue);
    }
}
