using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// A filter that tests one field of a record, whose values are of type <typeparamref name="TValue"/>.
/// </summary>
public interface IRecordFilter<TValue> : IRecordFilter
{
    string FieldName { get; set; }

    /// <summary>
    /// Reads the field from <paramref name="record"/>; false when the record doesn't have it.
    /// </summary>
    bool TryGetRecordValue(IRecord record, out TValue recordValue);

    bool IsValueMatch(TValue recordValue);
}
