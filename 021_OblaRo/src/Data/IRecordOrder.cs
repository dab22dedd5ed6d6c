using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// The order of query results, by one field.
/// </summary>
public interface IRecordOrder
{
    string FieldName { get; }

    bool IsDescending { get; }

    bool IsAscending { get; }

    /// <summary>
    /// Orders records in memory the way the database orders them.
    /// </summary>
    Comparison<IRecord> Comparison { get; }

    IRecordOrder Clone();

    string ToDataExpression(IDataExpressionProvider exp, string? locationAlias = null);
}
