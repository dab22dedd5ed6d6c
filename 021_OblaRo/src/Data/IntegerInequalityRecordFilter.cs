/*
 * Base for filters that compare one integer field with a fixed value under a ComparisonOperator.
 * Both the database expression and the in-memory test are produced from the same operator.
 */
using System;
using OblaRo.Data;

namespace OblaRo.Data;

/// <summary>
/// Represents an abstract base class for filtering integer records.
/// </summary>
public abstract class IntegerInequalityRecordFilter : RecordFilterBase<int>
{
    protected IntegerInequalityRecordFilter(string fieldName, ComparisonOperator op, int value) : base(fieldName, value)
    {
        Operator = op;
    }

    public override string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterNumeric(
            FieldName,
            Value,
            Operator
        );
    }

    public override bool IsValueMatch(int recordValue)
    {
        // Example: with GreaterThanOrEqualTo and Value 5, a record value of 5 matches and 4 does
        // not; an operator outside the six listed throws NotSupportedException.
        return Operator switch
        {
            ComparisonOperator.NotEqualTo => recordValue != Value,
            ComparisonOperator.EqualTo => recordValue == Value,
            ComparisonOperator.GreaterThan => recordValue > Value,
            ComparisonOperator.GreaterThanOrEqualTo => recordValue >= Value,
            ComparisonOperator.LessThan => recordValue < Value,
            ComparisonOperator.LessThanOrEqualTo => recordValue <= Value,
            _ => throw new NotSupportedException()
        };
    }

    /// <summary>
    /// The operator for comparison.
    /// </summary>
    public ComparisonOperator Operator { get; }
}
