namespace OblaRo.Data;

/// <summary>
/// The key role of a data field. The models name the roles in several ways; names with one meaning
/// share one value.
/// </summary>
public enum DataKeyField
{
    /// <summary>An ordinary field.</summary>
    None = 0,

    /// <summary>The record's own key, assigned by the database on insert.</summary>
    PrimaryKey = 1,
    Primary = PrimaryKey,
    IsPrimaryKey = PrimaryKey,
    PrimaryIndex = PrimaryKey,
    PrimaryKeyAutoIncrement = PrimaryKey,
    IsAutoIncrement = PrimaryKey,
    Standard = PrimaryKey,
    Default = PrimaryKey,

    /// <summary>The key of the parent record.</summary>
    Foreign = 2,
    AssociatedPrimaryKey = Foreign,
}
