namespace OblaRo.Data;

/// <summary>
/// Identifies a kind of logical operator.
/// </summary>
public enum ComparisonOperator
{
    /// <summary>
    /// Not equal to.
    /// </summary>
    NotEqualTo,

    /// <summary>
    /// Equal to.
    /// </summary>
    EqualTo,

    /// <summary>
    /// Greater than.
    /// </summary>
    GreaterThan,

    /// <summary>
    /// Greater than or equal to.
    /// </summary>
    GreaterThanOrEqualTo,

    /// <summary>
    /// Less than.
    /// </summary>
    LessThan,

    /// <summary>
    /// Less than or equal to.
    /// </summary>
    LessThanOrEqualTo,
}
