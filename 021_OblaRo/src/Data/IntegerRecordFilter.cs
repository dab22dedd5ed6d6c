namespace OblaRo.Data;

/// <summary>
/// Represents an abstract base class for filtering integer records.
/// </summary>
public abstract class IntegerRecordFilter : IntegerInequalityRecordFilter
{
    /// <summary>
    /// Pins the operator to EqualTo, so subclasses test exact equality only.
    /// </summary>
    protected IntegerRecordFilter(string fieldName, int value)
        : base(fieldName, ComparisonOperator.EqualTo, value)
    {
    }
}
