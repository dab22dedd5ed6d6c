using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Provides an interface for all record-filter types.
/// </summary>
public interface IRecordFilter
{
    /// <summary>
    /// Creates and returns a copy of the current instance.
    /// </summary>
    /// <returns>A record-filter instance.</returns>
    IRecordFilter Clone();

    /// <summary>
    /// Generates and returns a string that represents the current object.
    /// </summary>
    /// <param name="exp">A data-expression provider.</param>
    /// <returns>A string that represents the current object.</returns>
    string ToDataExpression(IDataExpressionProvider exp);

    /// <summary>
    /// Gets a value that indicates whether the given record meets the criteria of the filter.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <returns><c>true</c> if the given record meets the criteria of the filter; <c>false</c> otherwise.</returns>
    bool IsMatch(IRecord record);

    /// <summary>
    /// Gets a value that indicates whether the given source is valid for filter.
    /// </summary>
    /// <param name="source">The source.</param>
    /// <returns><c>true</c> if the given source is valid; <c>false</c> otherwise.</returns>
    /// <remarks>
    /// For example, a level-1 media filter with a level-2 criteria would be invalid because the
    /// level-1-media source does not have level-2 media properties/columns.
    /// </remarks>
    bool IsValidForSource(IRecordSource source);

    /// <summary>
    /// Gets a value indicating whether the filter will always return <c>false</c> for any
    /// record in any source.
    /// </summary>
    public bool ExcludesAllRecords { get; }
}
