using OblaRo.Collections;

namespace OblaRo.Data;

/// <summary>
/// The schema of a record type: its fields and which of them are keys.
/// </summary>
public class DataFieldsInfo
{
    public DataFieldsInfo(IReadOnlyArray<DataField> fields)
    {
        Fields = fields;
        PrimaryKeyField = fields.FirstOrDefault(f => f.IsPrimaryKey);
        ParentForeignKeyField = fields.FirstOrDefault(f => f.IsForeignKey);
        MediaTypeField = this[nameof(Models.IMediaRecord.MediaType)];
        NonPrimaryKeyFields = fields.Where(f => !f.IsPrimaryKey).ToArray().AsReadOnlyArray();
        AllFieldNames = fields.Select(f => f.Name).ToArray().AsReadOnlyArray();
    }

    public IReadOnlyArray<DataField> Fields { get; }

    public DataField? PrimaryKeyField { get; }

    public DataField? ParentForeignKeyField { get; }

    public DataField? MediaTypeField { get; }

    public IReadOnlyArray<DataField> NonPrimaryKeyFields { get; }

    /// <summary>
    /// The names of all fields, in field order (so a field's <see cref="DataField.Index"/> is its column).
    /// </summary>
    public IReadOnlyArray<string> AllFieldNames { get; }

    /// <summary>
    /// The field of that name (case-insensitive), or null.
    /// </summary>
    public DataField? this[string name] => Fields.Find(name);
}
