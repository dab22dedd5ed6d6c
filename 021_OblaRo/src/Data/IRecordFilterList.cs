namespace OblaRo.Data;

/// <summary>
/// Provides an interface for a list of filters that are combined into a single, logical
/// filter.
/// </summary>
/// <remarks>Supports fluent interface.</remarks>
public interface IRecordFilterList : IRecordFilter, IEnumerable<IRecordFilter>
{
    /// <summary>
    /// Gets the filter-combine method.
    /// </summary>
    RecordFilterCombineMethod Method { get; }
}
