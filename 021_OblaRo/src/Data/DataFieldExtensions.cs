using OblaRo.Collections;

namespace OblaRo.Data;

public static class DataFieldExtensions
{
    /// <summary>
    /// The field of that name (case-insensitive), or null.
    /// </summary>
    public static DataField? Find(this IReadOnlyArray<DataField> fields, string name)
        => fields?.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    public static DataFieldsInfo ToInfo(this IReadOnlyArray<DataField> fields) => new(fields);
}
